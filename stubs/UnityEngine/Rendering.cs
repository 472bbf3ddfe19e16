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
        public int sortingOrder;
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

    public class SkinnedMeshRenderer : Renderer
    {
    }

    /// <summary>A line through its positions, with its colours and widths.</summary>
    public class LineRenderer : Renderer
    {
        public Color startColor = Color.white, endColor = Color.white;
        public float startWidth = 1f, endWidth = 1f;
        public bool useWorldSpace = true;
        Vector3[] positions = new Vector3[0];

        public int positionCount { get => positions.Length; set => Array.Resize(ref positions, value); }
        public void SetPosition(int index, Vector3 position) => positions[index] = position;
    }

    /// <summary>A mesh: its vertices and the box around them.</summary>
    public class Mesh : Object
    {
        Vector3[] m_Vertices = new Vector3[0];

        public Vector3[] vertices { get => (Vector3[])m_Vertices.Clone(); set => m_Vertices = (Vector3[])value.Clone(); }
        public Bounds bounds { get; set; }
        public int[] triangles { get; set; } = new int[0];

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(m_Vertices[0], Vector3.zero);
            foreach (Vector3 v in m_Vertices) b.Encapsulate(v);
            bounds = b;
        }

        /// <summary>
        /// Does nothing in this stub, unlike Unity, which computes the mesh's normals from its
        /// triangles and vertices.
        /// </summary>
        public void RecalculateNormals()
        {
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public enum LightType { Spot, Directional, Point, Area }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float range = 10f;
    }

    public enum SpriteDrawMode { Simple, Sliced, Tiled }
    public enum SpriteMaskInteraction { None, VisibleInsideMask, VisibleOutsideMask }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite;
        public Color color = Color.white;
        public bool flipX, flipY;
        public int sortingLayerID;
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
        static readonly Dictionary<string, Shader> loaded = new Dictionary<string, Shader>();

        /// <summary>The shader with this name: the game's shaders are made on first use, with a colour property.</summary>
        public static Shader Find(string name)
        {
            // An unknown name always gives a new shader declaring only "_Color" in this stub,
            // unlike Unity, whose Shader.Find returns null for a shader it cannot find.
            if (!loaded.TryGetValue(name, out Shader shader)) loaded[name] = shader = new Shader(name, "_Color");
            return shader;
        }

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
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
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

        /// <summary>
        /// The textureFormat and mipChain arguments are ignored in this stub, unlike Unity, which
        /// keeps them as the texture's format and mip levels.
        /// </summary>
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
            // Only makeNoLongerReadable has an effect in this stub; Unity also uploads the pixel
            // changes to the GPU and, when updateMipmaps is set, rebuilds the mipmaps.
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

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemCustomData { Custom1, Custom2 }

    /// <summary>A particle system's colours (start, over lifetime, by speed, trails, custom data) and its live particles; nothing is simulated.</summary>
    public class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; }
        MinMaxGradient startColor, lifetimeColor, speedColor, trailLifetimeColor, trailColor;
        bool lifetimeEnabled, speedEnabled, trailsEnabled, customDataEnabled;
        [NonSerialized] readonly Dictionary<ParticleSystemCustomData, Color> customColors = new Dictionary<ParticleSystemCustomData, Color>();
        [NonSerialized] Particle[] particles = new Particle[0];

        /// <summary>
        /// Only this system starts playing in this stub, unlike Unity, whose Play() also plays the
        /// child particle systems by default.
        /// </summary>
        public void Play() => isPlaying = true;
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem ps in withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this })
            {
                ps.isPlaying = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) ps.particles = new Particle[0];
            }
        }

        public int particleCount => particles.Length;
        public int GetParticles(Particle[] buffer)
        {
            int n = Math.Min(buffer.Length, particles.Length);
            Array.Copy(particles, buffer, n);
            return n;
        }
        public void SetParticles(Particle[] buffer, int size) => particles = buffer.Take(size).ToArray();

        public MainModule main => new MainModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public ColorBySpeedModule colorBySpeed => new ColorBySpeedModule(this);
        public TrailModule trails => new TrailModule(this);
        public CustomDataModule customData => new CustomDataModule(this);

        [Serializable]
        public struct MinMaxGradient
        {
            public Color color;
            public MinMaxGradient(Color color) { this.color = color; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        public struct Particle
        {
            public Color32 startColor;
        }

        public struct MainModule
        {
            readonly ParticleSystem s;
            internal MainModule(ParticleSystem s) { this.s = s; }
            public MinMaxGradient startColor { get => s.startColor; set => s.startColor = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal ColorOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.lifetimeEnabled; set => s.lifetimeEnabled = value; }
            public MinMaxGradient color { get => s.lifetimeColor; set => s.lifetimeColor = value; }
        }

        public struct ColorBySpeedModule
        {
            readonly ParticleSystem s;
            internal ColorBySpeedModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.speedEnabled; set => s.speedEnabled = value; }
            public MinMaxGradient color { get => s.speedColor; set => s.speedColor = value; }
        }

        public struct TrailModule
        {
            readonly ParticleSystem s;
            internal TrailModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.trailsEnabled; set => s.trailsEnabled = value; }
            public MinMaxGradient colorOverLifetime { get => s.trailLifetimeColor; set => s.trailLifetimeColor = value; }
            public MinMaxGradient colorOverTrail { get => s.trailColor; set => s.trailColor = value; }
        }

        public struct CustomDataModule
        {
            readonly ParticleSystem s;
            internal CustomDataModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.customDataEnabled; set => s.customDataEnabled = value; }
            public void SetColor(ParticleSystemCustomData stream, Color color) => s.customColors[stream] = color;
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
    }
}
