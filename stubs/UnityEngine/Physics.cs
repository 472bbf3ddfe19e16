// Stand-in for the engine's physics: rigidbodies that hold their values, colliders with world bounds, the CharacterController
// that moves against them, overlap queries and ignored collider pairs, and layers looked up by name. No simulation runs;
// a controller stops at the faces of the enabled colliders it moves into.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    public class Rigidbody : Component
    {
        public bool isKinematic;
        public bool useGravity = true;
        public float mass = 1f;
        public Vector3 velocity;
        public Vector3 angularVelocity;

        public Vector3 linearVelocity { get => velocity; set => velocity = value; }
    }

    public static class Physics
    {
        static readonly HashSet<(Collider, Collider)> ignored = new HashSet<(Collider, Collider)>();

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore) { ignored.Add((collider1, collider2)); ignored.Add((collider2, collider1)); }
            else { ignored.Remove((collider1, collider2)); ignored.Remove((collider2, collider1)); }
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) => ignored.Contains((collider1, collider2));

        /// <summary>Fills results with the enabled colliders whose bounds reach into the sphere; gives how many.</summary>
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results)
        {
            int count = 0;
            foreach (Collider collider in Object.FindObjectsOfType<Collider>())
            {
                if (count == results.Length) break;
                Bounds b = collider.bounds;
                if (collider.enabled && (Vector3.Max(b.min, Vector3.Min(position, b.max)) - position).sqrMagnitude <= radius * radius) results[count++] = collider;
            }
            return count;
        }
    }

    public class Collider : Component
    {
        public bool enabled = true;

        /// <summary>The world-space box that holds the collider.</summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        public override Bounds bounds
        {
            get
            {
                var b = new Bounds(transform.TransformPoint(center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(center + Vector3.Scale(size * 0.5f,
                        new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f))));
                return b;
            }
        }
    }

    /// <summary>An upright capsule, taken as its box, moved by Move: it stops at the first face in its way on each axis.</summary>
    public class CharacterController : Collider
    {
        public float height = 2f;
        public float radius = 0.5f;
        public Vector3 center;

        public bool isGrounded { get; private set; }
        public Vector3 velocity { get; private set; }

        public override Bounds bounds => new Bounds(transform.position + center, new Vector3(radius * 2f, height, radius * 2f));

        public CollisionFlags Move(Vector3 motion)
        {
            Vector3 start = transform.position;
            var flags = CollisionFlags.None;
            foreach (int axis in new[] { 1, 0, 2 })
            {
                float step = motion[axis];
                if (step == 0f) continue;
                Bounds self = bounds;
                foreach (Collider other in FindObjectsOfType<Collider>())
                {
                    if (other == this || !other.enabled) continue;
                    Bounds b = other.bounds;
                    if (!Overlaps(self, b, axis)) continue;
                    float limit = step < 0f ? b.max[axis] - self.min[axis] : b.min[axis] - self.max[axis];
                    if (step < 0f ? limit > 1e-4f || step >= limit : limit < -1e-4f || step <= limit) continue;
                    step = Math.Abs(limit) < 1e-4f ? 0f : limit;
                    flags |= axis != 1 ? CollisionFlags.Sides : motion.y < 0f ? CollisionFlags.Below : CollisionFlags.Above;
                }
                Vector3 p = transform.position;
                p[axis] += step;
                transform.position = p;
            }
            isGrounded = (flags & CollisionFlags.Below) != 0;
            velocity = Time.deltaTime > 0f ? (transform.position - start) / Time.deltaTime : Vector3.zero;
            return flags;
        }

        /// <summary>Whether the boxes overlap on the two axes other than the one moved along.</summary>
        static bool Overlaps(Bounds a, Bounds b, int axis)
        {
            for (int i = 0; i < 3; i++)
                if (i != axis && (a.min[i] >= b.max[i] - 1e-4f || a.max[i] <= b.min[i] + 1e-4f)) return false;
            return true;
        }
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

        /// <summary>The mask with a bit for each named layer that exists.</summary>
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string layerName in layerNames) if (NameToLayer(layerName) >= 0) mask |= 1 << NameToLayer(layerName);
            return mask;
        }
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
