// Stand-in for the engine's physics: rigidbodies, joints and physics materials that hold their values, colliders with world
// bounds, the CharacterController that moves against them, ray and overlap queries and ignored collider pairs, and layers
// looked up by name. No simulation runs: forces move nothing, and a controller stops at the faces of the enabled colliders
// it moves into.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }
    public enum RigidbodyConstraints { None = 0, FreezeRotation = 112 }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }

    public class Rigidbody : Component
    {
        public bool isKinematic;
        public bool useGravity = true;
        public float mass = 1f;
        public float drag;
        public float angularDrag = 0.05f;
        public int solverIterations = 6;
        public int solverVelocityIterations = 1;
        public RigidbodyConstraints constraints;
        public RigidbodyInterpolation interpolation;
        public CollisionDetectionMode collisionDetectionMode;
        public Vector3 velocity;
        public Vector3 angularVelocity;

        public Vector3 linearVelocity { get => velocity; set => velocity = value; }
        public Vector3 position { get => transform.position; set => transform.position = value; }

        /// <summary>The engine's physics step applies the force; none runs here.</summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
        }

        /// <summary>The engine's physics step applies the force at the point; none runs here.</summary>
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
        }

        public Vector3 GetPointVelocity(Vector3 worldPoint) => velocity + Vector3.Cross(angularVelocity, worldPoint - position);
    }

    public enum PhysicsMaterialCombine { Average, Minimum, Multiply, Maximum }

    public class PhysicsMaterial : Object
    {
        public float staticFriction = 0.6f, dynamicFriction = 0.6f, bounciness;
        public PhysicsMaterialCombine frictionCombine, bounceCombine;

        public PhysicsMaterial(string name) { this.name = name; }
    }

    public enum ConfigurableJointMotion { Locked, Limited, Free }
    public enum JointProjectionMode { None, PositionAndRotation }
    public struct SoftJointLimit { public float limit; }
    public struct SoftJointLimitSpring { public float spring, damper; }

    /// <summary>A joint between its body and the connected one; the engine's physics step would hold them to it.</summary>
    public class ConfigurableJoint : Component
    {
        public Rigidbody connectedBody;
        public bool autoConfigureConnectedAnchor = true;
        public Vector3 anchor, connectedAnchor;
        public ConfigurableJointMotion xMotion, yMotion, zMotion;
        public SoftJointLimit linearLimit;
        public SoftJointLimitSpring linearLimitSpring;
        public JointProjectionMode projectionMode;
        public bool enableCollision;
        public bool enablePreprocessing = true;
    }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        public const int AllLayers = ~0;
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);

        static bool Counts(Collider c, int layerMask, QueryTriggerInteraction triggers) =>
            c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore);

        /// <summary>The nearest collider box the ray enters within the distance, with the point and the face's normal.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
                if (Counts(c, layerMask, queryTriggerInteraction) && Enter(c, origin, direction, hitInfo.collider != null ? hitInfo.distance : maxDistance, out RaycastHit hit))
                    hitInfo = hit;
            return hitInfo.collider != null;
        }

        /// <summary>Fills results with every collider box the ray enters within the distance, in no order; gives how many.</summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            int count = 0;
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
                if (count < results.Length && Counts(c, layerMask, queryTriggerInteraction) && Enter(c, origin, direction, maxDistance, out RaycastHit hit))
                    results[count++] = hit;
            return count;
        }

        /// <summary>Where a ray from outside enters the collider's box within the distance, with the face's normal.</summary>
        internal static bool Enter(Collider c, Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            direction = direction.normalized;
            Bounds b = c.bounds;
            float near = 0f, far = maxDistance;
            int hitAxis = -1;
            for (int axis = 0; axis < 3; axis++)
            {
                if (Math.Abs(direction[axis]) < 1e-8f)
                {
                    if (origin[axis] < b.min[axis] || origin[axis] > b.max[axis]) return false;
                    continue;
                }
                float t1 = (b.min[axis] - origin[axis]) / direction[axis], t2 = (b.max[axis] - origin[axis]) / direction[axis];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > near) { near = t1; hitAxis = axis; }
                far = Math.Min(far, t2);
                if (near > far) return false;
            }
            if (hitAxis < 0 || near >= maxDistance) return false;
            var normal = Vector3.zero;
            normal[hitAxis] = -Math.Sign(direction[hitAxis]);
            hit = new RaycastHit { point = origin + direction * near, normal = normal, distance = near, collider = c };
            return true;
        }

        /// <summary>Whether an enabled collider's box reaches into the sphere.</summary>
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                Bounds b = c.bounds;
                if (Counts(c, layerMask, queryTriggerInteraction) && (Vector3.Max(b.min, Vector3.Min(position, b.max)) - position).sqrMagnitude <= radius * radius) return true;
            }
            return false;
        }
        static readonly HashSet<(Collider, Collider)> ignored = new HashSet<(Collider, Collider)>();

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore) { ignored.Add((collider1, collider2)); ignored.Add((collider2, collider1)); }
            else { ignored.Remove((collider1, collider2)); ignored.Remove((collider2, collider1)); }
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) => ignored.Contains((collider1, collider2));

        /// <summary>Fills results with the enabled colliders whose bounds reach into the sphere; gives how many.</summary>
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            int count = 0;
            foreach (Collider collider in Object.FindObjectsOfType<Collider>())
            {
                if (count == results.Length) break;
                Bounds b = collider.bounds;
                if (Counts(collider, layerMask, queryTriggerInteraction) && (Vector3.Max(b.min, Vector3.Min(position, b.max)) - position).sqrMagnitude <= radius * radius) results[count++] = collider;
            }
            return count;
        }
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public PhysicsMaterial sharedMaterial;

        /// <summary>The world-space box that holds the collider.</summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        /// <summary>Where the ray enters this collider's box within the distance.</summary>
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) => Physics.Enter(this, ray.origin, ray.direction, maxDistance, out hitInfo);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;

        public override Bounds bounds
        {
            get
            {
                Vector3 s = transform.lossyScale;
                float r = radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
                return new Bounds(transform.TransformPoint(center), Vector3.one * (2f * r));
            }
        }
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
        public float distance;
        public Collider collider;
    }

    public struct LayerMask
    {
        int mask;

        public static implicit operator LayerMask(int mask) => new LayerMask { mask = mask };
        public static implicit operator int(LayerMask layerMask) => layerMask.mask;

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
