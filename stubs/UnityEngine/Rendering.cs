// Stand-in for the engine's rendering types: cameras, renderers with their property blocks, textures and
// sprites. Fields only, no drawing.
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
        [System.NonSerialized] readonly MaterialPropertyBlock properties = new MaterialPropertyBlock();

        public void GetPropertyBlock(MaterialPropertyBlock dest) => dest.CopyFrom(properties);
        public void SetPropertyBlock(MaterialPropertyBlock properties) => this.properties.CopyFrom(properties ?? new MaterialPropertyBlock());
    }

    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();

        public void SetColor(string name, Color value) => colors[name] = value;
        public Color GetColor(string name) => colors.TryGetValue(name, out Color c) ? c : default;
        public bool isEmpty => colors.Count == 0;
        internal void CopyFrom(MaterialPropertyBlock other)
        {
            colors.Clear();
            foreach (var entry in other.colors) colors[entry.Key] = entry.Value;
        }
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture2D : Object
    {
        Color32[] pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { Reinitialize(width, height); }

        public int width { get; private set; }
        public int height { get; private set; }
        public FilterMode filterMode = FilterMode.Bilinear;

        /// <summary>Resizes the texture; its pixels start blank.</summary>
        public bool Reinitialize(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
            return true;
        }

        public void SetPixels32(Color32[] colors) => colors.CopyTo(pixels, 0);
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        /// <summary>A sprite over a part of a texture; the pivot is given in parts of the rect.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit };
    }
}
