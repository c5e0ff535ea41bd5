// Replacement of Mech3DotNet's readers (Sounds, Interp, Textures, Motions) and Settings, over .zbd folders: see README.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Mech3DotNet.Json;

namespace Mech3DotNet
{
    static class Zbd
    {
        // the entries of a .zbd folder, in name order
        public static string[] Entries(string path)
        {
            string[] files = Directory.GetFiles(path);
            Array.Sort(files, StringComparer.Ordinal);
            return files;
        }
    }

    public static class Sounds
    {
        public delegate void ReadWaveCb(string name, int channels, int frequency, float[] samples);

        public static void ReadSoundsAsWav(string path, bool isPM, ReadWaveCb cb)
        {
            foreach (string file in Zbd.Entries(path)) ReadSoundAsWav(file, cb);
        }

        // PCM 8/16-bit or 32-bit float WAV into interleaved float samples
        public static void ReadSoundAsWav(string path, ReadWaveCb cb)
        {
            using (BinaryReader r = new BinaryReader(File.OpenRead(path)))
            {
                if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "RIFF") throw new InvalidDataException(path + ": not a RIFF file");
                r.ReadInt32();
                if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "WAVE") throw new InvalidDataException(path + ": not a WAVE file");
                int format = 0, channels = 0, frequency = 0, bits = 0;
                while (true)
                {
                    string id = Encoding.ASCII.GetString(r.ReadBytes(4));
                    int size = r.ReadInt32();
                    if (id == "fmt ")
                    {
                        format = r.ReadInt16();
                        channels = r.ReadInt16();
                        frequency = r.ReadInt32();
                        r.ReadBytes(6);
                        bits = r.ReadInt16();
                        r.ReadBytes(size - 16);
                    }
                    else if (id == "data")
                    {
                        float[] samples = new float[size / (bits / 8)];
                        for (int i = 0; i < samples.Length; i++)
                        {
                            if (format == 3) samples[i] = r.ReadSingle();
                            else if (bits == 8) samples[i] = (r.ReadByte() - 128) / 128f;
                            else samples[i] = r.ReadInt16() / 32768f;
                        }
                        cb(Path.GetFileName(path), channels, frequency, samples);
                        return;
                    }
                    else r.ReadBytes(size + (size & 1));
                }
            }
        }
    }

    public static class Interp
    {
        // each entry is one script; keyed by its lower-case name
        public static Dictionary<string, InterpreterScript> ReadAsDict(string path)
        {
            Dictionary<string, InterpreterScript> result = new Dictionary<string, InterpreterScript>();
            foreach (string file in Zbd.Entries(path))
            {
                // This stub never reads an entry's bytes and stores an empty InterpreterScript for
                // each name, whereas Mech3DotNet's interpreter reader parses each script's
                // contents.
                result[Path.GetFileName(file).ToLowerInvariant()] = new InterpreterScript();
            }
            return result;
        }
    }

    public static class Textures
    {
        // each entry is a PNG image; keyed by its name without extension; alpha from the PNG colour type
        public static Dictionary<string, TextureData> Read(string path)
        {
            Dictionary<string, TextureData> result = new Dictionary<string, TextureData>();
            foreach (string file in Zbd.Entries(path))
            {
                byte[] data = File.ReadAllBytes(file);
                TextureAlpha alpha = data.Length > 25 && (data[25] == 4 || data[25] == 6) ? TextureAlpha.Full : TextureAlpha.None;
                result.Add(Path.GetFileNameWithoutExtension(file), new TextureData { info = new TextureInfo { alpha = alpha }, data = data });
            }
            return result;
        }
    }

    public static class Motions<V3, V4>
    {
        // each entry is one motion's JSON {"parts": [[name, [{"translation": [x,y,z], "rotation": [a,b,c,d]}, ...]], ...]};
        // keyed by its lower-case name without extension
        public static Dictionary<string, Motion<V3, V4>> ReadMW(string path)
        {
            Dictionary<string, Motion<V3, V4>> result = new Dictionary<string, Motion<V3, V4>>();
            foreach (string file in Zbd.Entries(path))
            {
                result[Path.GetFileNameWithoutExtension(file).ToLowerInvariant()] = JsonConvert.DeserializeObject<Motion<V3, V4>>(File.ReadAllText(file), Settings.Serialization);
            }
            return result;
        }
    }

    public static class Settings
    {
        public static JsonSerializerSettings Serialization = GetSerializerSettings(GetDefaultConverters());

        public static List<JsonConverter> GetDefaultConverters()
        {
            return new List<JsonConverter>();
        }

        public static JsonSerializerSettings GetSerializerSettings(IList<JsonConverter> converters)
        {
            return new JsonSerializerSettings { Converters = converters };
        }
    }
}
