// Stand-in for the engine's rendering types: cameras, renderers with their materials and property blocks,
// shaders, textures, sprites and particle systems. They hold their values; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        /// <summary>The first enabled camera tagged "MainCamera".</summary>
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.CompareTag("MainCamera"));
    }

    public class Renderer : Component
    {
        [NonSerialized] readonly MaterialPropertyBlock properties = new MaterialPropertyBlock();
        public bool enabled = true;
        Material[] m_Materials = new Material[0];
        [NonSerialized] bool instanced;

        public void GetPropertyBlock(MaterialPropertyBlock dest) => dest.CopyFrom(properties);
        public void SetPropertyBlock(MaterialPropertyBlock properties) => this.properties.CopyFrom(properties ?? new MaterialPropertyBlock());

        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set { m_Materials = (Material[])value.Clone(); instanced = false; } }
        public Material sharedMaterial { get => m_Materials.Length == 0 ? null : m_Materials[0]; set => sharedMaterials = new[] { value }; }

        /// <summary>This renderer's own copies of its materials, made on first use.</summary>
        public Material[] materials
        {
            get
            {
                if (!instanced) m_Materials = Array.ConvertAll(m_Materials, m => m == null ? null : new Material(m));
                instanced = true;
                return (Material[])m_Materials.Clone();
            }
        }
        public Material material { get => materials.FirstOrDefault(); set { sharedMaterial = value; instanced = true; } }

        /// <summary>The world box the renderer covers: its object's scale around its position.</summary>
        public virtual Bounds bounds => new Bounds(transform.position, transform.lossyScale);
    }

    public class MeshRenderer : Renderer
    {
    }

    public enum SpriteDrawMode { Simple, Sliced, Tiled }
    public enum SpriteMaskInteraction { None, VisibleInsideMask, VisibleOutsideMask }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite;
        public Color color = Color.white;
        public bool flipX, flipY;
        public int sortingLayerID, sortingOrder;
        public SpriteDrawMode drawMode;
        public Vector2 size;
        public SpriteMaskInteraction maskInteraction;

        public override Bounds bounds => sprite == null ? new Bounds(transform.position, Vector3.zero)
            : new Bounds(transform.position, Vector3.Scale(new Vector3(sprite.rect.width, sprite.rect.height, 0f) / sprite.pixelsPerUnit, transform.lossyScale));
    }

    /// <summary>A shader, known by the properties it declares.</summary>
    public sealed class Shader : Object
    {
        internal readonly string[] properties;

        public Shader(string name, params string[] properties)
        {
            this.name = name;
            this.properties = properties;
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) : this(source.shader)
        {
            name = source.name;
            foreach (var entry in source.colors) colors[entry.Key] = entry.Value;
            foreach (var entry in source.textures) textures[entry.Key] = entry.Value;
        }

        public Shader shader { get; set; }
        public bool HasProperty(string name) => shader != null && Array.IndexOf(shader.properties, name) >= 0;
        public void SetColor(string name, Color value) => colors[name] = value;
        public Color GetColor(string name) => colors.TryGetValue(name, out Color c) ? c : default;
        public void SetTexture(string name, Texture value) => textures[name] = value;
    }

    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();

        public void SetColor(string name, Color value) => colors[name] = value;
        public Color GetColor(string name) => colors.TryGetValue(name, out Color c) ? c : default;
        internal void CopyFrom(MaterialPropertyBlock other)
        {
            colors.Clear();
            foreach (var entry in other.colors) colors[entry.Key] = entry.Value;
        }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
    }

    public class Texture2D : Texture
    {
        Color32[] pixels;
        bool readable = true;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { Reinitialize(width, height); }

        public int width { get; private set; }
        public int height { get; private set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }

        /// <summary>Resizes the texture; its pixels start blank.</summary>
        public bool Reinitialize(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
            return true;
        }

        public void SetPixels32(Color32[] colors)
        {
            if (!readable) throw new InvalidOperationException("Texture is not readable.");
            Array.Copy(colors, pixels, pixels.Length);
        }

        public void SetPixels(Color[] colors) => SetPixels32(Array.ConvertAll(colors, c => (Color32)c));

        /// <summary>makeNoLongerReadable drops the CPU copy of the pixels.</summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            if (makeNoLongerReadable) { readable = false; pixels = null; }
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        /// <summary>A sprite over a part of a texture; the pivot is given in parts of the rect and kept in pixels, as the engine does.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit };
    }

    public class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; }

        public void Play() => isPlaying = true;
    }
}
