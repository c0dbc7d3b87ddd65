// Stand-in for the Unity engine's rendering assets, as plain holders (nothing is drawn): Shader
// (found by name among the game's and the loaded bundles' shaders), Material (its shader and the
// values set on it), Texture2D (size read from PNG/JPEG bytes, pixels kept), RenderTexture,
// Graphics.Blit (counts what was drawn into a texture), Sprite, Renderer materials, Light,
// LensFlare and Font.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum LightType { Spot, Directional, Point, Area }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }

    public partial class Shader : Object
    {
        private static readonly Dictionary<string, Shader> known = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> propertyIds = new Dictionary<string, int>();

        static Shader()
        {
            // The engine's built-in shaders and the game's own.
            foreach (string n in new[] { "Standard", "Unlit/Texture", "Unlit/Color", "Universal Render Pipeline/Lit", "Universal Render Pipeline/Unlit", "W/Character", "W/Peak_Standard" })
                Register(new Shader { name = n });
        }

        /// <summary>Not a Unity API: a shader becomes findable by name (the game's, or one a bundle loaded).</summary>
        public static void Register(Shader shader) => known[shader.name] = shader;

        public static Shader Find(string name) => name != null && known.TryGetValue(name, out Shader s) ? s : null;

        public static int PropertyToID(string name)
        {
            if (!propertyIds.TryGetValue(name, out int id)) propertyIds[name] = id = propertyIds.Count + 1;
            return id;
        }

        internal static string NameOf(int id) { foreach (var kv in propertyIds) if (kv.Value == id) return kv.Key; return "#" + id; }
    }

    public partial class Material : Object
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private readonly HashSet<string> keywords = new HashSet<string>();

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        public Material(Shader shader)
        {
            if (shader == null) throw new ArgumentNullException(nameof(shader), "Material needs a shader");
            this.shader = shader;
            name = shader.name;
        }
        public Material(Material source) { shader = source.shader; name = source.name; foreach (var kv in source.values) values[kv.Key] = kv.Value; }

        private static string Key(int id) => Shader.NameOf(id);
        private T Get<T>(string key) => values.TryGetValue(key, out object v) && v is T t ? t : default;

        public void SetFloat(string n, float v) => values[n] = v;
        public void SetFloat(int id, float v) => values[Key(id)] = v;
        public void SetInt(string n, int v) => values[n] = v;
        public void SetColor(string n, Color v) => values[n] = v;
        public Color GetColor(string n) => values.TryGetValue(n, out object v) && v is Color c ? c : Color.white;
        public void SetTexture(string n, Texture t) => values[n] = t;
        public Texture GetTexture(string n) => Get<Texture>(n);
        public void SetFloatArray(string n, float[] v) => values[n] = (float[])v.Clone();
        public void SetFloatArray(int id, float[] v) => values[Key(id)] = (float[])v.Clone();
        public void SetVectorArray(string n, Vector4[] v) => values[n] = (Vector4[])v.Clone();
        public void SetVectorArray(int id, Vector4[] v) => values[Key(id)] = (Vector4[])v.Clone();
        public void EnableKeyword(string k) => keywords.Add(k);
        public void DisableKeyword(string k) => keywords.Remove(k);
    }

    public partial class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        /// <summary>Not a Unity API: how many times something was drawn into this texture.</summary>
        public int DrawCount { get; internal set; }
    }

    public partial class Texture2D : Texture
    {
        private Color[] pixels;
        public bool isReadable => true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width; this.height = height;
            pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color; }
        public void SetPixels(Color[] colors) { if (colors.Length != pixels.Length) throw new ArgumentException("Color array size does not match the texture"); pixels = (Color[])colors.Clone(); }
        public void Apply() => DrawCount++;

        /// <summary>
        /// Takes a PNG or JPEG: the texture gets the image's size (its pixels are not decoded: nothing
        /// is drawn here). Other bytes are refused and the texture is left as it was.
        /// </summary>
        public bool LoadImage(byte[] data)
        {
            if (data == null || data.Length < 24) return false;
            int w = 0, h = 0;
            if (data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G')
            {
                w = BigEndian(data, 16); h = BigEndian(data, 20);
            }
            else if (data[0] == 0xFF && data[1] == 0xD8)
            {
                for (int i = 2; i + 8 < data.Length;)
                {
                    if (data[i] != 0xFF) return false;
                    byte marker = data[i + 1];
                    int len = data[i + 2] << 8 | data[i + 3];
                    if (marker >= 0xC0 && marker <= 0xC3) { h = data[i + 5] << 8 | data[i + 6]; w = data[i + 7] << 8 | data[i + 8]; break; }
                    i += 2 + len;
                }
            }
            if (w <= 0 || h <= 0) return false;
            width = w; height = h;
            pixels = new Color[w * h];
            return true;
        }

        private static int BigEndian(byte[] d, int i) => d[i] << 24 | d[i + 1] << 16 | d[i + 2] << 8 | d[i + 3];
    }

    public partial class RenderTexture : Texture
    {
        private bool created;
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
        public bool Create() { created = true; return true; }
        public void Release() => created = false;
    }

    public static partial class Graphics
    {
        /// <summary>Draws the material into the texture: here it only counts the draw.</summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat)
        {
            if (mat == null) throw new ArgumentNullException(nameof(mat));
            if (dest != null) dest.DrawCount++;
        }
    }

    public partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            if (rect.x < 0 || rect.y < 0 || rect.x + rect.width > texture.width || rect.y + rect.height > texture.height)
                throw new ArgumentException("Could not create sprite: the rect lies outside the texture");
            return new Sprite { name = texture.name, texture = texture };
        }
    }

    public partial class Renderer
    {
        private Material[] materials_;
        /// <summary>The renderer's own copies of its materials (one plain material at first).</summary>
        public Material[] materials
        {
            get { if (materials_ == null) materials_ = new[] { new Material(Shader.Find("Standard")) }; return materials_; }
            set => materials_ = value;
        }
        public Material material { get => materials[0]; set => materials = new[] { value }; }
    }

    public partial class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightRenderMode renderMode { get; set; }
    }

    public partial class LensFlare : Behaviour
    {
        public float brightness { get; set; } = 1f;
        public float fadeSpeed { get; set; } = 3f;
    }

    public partial class Font : Object { }
}

namespace UnityEngine.Rendering
{
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
}
