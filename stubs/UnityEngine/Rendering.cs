/* Stand-in for Unity's rendering side. There is no renderer here: SystemInfo reports the Null graphics device that a
   headless machine has; Camera projects world points to a fixed 1920x1080 Screen by a plain perspective projection;
   Material, Renderer, Light, Animator, Shader, Sprite, Font and the textures are data holders that keep what is set
   (textures keep their pixels in memory; ImageConversion.LoadImage reads a PNG's size from its header). */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, Metal = 16, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21 }
}

namespace UnityEngine
{
    public static class SystemInfo
    {
        /// <summary>No graphics device: the stand-in runs headless.</summary>
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;

        /// <summary>The enabled camera tagged MainCamera on an active object, or null.</summary>
        public static Camera main =>
            Object.s_live.OfType<Camera>().FirstOrDefault(c => c.isActiveAndEnabled && c.gameObject.tag == "MainCamera");

        /// <summary>Pixels from the bottom-left of the screen; z is the depth in front of the camera (negative behind).</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 p = transform.InverseTransformDirection(position - transform.position);
            float tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float depth = Math.Abs(p.z) < 1e-6f ? 1e-6f : p.z;
            float x = p.x / (depth * tan * Screen.width / Screen.height), y = p.y / (depth * tan);
            return new Vector3((x + 1f) * 0.5f * Screen.width, (y + 1f) * 0.5f * Screen.height, p.z);
        }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        public static int PropertyToID(string name)
        {
            if (!s_ids.TryGetValue(name, out int id)) s_ids[name] = id = s_ids.Count + 1;
            return id;
        }
    }

    /// <summary>Material properties by Shader.PropertyToID id.</summary>
    public class Material : Object
    {
        private readonly Dictionary<int, object> m_props;
        public Shader shader;
        public Material(Shader shader) { this.shader = shader; m_props = new Dictionary<int, object>(); }
        public Material(Material source)
        {
            shader = source.shader;
            m_props = new Dictionary<int, object>(source.m_props);
            name = source.name;
        }
        /// <summary>
        /// True only for ids already set on this material, so a new material has none; Unity's
        /// HasProperty reports the properties its shader declares, whether set or not.
        /// </summary>
        public bool HasProperty(int nameID) => m_props.ContainsKey(nameID);
        public Texture GetTexture(int nameID) => m_props.TryGetValue(nameID, out object v) ? v as Texture : null;
        public void SetTexture(int nameID, Texture value) => m_props[nameID] = value;
        public Color GetColor(int nameID) => m_props.TryGetValue(nameID, out object v) && v is Color c ? c : default;
        public void SetColor(int nameID, Color value) => m_props[nameID] = value;
        public float GetFloat(int nameID) => m_props.TryGetValue(nameID, out object v) && v is float f ? f : 0f;
        public void SetFloat(int nameID, float value) => m_props[nameID] = value;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        /// <summary>The mesh's box in the object's own space; bounds is it carried to the world.</summary>
        public Bounds localBounds = new Bounds(Vector3.zero, Vector3.one);
        public Material[] sharedMaterials = new Material[0];
        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set { if (sharedMaterials.Length == 0) sharedMaterials = new Material[1]; sharedMaterials[0] = value; }
        }
        /// <summary>This renderer's own copies of its shared materials (made on first use, as Unity does).</summary>
        public Material[] materials
        {
            get
            {
                if (m_ownMaterials == null || !ReferenceEquals(m_ownMaterials, sharedMaterials))
                    sharedMaterials = m_ownMaterials = sharedMaterials.Select(m => m == null ? null : new Material(m)).ToArray();
                return m_ownMaterials;
            }
            set => sharedMaterials = m_ownMaterials = value;
        }
        private Material[] m_ownMaterials;
        public Bounds bounds
        {
            get
            {
                var b = new Bounds(transform.TransformPoint(localBounds.center), Vector3.zero);
                foreach (Vector3 c in Collider.BoxCorners(localBounds.center, localBounds.extents)) b.Encapsulate(transform.TransformPoint(c));
                return b;
            }
        }
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }

    public class Light : Behaviour { }

    public enum AnimatorUpdateMode { Normal, AnimatePhysics, UnscaledTime }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    /// <summary>Keeps its parameters by name; nothing is animated.</summary>
    public class Animator : Behaviour
    {
        private readonly Dictionary<string, object> m_params = new Dictionary<string, object>();
        public AnimatorUpdateMode updateMode;
        public AnimatorCullingMode cullingMode;
        public bool applyRootMotion;
        public void SetTrigger(string name) => m_params[name] = true;
        public void SetBool(string name, bool value) => m_params[name] = value;
        public bool GetBool(string name) => m_params.TryGetValue(name, out object v) && v is bool b && b;
        public void SetFloat(string name, float value) => m_params[name] = value;
        public float GetFloat(string name) => m_params.TryGetValue(name, out object v) && v is float f ? f : 0f;
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    /// <summary>A texture keeps its pixels (bottom row first) in memory.</summary>
    public class Texture : Object
    {
        internal Color[] m_pixels = new Color[0];
        internal int m_width, m_height;
        public int width => m_width;
        public int height => m_height;
        public TextureWrapMode wrapMode;
        public FilterMode filterMode = FilterMode.Bilinear;
        public int anisoLevel = 1;

        internal void Resize(int w, int h) { m_width = Math.Max(0, w); m_height = Math.Max(0, h); m_pixels = new Color[m_width * m_height]; }
        internal Color Sample(float u, float v)
        {
            if (m_pixels.Length == 0) return Color.clear;
            int x = Mathf.Clamp((int)(u * m_width), 0, m_width - 1), y = Mathf.Clamp((int)(v * m_height), 0, m_height - 1);
            return m_pixels[y * m_width + x];
        }
    }

    public class Texture2D : Texture
    {
        public TextureFormat format;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { Resize(width, height); format = textureFormat; }

        /// <summary>
        /// Out-of-range coordinates are always clamped here, whatever wrapMode holds; Unity clamps
        /// or repeats them according to the texture's wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) => m_pixels[Mathf.Clamp(y, 0, m_height - 1) * m_width + Mathf.Clamp(x, 0, m_width - 1)];
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < m_width && y < m_height) m_pixels[y * m_width + x] = color; }
        public Color[] GetPixels() => (Color[])m_pixels.Clone();
        public void SetPixels(Color[] colors)
        {
            // Only an array of exactly width*height colours is accepted here, so a longer one
            // throws; Unity, as the message says, also takes a longer array.
            if (colors.Length != m_pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            m_pixels = (Color[])colors.Clone();
        }
        public Color32[] GetPixels32() => m_pixels.Select(c => (Color32)c).ToArray();
        public void SetPixels32(Color32[] colors) => SetPixels(colors.Select(c => (Color)c).ToArray());
        /// <summary>
        /// Empty body: pixels set before are readable at once, and makeNoLongerReadable has no
        /// effect, whereas in Unity passing true makes later pixel reads fail.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        /// <summary>Copies the pixels of source from RenderTexture.active to (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture from = RenderTexture.active;
            // With no active render texture nothing is copied and the texture is left as it was;
            // Unity then reads the pixels from the screen.
            if (from == null) return;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y;
                    if (sx < 0 || sy < 0 || sx >= from.width || sy >= from.height) continue;
                    SetPixel(destX + x, destY + y, from.m_pixels[sy * from.width + sx]);
                }
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active;
        public RenderTexture(int width, int height, int depth) { Resize(width, height); }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0,
            RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default) =>
            new RenderTexture(width, height, depthBuffer);
        public static void ReleaseTemporary(RenderTexture temp) => Object.Destroy(temp);
    }

    public static class Graphics
    {
        /// <summary>Copies source into dest, scaled to dest's size (nearest pixel).</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            // RenderTexture.active is left unchanged here, whereas Unity's Blit makes dest the
            // active render target.
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.m_pixels[y * dest.width + x] = source.Sample((x + 0.5f) / dest.width, (y + 0.5f) / dest.height);
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit };
    }

    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        /// <summary>Reads a PNG's width and height from its IHDR header and sizes the texture to it (pixels start clear);
        /// false when the data is not a PNG.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (tex == null || data == null || data.Length < 24 || !data.Take(8).SequenceEqual(signature)
                || data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            int w = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            int h = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            if (w <= 0 || h <= 0) return false;
            // Unity decodes the pixels into the texture and also accepts JPEG data, which gives
            // false here.
            tex.Resize(w, h);
            return true;
        }
    }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGB(Color color)
        {
            Color32 c = color;
            return $"{c.r:X2}{c.g:X2}{c.b:X2}";
        }
    }

    public class Font : Object { }
}
