// Stand-in for Unity's physics queries. Nothing is simulated: colliders are shapes that Raycast and
// OverlapSphere test against, and a rigidbody only holds its values.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Vector3 barycentricCoordinate;
        public Collider collider;
        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    public class Collision
    {
        public GameObject gameObject;
        public Collider collider;
        public Vector3 impulse;
        public Vector3 relativeVelocity;
    }

    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    [Flags]
    public enum RigidbodyConstraints { None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezePosition = 14, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezeRotation = 112, FreezeAll = 126 }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    /// <summary>A shape that a physics query can hit: a heightmap's terrain, for one.</summary>
    internal interface IRaycastShape
    {
        bool Raycast(Ray ray, float maxDistance, out RaycastHit hit);
        Vector3 ClosestPoint(Vector3 position);
        Bounds WorldBounds { get; }
    }

    public class Collider : Component
    {
        internal static readonly List<Collider> all = new List<Collider>();
        public bool enabled = true;
        public bool isTrigger;
        public PhysicsMaterial material;

        public Collider() { all.Add(this); }

        public Rigidbody attachedRigidbody => gameObject.GetComponentInParent<Rigidbody>();

        /// <summary>Local-space box that the collider fills; subclasses give their own.</summary>
        internal virtual Bounds LocalBox => new Bounds(Vector3.zero, Vector3.one);

        public Bounds bounds
        {
            get
            {
                if (gameObject.GetComponent<IRaycastShape>() is IRaycastShape shape) return shape.WorldBounds;
                Bounds local = LocalBox;
                var result = new Bounds(transform.TransformPoint(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = local.center + Vector3.Scale(local.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    result.Encapsulate(transform.TransformPoint(corner));
                }
                return result;
            }
        }

        public virtual Vector3 ClosestPoint(Vector3 position)
        {
            if (gameObject.GetComponent<IRaycastShape>() is IRaycastShape shape) return shape.ClosestPoint(position);
            Vector3 local = transform.InverseTransformPoint(position);
            return transform.TransformPoint(LocalBox.ClosestPoint(local));
        }

        public Vector3 ClosestPointOnBounds(Vector3 position) => bounds.ClosestPoint(position);

        internal virtual bool Raycast(Ray ray, float maxDistance, out RaycastHit hit)
        {
            if (gameObject.GetComponent<IRaycastShape>() is IRaycastShape shape)
            {
                bool shapeHit = shape.Raycast(ray, maxDistance, out hit);
                hit.collider = this;
                return shapeHit;
            }
            // A ray whose origin lies inside the box hits at distance 0 here, because tMin starts
            // at 0. Unity's raycasts do not report colliders the ray starts inside.
            hit = default;
            // Slab test in the collider's local space; the distance is measured back in the world.
            Vector3 o = transform.InverseTransformPoint(ray.origin);
            Vector3 d = transform.InverseTransformPoint(ray.origin + ray.direction) - o;
            Bounds box = LocalBox;
            float tMin = 0, tMax = float.MaxValue;
            int axis = -1;
            float sign = 0;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1E-09f)
                {
                    if (o[i] < box.min[i] || o[i] > box.max[i]) return false;
                    continue;
                }
                float t1 = (box.min[i] - o[i]) / d[i], t2 = (box.max[i] - o[i]) / d[i];
                float s = -1;
                if (t1 > t2) { (t1, t2) = (t2, t1); s = 1; }
                if (t1 > tMin) { tMin = t1; axis = i; sign = s; }
                tMax = Math.Min(tMax, t2);
                if (tMin > tMax) return false;
            }
            if (tMin > maxDistance) return false;
            Vector3 localNormal = Vector3.zero;
            if (axis >= 0) localNormal[axis] = sign;
            else localNormal = -d.normalized;
            hit.point = ray.origin + ray.direction * tMin;
            hit.distance = tMin;
            hit.normal = transform.TransformDirection(localNormal).normalized;
            hit.collider = this;
            return true;
        }

        internal override void DestroyObjectNow()
        {
            all.Remove(this);
            base.DestroyObjectNow();
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        internal override Bounds LocalBox => new Bounds(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        internal override Bounds LocalBox => new Bounds(center, Vector3.one * radius * 2);
        private float WorldRadius { get { Vector3 s = transform.lossyScale; return radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z))); } }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 c = transform.TransformPoint(center);
            Vector3 d = position - c;
            return d.magnitude <= WorldRadius ? position : c + d.normalized * WorldRadius;
        }

        internal override bool Raycast(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Vector3 c = transform.TransformPoint(center);
            float r = WorldRadius;
            Vector3 oc = ray.origin - c;
            float b = Vector3.Dot(oc, ray.direction), q = oc.sqrMagnitude - r * r;
            float disc = b * b - q;
            if (disc < 0) return false;
            float t = -b - (float)Math.Sqrt(disc);
            // The same holds for spheres: an origin inside gives a hit at distance 0, where Unity
            // reports no hit.
            if (t < 0) t = 0;
            if (t > maxDistance || (q > 0 && b > 0)) return false;
            hit.point = ray.GetPoint(t);
            hit.distance = t;
            hit.normal = (hit.point - c).normalized;
            hit.collider = this;
            return true;
        }
    }

    /// <summary>
    /// The capsule is tested as its bounding box (LocalBox), unlike Unity, which uses the rounded
    /// shape.
    /// </summary>
    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        internal override Bounds LocalBox => new Bounds(center, new Vector3(radius * 2, height, radius * 2));
    }

    /// <summary>Tested as its mesh's bounding box, or as the heightmap on its object.</summary>
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        public bool convex;
        internal override Bounds LocalBox => sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.one);
    }

    public class PhysicsMaterial : Object { }

    public class Rigidbody : Component
    {
        public float mass = 1;
        public bool useGravity = true;
        public float drag;
        public float angularDrag = 0.05f;
        public bool isKinematic;
        public Vector3 velocity;
        public Vector3 angularVelocity;
        public Vector3 centerOfMass;
        public RigidbodyConstraints constraints;
        public CollisionDetectionMode collisionDetectionMode;

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// The transform moves at once here. Unity moves a rigidbody during the next physics step.
        /// </summary>
        public void MovePosition(Vector3 p) => transform.position = p;
        public void MoveRotation(Quaternion q) => transform.rotation = q;

        /// <summary>
        /// Velocity changes at once here. Unity gathers forces and applies them at the next physics
        /// step.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            switch (mode)
            {
                case ForceMode.VelocityChange: velocity += force; break;
                case ForceMode.Impulse: velocity += force / mass; break;
                case ForceMode.Acceleration: velocity += force * Time.fixedDeltaTime; break;
                default: velocity += force * Time.fixedDeltaTime / mass; break;
            }
        }
        /// <summary>
        /// The position is ignored, so no torque results. In Unity, a force off the centre of mass
        /// also turns the body.
        /// </summary>
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force) => AddForce(force, mode);
        /// <summary>
        /// Angular velocity is ignored, so every point reports the body's linear velocity.
        /// </summary>
        public Vector3 GetPointVelocity(Vector3 point) => velocity;
    }

    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0, -9.81f, 0);
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;

        private static IEnumerable<Collider> Candidates(int layerMask)
        {
            Collider.all.RemoveAll(c => c.destroyed);
            return Collider.all.Where(c => c.enabled && !c.gameObject.asset && c.gameObject.activeInHierarchy && ((1 << c.gameObject.layer) & layerMask) != 0).ToList();
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
        {
            var ray = new Ray(origin, direction);
            hitInfo = default;
            bool any = false;
            foreach (Collider c in Candidates(layerMask))
            {
                if (c.Raycast(ray, maxDistance, out RaycastHit h) && (!any || h.distance < hitInfo.distance))
                {
                    hitInfo = h;
                    any = true;
                }
            }
            return any;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
        {
            return Raycast(origin, direction, out RaycastHit _, maxDistance, layerMask);
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
        {
            return Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask);
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
        {
            var ray = new Ray(origin, direction);
            var hits = new List<RaycastHit>();
            foreach (Collider c in Candidates(layerMask))
            {
                if (c.Raycast(ray, maxDistance, out RaycastHit h)) hits.Add(h);
            }
            return hits.OrderBy(h => h.distance).ToArray();
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers)
        {
            return Candidates(layerMask).Where(c => (c.ClosestPoint(position) - position).magnitude <= radius).ToArray();
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers)
        {
            Collider[] found = OverlapSphere(position, radius, layerMask);
            int n = Math.Min(found.Length, results.Length);
            Array.Copy(found, results, n);
            return n;
        }

        /// <summary>
        /// The radius is ignored, so this casts a thin ray. Unity sweeps a sphere of that radius.
        /// </summary>
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
        {
            return Raycast(origin, direction, out hitInfo, maxDistance, layerMask);
        }
    }

    public struct LayerMask
    {
        /// <summary>The game's layer names, by number.</summary>
        private static readonly string[] names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "effect", "character", "piece", "terrain", "item", "ghost", "character_trigger", "static_solid",
            "piece_nonsolid", "character_ghost", "hitbox", "skybox", "Default_small", "WaterVolume", "weapon", "blocker",
            "pathblocker", "viewblock", "character_net", "character_noenv", "vehicle", "smoke", "", "",
        };

        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };

        public static int NameToLayer(string layerName) => Array.IndexOf(names, layerName) is int i && i >= 0 && layerName != "" ? i : -1;
        public static string LayerToName(int layer) => layer >= 0 && layer < names.Length ? names[layer] : "";
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }
}
