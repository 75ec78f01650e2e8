// Stand-in for Unity's physics (UnityEngine): colliders, bodies and queries over world-space bounding boxes.
// A collider is its shape's axis-aligned box in world space; rays and overlaps test those boxes.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    public enum ForceMode
    {
        Force = 0,
        Acceleration = 5,
        Impulse = 1,
        VelocityChange = 2
    }

    public partial class Collider : Component
    {
        /// <summary>Disabled colliders take no part in queries or collisions.</summary>
        public bool enabled { get; set; } = true;

        public bool isTrigger { get; set; }

        /// <summary>The body this collider belongs to: a Rigidbody on its GameObject or a parent.</summary>
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        /// <summary>World-space axis-aligned box around the shape, through the transform.</summary>
        public Bounds bounds
        {
            get
            {
                if (!TryGetLocalBounds(out Bounds local))
                {
                    return new Bounds(transform.position, Vector3.zero);
                }
                // Every query sees the collider as this world box, not as its shape. Unity tests
                // the true sphere, capsule or mesh, so a ray aimed near the corner of a sphere's
                // cube hits here but misses in Unity.
                return StandIn.PhysicsWorld.TransformBounds(local, transform.localToWorldMatrix);
            }
        }

        /// <summary>The point of the world box closest to <paramref name="position"/>.</summary>
        public Vector3 ClosestPoint(Vector3 position)
        {
            // Unity gives the closest point on the collider's actual shape. Here it is the closest
            // point on the world box, so for a sphere it can lie off the sphere's surface, out
            // toward the box's corners.
            return bounds.ClosestPoint(position);
        }

        /// <summary>The shape's box in the collider's local space; false when there is no shape.</summary>
        internal virtual bool TryGetLocalBounds(out Bounds local)
        {
            local = default;
            return false;
        }

        /// <summary>Enabled, on an active GameObject and not destroyed.</summary>
        internal bool IsLive => this != null && enabled && gameObject.activeInHierarchy;
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;

        internal override bool TryGetLocalBounds(out Bounds local)
        {
            local = new Bounds(center, size);
            return true;
        }
    }

    public partial class SphereCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;

        internal override bool TryGetLocalBounds(out Bounds local)
        {
            local = new Bounds(center, Vector3.one * (radius * 2f));
            return true;
        }
    }

    public partial class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;

        /// <summary>Axis of the capsule: 0 = X, 1 = Y, 2 = Z.</summary>
        public int direction { get; set; } = 1;

        internal override bool TryGetLocalBounds(out Bounds local)
        {
            Vector3 size = Vector3.one * (radius * 2f);
            float length = Mathf.Max(height, radius * 2f);
            if (direction == 0)
            {
                size.x = length;
            }
            else if (direction == 2)
            {
                size.z = length;
            }
            else
            {
                size.y = length;
            }
            local = new Bounds(center, size);
            return true;
        }
    }

    public partial class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Stored only. In Unity it changes how the mesh collides; here the mesh's bounds stand in
        /// either way.
        /// </summary>
        public bool convex { get; set; }

        internal override bool TryGetLocalBounds(out Bounds local)
        {
            if (sharedMesh == null)
            {
                local = default;
                return false;
            }
            local = sharedMesh.bounds;
            return true;
        }
    }

    public partial class Rigidbody : Component
    {
        public float mass { get; set; } = 1f;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;

        /// <summary>Layers this body does not collide with.</summary>
        public LayerMask excludeLayers { get; set; }

        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }

        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }

        public Quaternion rotation
        {
            get => transform.rotation;
            set => transform.rotation = value;
        }

        /// <summary>The centre of mass in world space: the body's position.</summary>
        public Vector3 worldCenterOfMass => position;

        /// <summary>Changes the velocity by the force as the mode says; a kinematic body ignores forces.</summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic)
            {
                return;
            }
            float dt = Time.fixedDeltaTime;
            float m = mass > 0f ? mass : 1f;
            // Unity gathers forces and changes the velocity only at the next physics step, so
            // linearVelocity read right after AddForce shows no change there. Here the change is
            // applied at once.
            switch (mode)
            {
                case ForceMode.Force:
                    linearVelocity += force * (dt / m);
                    break;
                case ForceMode.Acceleration:
                    linearVelocity += force * dt;
                    break;
                case ForceMode.Impulse:
                    linearVelocity += force / m;
                    break;
                default:
                    linearVelocity += force;
                    break;
            }
        }

        /// <summary>
        /// The force changes the velocity as AddForce does; its lever arm about the centre of mass
        /// changes the angular velocity (the body's inertia taken as its mass).
        /// </summary>
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic)
            {
                return;
            }
            Vector3 before = linearVelocity;
            AddForce(force, mode);
            Vector3 change = linearVelocity - before;
            // The lever arm runs from the transform's position, the stub's centre of mass. Unity
            // measures it from a centre of mass it derives from the attached colliders unless one
            // is set.
            angularVelocity += Vector3.Cross(position - worldCenterOfMass, change);
        }

        /// <summary>Moves the body to the position.</summary>
        public void MovePosition(Vector3 position)
        {
            // Unity's MovePosition moves the body during the next physics step, interpolating a
            // kinematic body. Here the transform moves at once, as when setting position.
            this.position = position;
        }
    }

    public partial struct LayerMask
    {
        /// <summary>The fixed layer table: Unity's built-in layers and those the plug-in names.</summary>
        private static readonly string[] Names = BuildNames();

        private static string[] BuildNames()
        {
            // Unity reads layer names from the project's settings. This table is fixed, so unnamed
            // layers hold empty strings, which NameToLayer never matches.
            var names = new string[32];
            names[0] = "Default";
            names[1] = "TransparentFX";
            names[2] = "Ignore Raycast";
            names[4] = "Water";
            names[5] = "UI";
            names[6] = "Terrain";
            names[7] = "Map";
            names[8] = "Character";
            names[9] = "OnlyCollideWithCharacter";
            for (int i = 0; i < names.Length; i++)
            {
                names[i] ??= "";
            }
            return names;
        }

        private int m_Mask;

        public int value
        {
            get => m_Mask;
            set => m_Mask = value;
        }

        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName))
            {
                return -1;
            }
            return Array.IndexOf(Names, layerName);
        }

        public static string LayerToName(int layer)
        {
            return layer >= 0 && layer < Names.Length ? Names[layer] : "";
        }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string name in layerNames)
            {
                int layer = NameToLayer(name);
                if (layer >= 0)
                {
                    mask |= 1 << layer;
                }
            }
            return mask;
        }
    }

    public partial struct Ray
    {
        private Vector3 m_Direction;

        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            m_Direction = direction.normalized;
        }

        public Vector3 origin { get; set; }

        /// <summary>Always normalised.</summary>
        public Vector3 direction
        {
            get => m_Direction;
            set => m_Direction = value.normalized;
        }

        public override string ToString() => $"Origin: {origin}, Dir: {direction}";
    }

    public partial struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    public partial struct ContactPoint
    {
        internal ContactPoint(Vector3 point, Vector3 normal, Collider thisCollider)
        {
            this.point = point;
            this.normal = normal;
            this.thisCollider = thisCollider;
        }

        public Vector3 point { get; }

        /// <summary>Points from the other collider toward this one.</summary>
        public Vector3 normal { get; }

        public Collider thisCollider { get; }
    }

    /// <summary>What one side of a touching pair is told about the other side.</summary>
    public partial class Collision
    {
        private readonly ContactPoint[] m_Contacts;

        internal Collision(Collider other, ContactPoint[] contacts)
        {
            collider = other;
            m_Contacts = contacts;
        }

        /// <summary>The other collider.</summary>
        public Collider collider { get; }
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
        public GameObject gameObject => rigidbody != null ? rigidbody.gameObject : collider != null ? collider.gameObject : null;
        public int contactCount => m_Contacts.Length;
        public ContactPoint GetContact(int index) => m_Contacts[index];
    }

    public static partial class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;

        public static Vector3 gravity
        {
            get => StandIn.PhysicsWorld.Gravity;
            set => StandIn.PhysicsWorld.Gravity = value;
        }

        /// <summary>The nearest box the ray enters within maxDistance.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return StandIn.PhysicsWorld.Nearest(
                StandIn.PhysicsWorld.Cast(new Ray(origin, direction), 0f, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        }

        /// <summary>Every box the ray enters within maxDistance, in no particular order.</summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return StandIn.PhysicsWorld.Cast(new Ray(origin, direction), 0f, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        }

        /// <summary>A sphere swept along the ray: the nearest box it touches.</summary>
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return StandIn.PhysicsWorld.Nearest(
                StandIn.PhysicsWorld.Cast(new Ray(origin, direction), radius, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);
        }

        /// <summary>Every box a sphere swept along the ray touches.</summary>
        public static RaycastHit[] SphereCastAll(Ray ray, float radius, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return StandIn.PhysicsWorld.Cast(ray, radius, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        }

        /// <summary>Colliders whose boxes come within radius of the position.</summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var found = new List<Collider>();
            foreach (Collider collider in StandIn.PhysicsWorld.Queryable(layerMask, queryTriggerInteraction))
            {
                if (collider.bounds.SqrDistance(position) <= radius * radius)
                {
                    found.Add(collider);
                }
            }
            return found.ToArray();
        }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return OverlapSphere(position, radius, layerMask, queryTriggerInteraction).Length > 0;
        }

        /// <summary>Colliders whose boxes overlap the box (centre, half extents, orientation).</summary>
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default,
            int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            if (orientation.x == 0f && orientation.y == 0f && orientation.z == 0f && orientation.w == 0f)
            {
                orientation = Quaternion.identity;
            }
            Bounds query = StandIn.PhysicsWorld.RotatedBox(center, halfExtents, orientation);
            var found = new List<Collider>();
            foreach (Collider collider in StandIn.PhysicsWorld.Queryable(layerMask, queryTriggerInteraction))
            {
                if (StandIn.PhysicsWorld.Overlaps(collider.bounds, query, 0f))
                {
                    found.Add(collider);
                }
            }
            return found.ToArray();
        }

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            StandIn.PhysicsWorld.SetIgnored(collider1, collider2, ignore);
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2)
        {
            return StandIn.PhysicsWorld.IsIgnored(collider1, collider2);
        }
    }
}
