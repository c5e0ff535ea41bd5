// Stand-in for Unity's LayerMask (names from ProjectSettings/Layers.txt beside UnityEngine.dll): see README.
using System.IO;

namespace UnityEngine
{
    public struct LayerMask
    {
        int m_Mask;

        static string[] names;

        public static implicit operator int(LayerMask mask) { return mask.m_Mask; }
        public static implicit operator LayerMask(int intVal) { return new LayerMask { m_Mask = intVal }; }

        // Unity's built-in layers, then the project's own ("index name" a line).
        static string[] Names()
        {
            if (names != null) return names;
            var n = new string[32];
            n[0] = "Default"; n[1] = "TransparentFX"; n[2] = "Ignore Raycast"; n[4] = "Water"; n[5] = "UI";
            string file = Path.Combine(Path.GetDirectoryName(typeof(LayerMask).Assembly.Location), "ProjectSettings", "Layers.txt");
            if (File.Exists(file))
            {
                foreach (string line in File.ReadAllLines(file))
                {
                    string[] parts = line.Trim().Split(new[] { ' ' }, 2);
                    int index;
                    if (parts.Length == 2 && int.TryParse(parts[0], out index)) n[index] = parts[1].Trim();
                }
            }
            return names = n;
        }

        public static int NameToLayer(string layerName) { return System.Array.IndexOf(Names(), layerName); }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string name in layerNames)
            {
                int layer = NameToLayer(name);
                if (layer != -1) mask |= 1 << layer;
            }
            return mask;
        }
    }
}
