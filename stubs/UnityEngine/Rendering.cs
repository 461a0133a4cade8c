// Stand-in for the Unity engine's rendering types: textures hold CPU pixels (row 0 at the bottom), Blit/ReadPixels copy them,
// a camera render clears its target to the background colour; materials, renderers and line renderers hold their data.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, RGB565 = 7 }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    public enum RenderTextureReadWrite { Default }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
    public enum SpriteMeshType { Tight }

    public class UnityException : Exception { public UnityException(string message) : base(message) { } }

    public class Texture : Object
    {
        internal Color[] m_pixels;
        internal int m_width, m_height;
        public virtual int width { get => m_width; set => m_width = value; }
        public virtual int height { get => m_height; set => m_height = value; }
        public TextureWrapMode wrapMode { get; set; }

        internal void Allocate(int w, int h)
        {
            m_width = w;
            m_height = h;
            m_pixels = new Color[w * h];
        }

        internal Color Texel(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Repeat) { x = ((x % m_width) + m_width) % m_width; y = ((y % m_height) + m_height) % m_height; }
            else { x = Mathf.Clamp(x, 0, m_width - 1); y = Mathf.Clamp(y, 0, m_height - 1); }
            return m_pixels[y * m_width + x];
        }

        // Bilinear sample at texture coordinates (0..1, v up).
        internal Color Sample(float u, float v)
        {
            if (m_pixels == null || m_width == 0 || m_height == 0) return Color.clear;
            float fx = u * m_width - 0.5f, fy = v * m_height - 0.5f;
            int x0 = Mathf.FloorToInt(fx), y0 = Mathf.FloorToInt(fy);
            float tx = fx - x0, ty = fy - y0;
            Color a = Color.Lerp(Texel(x0, y0), Texel(x0 + 1, y0), tx);
            Color b = Color.Lerp(Texel(x0, y0 + 1), Texel(x0 + 1, y0 + 1), tx);
            return Color.Lerp(a, b, ty);
        }
    }

    public sealed class Texture2D : Texture
    {
        public TextureFormat format { get; private set; }
        public bool isReadable { get; private set; } = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        /// <summary>
        /// mipChain and linear are ignored in this stub, which keeps one level of float pixels with
        /// no mipmaps and no sRGB handling; Unity honours both.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            format = textureFormat;
            Allocate(width, height);
        }


        private void Readable()
        {
            if (!isReadable) throw new UnityException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts.");
        }

        public bool Reinitialize(int width, int height) { Allocate(width, height); isReadable = true; return true; }

        public Color GetPixelBilinear(float u, float v) { Readable(); return Sample(u, v); }
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            Readable();
            if (x < 0 || y < 0 || x + blockWidth > m_width || y + blockHeight > m_height) throw new ArgumentException("Texture rectangle is out of bounds");
            Color[] block = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
                Array.Copy(m_pixels, (y + j) * m_width + x, block, j * blockWidth, blockWidth);
            return block;
        }
        public Color32[] GetPixels32() { Readable(); Color32[] c = new Color32[m_pixels.Length]; for (int i = 0; i < c.Length; i++) c[i] = m_pixels[i]; return c; }

        public void SetPixels(Color[] colors) => SetPixels(0, 0, m_width, m_height, colors);
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            Readable();
            if (colors.Length < blockWidth * blockHeight || x < 0 || y < 0 || x + blockWidth > m_width || y + blockHeight > m_height) throw new ArgumentException("Texture rectangle or array size is wrong");
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                    m_pixels[(y + j) * m_width + x + i] = Store(colors[j * blockWidth + i]);
        }
        public void SetPixels32(Color32[] colors) { Color[] c = new Color[colors.Length]; for (int i = 0; i < c.Length; i++) c[i] = colors[i]; SetPixels(c); }

        // Formats without alpha store it as 1; 8-bit formats keep 0..1.
        private Color Store(Color c)
        {
            c = new Color(Mathf.Clamp01(c.r), Mathf.Clamp01(c.g), Mathf.Clamp01(c.b), Mathf.Clamp01(c.a));
            // Unlike Unity, this stub keeps full float precision: RGBA32 and RGB24 are not rounded
            // to 8-bit steps, nor RGB565 to its 5- and 6-bit channels.
            if (format == TextureFormat.RGB24 || format == TextureFormat.RGB565) c.a = 1f;
            return c;
        }

        public void Apply() => Apply(true, false);
        /// <summary>
        /// Pixel changes are visible at once in this stub, so Apply only makes the texture
        /// unreadable when asked; in Unity it uploads the pixels to the GPU and, with
        /// updateMipmaps, rebuilds the mipmaps.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) isReadable = false; }

        // Copies from RenderTexture.active; the source rectangle is in pixels from its bottom-left corner.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            Readable();
            RenderTexture src = RenderTexture.active;
            // With no active RenderTexture this stub throws, unlike Unity, which then reads from
            // the screen; recalculateMipMaps is ignored.
            if (src == null) throw new UnityException("ReadPixels needs an active RenderTexture");
            src.Create();
            int sx = (int)source.x, sy = (int)source.y;
            for (int j = 0; j < (int)source.height; j++)
                for (int i = 0; i < (int)source.width; i++)
                {
                    int x = sx + i, y = sy + j, dx = destX + i, dy = destY + j;
                    if (x < 0 || y < 0 || x >= src.m_width || y >= src.m_height || dx >= m_width || dy >= m_height) continue;
                    m_pixels[dy * m_width + dx] = Store(src.m_pixels[y * src.m_width + x]);
                }
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        /// <summary>
        /// In this stub depth and format are ignored and pixels are float colours, while Unity
        /// allocates the requested format and depth buffer.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            m_width = width;
            m_height = height;
        }

        public bool Create() { if (m_pixels == null || m_pixels.Length != m_width * m_height) Allocate(m_width, m_height); return true; }
        public void Release() => m_pixels = null;

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            // Always makes a new texture here, unlike Unity, which hands out pooled ones;
            // ReleaseTemporary in turn destroys it rather than returning it to a pool.
            RenderTexture rt = new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer" };
            rt.Create();
            return rt;
        }
        public static void ReleaseTemporary(RenderTexture temp) { if (temp != null) { temp.Release(); Destroy(temp); } }

        internal void Fill(Color c)
        {
            Create();
            for (int i = 0; i < m_pixels.Length; i++) m_pixels[i] = c;
        }
    }

    public static class Graphics
    {

        // Each target pixel samples the source at uv * scale + offset.
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            // Unlike Unity, this stub does not make dest the active RenderTexture and uses no
            // shader; with no destination and no active texture it draws nothing, where Unity
            // draws to the screen.
            RenderTexture target = dest ?? RenderTexture.active;
            if (target == null) return;
            target.Create();
            for (int y = 0; y < target.m_height; y++)
                for (int x = 0; x < target.m_width; x++)
                {
                    float u = (x + 0.5f) / target.m_width * scale.x + offset.x, v = (y + 0.5f) / target.m_height * scale.y + offset.y;
                    target.m_pixels[y * target.m_width + x] = source == null ? Color.clear : source.Sample(u, v);
                }
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            return new Sprite { texture = texture, rect = rect };
        }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();

        public static Shader Find(string name)
        {
            // Any name gives a shader in this stub, created on first use and reused after; Unity
            // returns null for a shader it cannot find.
            if (!s_shaders.TryGetValue(name, out Shader s)) s_shaders[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Material : Object
    {
        private Dictionary<string, object> m_props = new Dictionary<string, object>();

        public Material(Shader shader) { name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            name = source.name;
            m_props = new Dictionary<string, object>(source.m_props);
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

        private T Get<T>(string n, T fallback) => m_props.TryGetValue(n, out object v) && v is T t ? t : fallback;
        public void SetColor(string n, Color c) => m_props[n] = c;
        public Color GetColor(string n) => Get(n, Color.white);
    }

    public class Renderer : Component
    {
        private Material[] m_materials = new Material[0];
        private bool m_instanced;
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial { get => m_materials.Length > 0 ? m_materials[0] : null; set { m_materials = new[] { value }; m_instanced = false; } }

        // Reading material(s) gives this renderer its own copies, as the engine does.
        public Material material { get { Instance(); return sharedMaterial; } set => sharedMaterial = value; }
        private void Instance()
        {
            if (m_instanced) return;
            m_instanced = true;
            for (int i = 0; i < m_materials.Length; i++)
                if (m_materials[i] != null) m_materials[i] = new Material(m_materials[i]) { name = m_materials[i].name + " (Instance)" };
        }
    }

    public class MeshRenderer : Renderer { }

    public class LineRenderer : Renderer
    {
        private Vector3[] m_positions = new Vector3[0];
        public int positionCount { get => m_positions.Length; set => Array.Resize(ref m_positions, Math.Max(0, value)); }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public bool useWorldSpace { get; set; } = true;

        public void SetPosition(int index, Vector3 p) => m_positions[index] = p;
        public Vector3 GetPosition(int index) => m_positions[index];
        public void SetPositions(Vector3[] positions) { int n = Math.Min(positions.Length, m_positions.Length); Array.Copy(positions, m_positions, n); }
    }

    public class Camera : Behaviour
    {
        internal static readonly List<Camera> s_cameras = new List<Camera>();
        private float m_aspect = -1f;

        public Camera() { s_cameras.Add(this); }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public RenderTexture targetTexture { get; set; }
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public float aspect { get => m_aspect > 0f ? m_aspect : (float)pixelWidth / pixelHeight; set => m_aspect = value; }

        // Takes the other camera's settings and placement.
        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane;
            cullingMask = other.cullingMask;
            clearFlags = other.clearFlags; backgroundColor = other.backgroundColor; m_aspect = other.m_aspect;
            targetTexture = other.targetTexture;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
        }

        // The live, enabled camera tagged MainCamera (or else the first live, enabled camera).
        public static Camera main
        {
            get
            {
                // Unlike Unity, which returns null when no enabled camera is tagged MainCamera,
                // this stub falls back to the first live, enabled camera.
                s_cameras.RemoveAll(c => c.m_destroyed);
                Camera first = null;
                foreach (Camera c in s_cameras)
                {
                    if (c.gameObject == null || !c.enabled || !c.gameObject.IsLive) continue;
                    if (c.gameObject.CompareTag("MainCamera")) return c;
                    if (first == null) first = c;
                }
                return first;
            }
        }

        // The stand-in draws nothing: a render clears the target to the background colour (or transparent black).
        public void Render()
        {
            RenderTexture target = targetTexture;
            if (target == null) return;
            target.Fill(clearFlags == CameraClearFlags.SolidColor ? backgroundColor : clearFlags == CameraClearFlags.Skybox ? RenderSettings.fogColor : Color.clear);
        }

    }

    public class Light : Behaviour
    {
    }

    public static class RenderSettings
    {
        public static float fogDensity { get; set; } = 0.01f;
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
    }
}
