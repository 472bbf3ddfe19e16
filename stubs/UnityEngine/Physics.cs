// Stand-in for the engine's physics types: bodies hold their values, layers are looked up by name; no simulation.
using System;

namespace UnityEngine
{
    public class Rigidbody : Component
    {
        public bool isKinematic;
        public Vector3 velocity;
        public Vector3 angularVelocity;
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
    }

    public struct LayerMask
    {
        /// <summary>The engine's built-in layers; a game names its own in its project settings.</summary>
        internal static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null,
            null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null };

        /// <summary>The layer with this name, or -1.</summary>
        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(names, layerName);
    }
}

namespace StandIn
{
    /// <summary>Stand-in only: the project's layer names, which a game sets in its project settings.</summary>
    public static class Layers
    {
        public static void Define(int layer, string name) => UnityEngine.LayerMask.names[layer] = name;
    }
}
