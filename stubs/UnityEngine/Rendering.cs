// Stand-in for Unity's rendering assets and components (kept, not drawn): see README.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum LightShadowResolution { FromQualitySettings = -1, Low = 0, Medium = 1, High = 2, VeryHigh = 3 }
}

namespace UnityEngine
{
    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        internal static readonly Dictionary<string, object> globals = new Dictionary<string, object>();

        /// <summary>
        /// Any name yields a shader here, created on its first request and cached. Unity returns
        /// null when no shader of that name exists.
        /// </summary>
        public static Shader Find(string name)
        {
            Shader s;
            if (!shaders.TryGetValue(name, out s))
            {
                shaders[name] = s = new Shader { name = name };
            }
            return s;
        }

        public static int PropertyToID(string name)
        {
            int id;
            if (!ids.TryGetValue(name, out id))
            {
                ids[name] = id = ids.Count;
            }
            return id;
        }

        public static void SetGlobalColor(string name, Color value) { globals[name] = value; }
        public static void SetGlobalFloat(string name, float value) { globals[name] = value; }
        public static void SetGlobalVector(string name, Vector4 value) { globals[name] = value; }
    }

    public class Material : Object
    {
        public Shader shader;
        public int renderQueue = 2000;
        internal readonly Dictionary<int, object> values = new Dictionary<int, object>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            renderQueue = source.renderQueue;
            values = new Dictionary<int, object>(source.values);
        }

        public Color color
        {
            get { return GetColor("_Color"); }
            set { SetColor("_Color", value); }
        }

        /// <summary>
        /// Here only properties already set on this material count. Unity's HasProperty asks
        /// whether the material's shader declares the property.
        /// </summary>
        public bool HasProperty(string name) { return values.ContainsKey(Shader.PropertyToID(name)); }
        public void SetColor(string name, Color value) { values[Shader.PropertyToID(name)] = value; }
        public void SetColor(int nameID, Color value) { values[nameID] = value; }
        public Color GetColor(string name)
        {
            object v;
            return values.TryGetValue(Shader.PropertyToID(name), out v) ? (Color)v : new Color(1f, 1f, 1f, 1f);
        }
        public void SetFloat(int nameID, float value) { values[nameID] = value; }
        public void SetVector(string name, Vector4 value) { values[Shader.PropertyToID(name)] = value; }
        public void SetTexture(string name, Texture value) { values[Shader.PropertyToID(name)] = value; }
        public void SetTextureScale(string name, Vector2 value) { values[Shader.PropertyToID(name + "_ST")] = value; }
    }

    public class Texture : Object
    {
        public int width { get; set; }
        public int height { get; set; }
    }

    public class Texture2D : Texture
    {
        public byte[] bytes;
        Color[] pixels;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        // Keeps the bytes; a PNG's size is read from its IHDR chunk (big-endian width and height at bytes 16 and 20).
        public bool LoadImage(byte[] data)
        {
            bytes = data;
            // Unity also decodes JPG and fills the pixels. Here anything without a PNG header
            // returns false, and a PNG leaves all pixels at default colors.
            if (data.Length < 24 || data[0] != 0x89 || data[1] != (byte)'P' || data[12] != (byte)'I' || data[13] != (byte)'H')
            {
                return false;
            }
            width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            pixels = new Color[width * height];
            return true;
        }

        public void SetPixel(int x, int y, Color color) { pixels[y * width + x] = color; }
        /// <summary>
        /// Does nothing here. In Unity it uploads the pixels set so far to the GPU.
        /// </summary>
        public void Apply() { }
    }

    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = new Color(1f, 1f, 1f, 1f);
        public float intensity = 1f;
        public float range = 10f;
        public LightShadows shadows;
        public float shadowStrength = 1f;
        public LightShadowResolution shadowResolution = LightShadowResolution.FromQualitySettings;
    }

    public static class RenderSettings
    {
        public static Color ambientLight;
    }

    public enum LineAlignment { View = 0, TransformZ = 1 }
    public enum LineTextureMode { Stretch = 0, Tile = 1, DistributePerSegment = 2, RepeatPerSegment = 3 }

    public class TrailRenderer : Renderer
    {
        public float startWidth = 1f;
        public float endWidth = 1f;
        public float time = 5f;
        public LineTextureMode textureMode;
        public LineAlignment alignment;
        public Gradient colorGradient;

        /// <summary>
        /// Does nothing here. Unity removes the trail's recorded points.
        /// </summary>
        public void Clear() { }
    }

    public class ParticleSystem : Component
    {
        float duration = 5f;
        bool loop = true;

        public MainModule main { get { return new MainModule(this); } }

        public struct MainModule
        {
            readonly ParticleSystem system;

            internal MainModule(ParticleSystem system)
            {
                this.system = system;
            }

            public float duration
            {
                get { return system.duration; }
                set { system.duration = value; }
            }

            public bool loop
            {
                get { return system.loop; }
                set { system.loop = value; }
            }
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
    }
}
