// Replacement of Mech3AxInterop's Wrapper: see README.
// A .zbd path is a folder of already-decoded entries: one file an entry, the file name is the entry name
// (fileName; onlyFileName without the extension), the content is the decoded text (JSON for reader and mechlib).
using System;
using System.Collections.Generic;
using System.IO;
using Mech3DotNet;

namespace Mech3AxInterop
{
    public static class Wrapper
    {
        public class RawDataBlock
        {
            public string fileName;
            public string onlyFileName;
            public string dataAsText;
        }

        public static List<RawDataBlock> dataBlock;

        public static void MechlibMain(object unused, string path)
        {
            Read(path);
        }

        public static void ReaderMain(object unused, string path)
        {
            Read(path);
        }

        static void Read(string path)
        {
            dataBlock = new List<RawDataBlock>();
            foreach (string file in Zbd.Entries(path))
            {
                dataBlock.Add(new RawDataBlock
                {
                    fileName = Path.GetFileName(file),
                    onlyFileName = Path.GetFileNameWithoutExtension(file),
                    dataAsText = File.ReadAllText(file)
                });
            }
        }

        public static RawDataBlock GetBlockEntry(RawDataBlock[] blocks, string name)
        {
            return Array.Find(blocks, b => b.fileName == name || b.onlyFileName == name);
        }
    }
}
