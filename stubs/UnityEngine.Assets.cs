// Stand-in for Unity's assets and renderers: Texture2D (pixels kept bottom row first),
// ImageConversion (PNG through StbImageSharp), Sprite, Material, Shader, Mesh and the renderer
// components, which keep their state and draw nothing. Also Resources, Time, Debug, Application.
using System;
using System.Collections.Generic;
using System.Linq;
using StbImageSharp;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum SpriteMeshType { FullRect, Tight }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode;
    }

    public sealed class Texture2D : Texture
    {
        Color32[] pixels;
        public TextureFormat format { get; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width; this.height = height; format = textureFormat;
            pixels = new Color32[width * height];
        }
        static Texture2D white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null) { white = new Texture2D(4, 4); white.SetPixels32(Enumerable.Repeat(new Color32(255, 255, 255, 255), 16).ToArray()); }
                return white;
            }
        }
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != pixels.Length) throw new ArgumentException("Array size must match the texture.");
            Array.Copy(colors, pixels, pixels.Length);
        }
        public Color[] GetPixels() => GetPixels(0, 0, width, height);
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            if (x < 0 || y < 0 || x + blockWidth > width || y + blockHeight > height) throw new ArgumentException("Texture rectangle is out of bounds.");
            var block = new Color[blockWidth * blockHeight];
            for (int row = 0; row < blockHeight; row++)
                for (int col = 0; col < blockWidth; col++)
                    block[row * blockWidth + col] = pixels[(y + row) * width + x + col];
            return block;
        }
        public void SetPixels(Color[] colors) => SetPixels(0, 0, width, height, colors);
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            if (colors.Length != blockWidth * blockHeight) throw new ArgumentException("Array size must match the block.");
            // Unlike Unity, there is no bounds check: a block past the right edge wraps into the
            // next row, and one past the top throws IndexOutOfRangeException.
            for (int row = 0; row < blockHeight; row++)
                for (int col = 0; col < blockWidth; col++)
                    pixels[(y + row) * width + x + col] = colors[row * blockWidth + col];
        }
        /// <summary>The colour at normalised coordinates, blended from the four nearest pixels; edges clamp.</summary>
        public Color GetPixelBilinear(float u, float v)
        {
            // Here this and GetPixel always clamp at the edges; Unity follows the texture's
            // wrapMode, which defaults to Repeat.
            float x = u * width - 0.5f, y = v * height - 0.5f;
            int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
            float fx = x - x0, fy = y - y0;
            Color bottom = Color.Lerp(GetPixel(x0, y0), GetPixel(x0 + 1, y0), fx);
            Color top = Color.Lerp(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), fx);
            return Color.Lerp(bottom, top, fy);
        }
        /// <summary>Raw RGBA32 bytes, bottom row first.</summary>
        public void LoadRawTextureData(byte[] data)
        {
            // The bytes are read as RGBA32 whatever the texture's format, unlike Unity, which
            // reads them in that format.
            if (data.Length != pixels.Length * 4) throw new ArgumentException("Not enough data provided (size " + data.Length + ") to fill the texture.");
            for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color32(data[i * 4], data[i * 4 + 1], data[i * 4 + 2], data[i * 4 + 3]);
        }
        public Color GetPixel(int x, int y) => pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        /// <summary>
        /// Both Apply overloads do nothing: Unity uploads the pixels to the GPU and may drop the
        /// readable copy, but here the pixels always stay readable.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }
        internal void Load(int width, int height, Color32[] rows) { this.width = width; this.height = height; pixels = rows; }
        internal override Object CloneAsset() { var copy = (Texture2D)base.CloneAsset(); copy.pixels = (Color32[])pixels.Clone(); return copy; }
    }

    public static class ImageConversion
    {
        /// <summary>Decodes a PNG (or other stb-readable image) into the texture, bottom row first as Unity keeps it.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            ImageResult image;
            // markNonReadable is ignored and the texture's format stays as it was, while Unity
            // sets it from the decoded image.
            try { image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            var rows = new Color32[image.Width * image.Height];
            for (int y = 0; y < image.Height; y++)
                for (int x = 0; x < image.Width; x++)
                {
                    int i = ((image.Height - 1 - y) * image.Width + x) * 4;
                    rows[y * image.Width + x] = new Color32(image.Data[i], image.Data[i + 1], image.Data[i + 2], image.Data[i + 3]);
                }
            tex.Load(image.Width, image.Height, rows);
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>The pivot in pixels from the rect's bottom-left corner, as Unity reports it.</summary>
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Bounds bounds { get; private set; }
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, default(Vector4));
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, default(Vector4));
        /// <summary>
        /// extrude and meshType are ignored, as no sprite mesh is built.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            if (rect.x < 0 || rect.y < 0 || rect.xMax > texture.width + 0.001f || rect.yMax > texture.height + 0.001f)
                throw new ArgumentException("Could not create sprite: the rect lies outside the texture.");
            if (pixelsPerUnit <= 0) throw new ArgumentException("pixelsPerUnit must be positive.");
            var size = new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0.2f);
            var center = new Vector3((0.5f - pivot.x) * size.x, (0.5f - pivot.y) * size.y, 0);
            return new Sprite
            {
                texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit, border = border,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                bounds = new Bounds(center, size),
            };
        }
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        /// <summary>The built-in shaders the game ships; an unknown name gives null, as Unity does.</summary>
        static readonly string[] builtIn = { "Sprites/Default", "UI/Default", "Unlit/Color", "Unlit/Texture", "Unlit/Transparent", "Hidden/Internal-Colored", "Legacy Shaders/Particles/Alpha Blended", "Particles/Standard Unlit" };
        public static Shader Find(string name)
        {
            if (!builtIn.Contains(name)) return null;
            if (!shaders.TryGetValue(name, out Shader shader) || shader == null) { shader = new Shader { name = name }; DontDestroyOnLoad(shader); shaders[name] = shader; }
            return shader;
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        public Shader shader;
        public int renderQueue = -1;
        public Material(Shader shader) { this.shader = shader; name = shader == null ? "" : shader.name; }
        public Material(Material source) { shader = source.shader; name = source.name; properties = new Dictionary<string, object>(source.properties); renderQueue = source.renderQueue; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        /// <summary>
        /// Only properties that were set count here; Unity answers for every property the shader
        /// declares.
        /// </summary>
        public bool HasProperty(string name) => properties.ContainsKey(name);
        public void SetColor(string name, Color value) => properties[name] = value;
        public Color GetColor(string name) => properties.TryGetValue(name, out object v) ? (Color)v : (name == "_Color" ? Color.white : Color.clear);
        public void SetTexture(string name, Texture value) => properties[name] = value;
        public Texture GetTexture(string name) => properties.TryGetValue(name, out object v) ? (Texture)v : null;
        internal override Object CloneAsset() { var copy = new Material(this); copy.name = name + " (Instance)"; return copy; }
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0];
        public int[] triangles = new int[0];
        public Vector2[] uv = new Vector2[0];
        public Color[] colors = new Color[0];
        /// <summary>
        /// colors and colors32 are separate arrays here; in Unity both set the same vertex colours.
        /// </summary>
        public Color32[] colors32 = new Color32[0];
        public Bounds bounds;
        public void Clear() { vertices = new Vector3[0]; triangles = new int[0]; uv = new Vector2[0]; colors = new Color[0]; colors32 = new Color32[0]; }
        /// <summary>
        /// The submesh index is ignored: only one triangle list is kept.
        /// </summary>
        public void SetTriangles(List<int> values, int submesh) => triangles = values.ToArray();
        public void SetTriangles(int[] values, int submesh) => triangles = (int[])values.Clone();
        public void MarkDynamic() { }
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            Vector3 min = vertices[0], max = vertices[0];
            foreach (Vector3 v in vertices)
            {
                min = new Vector3(Mathf.Min(min.x, v.x), Mathf.Min(min.y, v.y), Mathf.Min(min.z, v.z));
                max = new Vector3(Mathf.Max(max.x, v.x), Mathf.Max(max.y, v.y), Mathf.Max(max.z, v.z));
            }
            bounds = new Bounds((min + max) / 2, max - min);
        }
        internal override Object CloneAsset() { var copy = (Mesh)base.CloneAsset(); copy.vertices = (Vector3[])vertices.Clone(); copy.triangles = (int[])triangles.Clone(); copy.uv = (Vector2[])uv.Clone(); copy.colors = (Color[])colors.Clone(); return copy; }
    }

    public class Renderer : Component
    {
        bool isEnabled = true;
        public bool enabled { get => isEnabled; set => isEnabled = value; }
        Material shared;
        static Material defaultSprite;
        /// <summary>As Unity: a sprite renderer starts with the default sprite material.</summary>
        public Material sharedMaterial
        {
            get
            {
                if (shared == null && this is SpriteRenderer) shared = defaultSprite != null ? defaultSprite : defaultSprite = new Material(Shader.Find("Sprites/Default")) { name = "Sprites-Default" };
                return shared;
            }
            set => shared = value;
        }
        /// <summary>As Unity: the first read makes an instance of the shared material that this renderer alone uses.</summary>
        public Material material
        {
            get { Material source = sharedMaterial; if (source != null && !ownsMaterial) { shared = (Material)source.CloneAsset(); ownsMaterial = true; } return shared; }
            set { shared = value; ownsMaterial = false; }
        }
        bool ownsMaterial;
        public int sortingLayerID;
        public int sortingOrder;
        /// <summary>
        /// Always zero-size at the object's position, unlike Unity's world bounds of the drawn
        /// geometry.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public static class SortingLayer
    {
        static readonly List<string> layers = new List<string> { "Default" };
        /// <summary>
        /// An unknown name is added as a new layer here; Unity does not create layers from a
        /// lookup.
        /// </summary>
        public static int NameToID(string name) { int i = layers.IndexOf(name); if (i < 0) { layers.Add(name); i = layers.Count - 1; } return i; }
        public static string IDToName(int id) => id >= 0 && id < layers.Count ? layers[id] : "";
    }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite;
        public Color color = Color.white;
        public bool flipX, flipY;
        public Vector2 size;
        public new Bounds bounds
        {
            get
            {
                if (sprite == null) return new Bounds(transform.position, Vector3.zero);
                // Only position and scale are used, so a rotated sprite keeps its unrotated box;
                // Unity encloses the rotated sprite.
                Vector3 scale = transform.lossyScale;
                return new Bounds(transform.TransformPoint(sprite.bounds.center), Vector3.Scale(sprite.bounds.size, new Vector3(Mathf.Abs(scale.x), Mathf.Abs(scale.y), 1)));
            }
        }
    }

    /// <summary>
    /// mesh and sharedMesh are one field here; in Unity, reading mesh gives this filter its own
    /// copy of the shared mesh.
    /// </summary>
    public sealed class MeshFilter : Component { public Mesh mesh; public Mesh sharedMesh { get => mesh; set => mesh = value; } }
    public sealed class MeshRenderer : Renderer { }

    public class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];
        public bool useWorldSpace = true, loop;
        public float startWidth = 1, endWidth = 1, widthMultiplier = 1;
        public Color startColor = Color.white, endColor = Color.white;
        public int numCapVertices, numCornerVertices;
        public int positionCount { get => points.Length; set => Array.Resize(ref points, value); }
        public void SetPosition(int index, Vector3 position) => points[index] = position;
        /// <summary>
        /// Unlike Unity, this replaces the array, so positionCount becomes the length of positions.
        /// </summary>
        public void SetPositions(Vector3[] positions) { points = (Vector3[])positions.Clone(); }
    }

    public sealed class TrailRenderer : Renderer
    {
        public float time = 5, startWidth = 1, endWidth = 1, widthMultiplier = 1, minVertexDistance = 0.1f;
        public Color startColor = Color.white, endColor = Color.white;
        public bool emitting = true;
        public int numCapVertices;
        public void Clear() { }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float timeScale = 1;
        public static int frameCount { get; private set; }
        /// <summary>
        /// Time moves only when the host calls this, and there is no maximumDeltaTime cap of the
        /// kind Unity applies.
        /// </summary>
        internal static void Advance(float delta)
        {
            unscaledDeltaTime = delta; unscaledTime += delta;
            deltaTime = delta * timeScale; time += deltaTime;
            frameCount++;
        }
    }

    public static class Debug
    {
        public static event Action<string> Logged;
        static void Write(string level, object message) { string line = "[" + level + "] " + message; Logged?.Invoke(line); Console.WriteLine(line); }
        public static void Log(object message) => Write("Log", message);
        public static void LogWarning(object message) => Write("Warning", message);
        public static void LogError(object message) => Write("Error", message);
        public static void LogException(Exception exception) => Write("Exception", exception);
    }

    public static class Application
    {
        /// <summary>The host sets the game's data folder; by default the working directory.</summary>
        public static string dataPath = System.IO.Path.Combine(Environment.CurrentDirectory, "Game_Data");
        public static bool isPlaying => true;
        public static string version = "2.5.0";
    }

    public static class Resources
    {
        /// <summary>Every live object of the type: inactive ones and assets included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.live.Where(o => !o.destroyed && o is T).Cast<T>().ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.live.Where(o => !o.destroyed && type.IsInstanceOfType(o)).ToArray();
    }
}
