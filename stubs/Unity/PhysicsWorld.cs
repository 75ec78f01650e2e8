// Stand-in for Unity's physics scene (host side, namespace StandIn): the fixed step that moves bodies and
// raises collision messages, and the box geometry behind the UnityEngine.Physics queries.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandIn
{
    public static class PhysicsWorld
    {
        /// <summary>Boxes closer than this count as touching.</summary>
        public const float ContactSlop = 0.01f;

        /// <summary>Friction coefficient: a body sliding on a collider loses this times gravity of horizontal speed each second.</summary>
        private const float Friction = 0.5f;

        private static readonly Vector3 DefaultGravity = new Vector3(0f, -9.81f, 0f);

        private static readonly HashSet<(Collider, Collider)> Ignored = new HashSet<(Collider, Collider)>();

        /// <summary>Touching pairs of the last step.</summary>
        private static HashSet<(Collider, Collider)> _touching = new HashSet<(Collider, Collider)>();

        public static Vector3 Gravity { get; set; } = DefaultGravity;

        /// <summary>Forgets ignored pairs and touching pairs and restores gravity.</summary>
        public static void Reset()
        {
            Ignored.Clear();
            _touching = new HashSet<(Collider, Collider)>();
            Gravity = DefaultGravity;
        }

        /// <summary>
        /// One fixed step: non-kinematic bodies gain gravity and move by their velocity, stopping
        /// along an axis where they would run into another solid collider, and one lying on a
        /// collider below loses horizontal speed to friction until it moves with it (a collider
        /// without a body stands still); then every pair of
        /// touching colliders with a body on at least one side gets OnCollisionEnter/Stay and pairs
        /// that no longer touch get OnCollisionExit.
        /// </summary>
        public static void Step(float dt)
        {
            var solids = new List<Solid>();
            foreach (Collider collider in LiveColliders(false))
            {
                solids.Add(new Solid { Collider = collider, Body = collider.attachedRigidbody, Box = collider.bounds });
            }
            foreach (Rigidbody body in Object.FindObjectsByType<Rigidbody>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                if (body == null || body.isKinematic)
                {
                    continue;
                }
                if (body.useGravity)
                {
                    body.linearVelocity += Gravity * dt;
                }
                Move(body, dt, solids);
            }
            RaiseCollisions(solids);
        }

        /// <summary>A live solid collider as the step sees it: its body and world box.</summary>
        private sealed class Solid
        {
            public Collider Collider;
            public Rigidbody Body;
            public Bounds Box;
        }

        private static void Move(Rigidbody body, float dt, List<Solid> solids)
        {
            var own = solids.FindAll(s => s.Body == body);
            Vector3 velocity = body.linearVelocity;
            Vector3 delta = velocity * dt;
            Vector3 applied = Vector3.zero;
            Solid under = null;
            for (int axis = 0; axis < 3; axis++)
            {
                float step = Axis(delta, axis);
                if (step == 0f)
                {
                    continue;
                }
                foreach (Solid mine in own)
                {
                    Bounds from = Shift(mine.Box, applied);
                    foreach (Solid other in solids)
                    {
                        if (other.Body == body || !CanCollide(mine, other))
                        {
                            continue;
                        }
                        float clipped = Clip(from, other.Box, axis, step);
                        if (axis == 1 && clipped > step)
                        {
                            // A move down cut short: the body lies on this collider.
                            under = other;
                        }
                        step = clipped;
                    }
                }
                if (step != Axis(delta, axis))
                {
                    velocity = WithAxis(velocity, axis, 0f);
                }
                applied = WithAxis(applied, axis, step);
            }
            if (under != null)
            {
                Vector3 ground = under.Body != null ? under.Body.linearVelocity : Vector3.zero;
                Vector3 slide = Vector3.MoveTowards(new Vector3(velocity.x, 0f, velocity.z), new Vector3(ground.x, 0f, ground.z), Friction * Mathf.Max(0f, -Gravity.y) * dt);
                velocity = new Vector3(slide.x, velocity.y, slide.z);
            }
            body.linearVelocity = velocity;
            Vector3 spin = body.angularVelocity;
            if (applied == Vector3.zero && spin.sqrMagnitude == 0f)
            {
                return;
            }
            body.position += applied;
            if (spin.sqrMagnitude > 0f)
            {
                body.rotation = Quaternion.AngleAxis(spin.magnitude * dt * Mathf.Rad2Deg, spin.normalized) * body.rotation;
            }
            foreach (Solid mine in own)
            {
                mine.Box = mine.Collider.bounds;
            }
        }

        /// <summary>
        /// Shortens a move along one axis so that the moving box stops at the face of a box it
        /// would run into. Boxes that already overlap do not hold each other.
        /// </summary>
        private static float Clip(Bounds moving, Bounds other, int axis, float step)
        {
            Vector3 movingMin = moving.min;
            Vector3 movingMax = moving.max;
            Vector3 otherMin = other.min;
            Vector3 otherMax = other.max;
            for (int i = 0; i < 3; i++)
            {
                if (i != axis && (Axis(movingMax, i) <= Axis(otherMin, i) || Axis(movingMin, i) >= Axis(otherMax, i)))
                {
                    return step;
                }
            }
            if (step > 0f && Axis(movingMax, axis) <= Axis(otherMin, axis))
            {
                return Mathf.Min(step, Axis(otherMin, axis) - Axis(movingMax, axis));
            }
            if (step < 0f && Axis(movingMin, axis) >= Axis(otherMax, axis))
            {
                return Mathf.Max(step, Axis(otherMax, axis) - Axis(movingMin, axis));
            }
            return step;
        }

        private static void RaiseCollisions(List<Solid> solids)
        {
            var now = new HashSet<(Collider, Collider)>();
            for (int i = 0; i < solids.Count; i++)
            {
                Solid a = solids[i];
                for (int j = i + 1; j < solids.Count; j++)
                {
                    Solid b = solids[j];
                    if ((a.Body == null && b.Body == null) || a.Body == b.Body || !Overlaps(a.Box, b.Box, ContactSlop)
                        || !CanCollide(a, b))
                    {
                        continue;
                    }
                    var key = Key(a.Collider, b.Collider);
                    now.Add(key);
                    string message = _touching.Contains(key) ? "OnCollisionStay" : "OnCollisionEnter";
                    Tell(a.Collider, b.Collider, a.Box, b.Box, message);
                    Tell(b.Collider, a.Collider, b.Box, a.Box, message);
                }
            }
            foreach (var pair in _touching)
            {
                if (now.Contains(pair))
                {
                    continue;
                }
                Collider a = pair.Item1;
                Collider b = pair.Item2;
                // A destroyed side has nothing left to tell or be told.
                if (a != null && b != null)
                {
                    Bounds boxA = a.bounds;
                    Bounds boxB = b.bounds;
                    Tell(a, b, boxA, boxB, "OnCollisionExit");
                    Tell(b, a, boxB, boxA, "OnCollisionExit");
                }
            }
            _touching = now;
        }

        /// <summary>Tells the side of <paramref name="self"/> about touching <paramref name="other"/>.</summary>
        private static void Tell(Collider self, Collider other, Bounds selfBox, Bounds otherBox, string message)
        {
            Send(self, new Collision(other, new[] { Contact(self, selfBox, otherBox) }), message);
        }

        /// <summary>
        /// One contact at the centre of where the boxes meet, with the normal along the axis of
        /// least overlap, pointing from the other box toward this one.
        /// </summary>
        private static ContactPoint Contact(Collider self, Bounds selfBox, Bounds otherBox)
        {
            Vector3 min = Max(selfBox.min, otherBox.min);
            Vector3 max = Min(selfBox.max, otherBox.max);
            int axis = 0;
            float least = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                float overlap = Axis(max, i) - Axis(min, i);
                if (overlap < least)
                {
                    least = overlap;
                    axis = i;
                }
            }
            float sign = Axis(selfBox.center, axis) >= Axis(otherBox.center, axis) ? 1f : -1f;
            Vector3 normal = WithAxis(Vector3.zero, axis, sign);
            // The point sits on the face of the other box that this box touches.
            Vector3 point = WithAxis((min + max) * 0.5f, axis, Axis(sign > 0f ? otherBox.max : otherBox.min, axis));
            return new ContactPoint(point, normal, self);
        }

        /// <summary>Sends the message to the MonoBehaviours of the collider's GameObject and its body's.</summary>
        private static void Send(Collider self, Collision collision, string message)
        {
            GameObject first = self.gameObject;
            Rigidbody body = self.attachedRigidbody;
            Engine.SendMessage(first, message, collision);
            if (body != null && body.gameObject != first)
            {
                Engine.SendMessage(body.gameObject, message, collision);
            }
        }

        /// <summary>Not ignored, and neither body excludes the other's layer.</summary>
        private static bool CanCollide(Solid a, Solid b)
        {
            if (a.Body != null && (a.Body.excludeLayers.value & (1 << b.Collider.gameObject.layer)) != 0)
            {
                return false;
            }
            if (b.Body != null && (b.Body.excludeLayers.value & (1 << a.Collider.gameObject.layer)) != 0)
            {
                return false;
            }
            return !IsIgnored(a.Collider, b.Collider);
        }

        private static (Collider, Collider) Key(Collider a, Collider b)
        {
            return a.GetInstanceID() <= b.GetInstanceID() ? (a, b) : (b, a);
        }

        internal static void SetIgnored(Collider a, Collider b, bool ignore)
        {
            if (a == null || b == null)
            {
                return;
            }
            if (ignore)
            {
                Ignored.Add(Key(a, b));
            }
            else
            {
                Ignored.Remove(Key(a, b));
            }
        }

        internal static bool IsIgnored(Collider a, Collider b)
        {
            return a != null && b != null && Ignored.Contains(Key(a, b));
        }

        /// <summary>Live colliders with a shape; triggers only when asked.</summary>
        private static List<Collider> LiveColliders(bool withTriggers)
        {
            var list = new List<Collider>();
            foreach (Collider collider in Object.FindObjectsByType<Collider>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                if (collider.IsLive && (withTriggers || !collider.isTrigger) && collider.TryGetLocalBounds(out _))
                {
                    list.Add(collider);
                }
            }
            return list;
        }

        /// <summary>Live colliders on a layer in the mask, triggers as the query says (by default they count).</summary>
        internal static List<Collider> Queryable(int layerMask, QueryTriggerInteraction triggers)
        {
            var list = new List<Collider>();
            foreach (Collider collider in LiveColliders(triggers != QueryTriggerInteraction.Ignore))
            {
                if ((layerMask & (1 << collider.gameObject.layer)) != 0)
                {
                    list.Add(collider);
                }
            }
            return list;
        }

        /// <summary>
        /// Hits of a ray (radius 0) or swept sphere against every queryable box within maxDistance:
        /// the point where it enters the box, on the box's face, with that face's normal. A ray
        /// starting inside a box does not hit it; a sphere that starts touching a box hits it at
        /// distance 0.
        /// </summary>
        internal static List<RaycastHit> Cast(Ray ray, float radius, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            var hits = new List<RaycastHit>();
            Vector3 direction = ray.direction;
            if (direction == Vector3.zero)
            {
                return hits;
            }
            foreach (Collider collider in Queryable(layerMask, triggers))
            {
                Bounds box = collider.bounds;
                Bounds grown = new Bounds(box.center, box.size + Vector3.one * (radius * 2f));
                if (!Enter(grown, ray.origin, direction, out float distance, out int axis))
                {
                    continue;
                }
                if (distance > maxDistance)
                {
                    continue;
                }
                Vector3 normal;
                if (axis < 0)
                {
                    if (radius <= 0f)
                    {
                        continue;
                    }
                    normal = -direction;
                }
                else
                {
                    normal = WithAxis(Vector3.zero, axis, Axis(direction, axis) > 0f ? -1f : 1f);
                }
                Vector3 centre = ray.origin + direction * distance;
                hits.Add(new RaycastHit
                {
                    collider = collider,
                    distance = distance,
                    point = box.ClosestPoint(centre),
                    normal = normal
                });
            }
            return hits;
        }

        internal static bool Nearest(List<RaycastHit> hits, out RaycastHit nearest)
        {
            nearest = default;
            bool any = false;
            foreach (RaycastHit hit in hits)
            {
                if (!any || hit.distance < nearest.distance)
                {
                    nearest = hit;
                    any = true;
                }
            }
            return any;
        }

        /// <summary>
        /// Slab test: the distance along the (unit) direction at which the ray enters the box and
        /// the axis of the face it enters by; axis -1 when the origin is inside.
        /// </summary>
        private static bool Enter(Bounds box, Vector3 origin, Vector3 direction, out float distance, out int axis)
        {
            float near = float.NegativeInfinity;
            float far = float.PositiveInfinity;
            axis = -1;
            Vector3 min = box.min;
            Vector3 max = box.max;
            for (int i = 0; i < 3; i++)
            {
                float d = Axis(direction, i);
                float o = Axis(origin, i);
                if (d == 0f)
                {
                    if (o < Axis(min, i) || o > Axis(max, i))
                    {
                        distance = 0f;
                        return false;
                    }
                    continue;
                }
                float t1 = (Axis(min, i) - o) / d;
                float t2 = (Axis(max, i) - o) / d;
                if (t1 > t2)
                {
                    (t1, t2) = (t2, t1);
                }
                if (t1 > near)
                {
                    near = t1;
                    axis = i;
                }
                far = Mathf.Min(far, t2);
            }
            if (near > far || far < 0f)
            {
                distance = 0f;
                return false;
            }
            if (near < 0f)
            {
                distance = 0f;
                axis = -1;
                return true;
            }
            distance = near;
            return true;
        }

        /// <summary>The axis-aligned box around a local box carried through a matrix.</summary>
        public static Bounds TransformBounds(Bounds local, Matrix4x4 matrix)
        {
            Vector3 min = local.min;
            Vector3 max = local.max;
            Bounds result = default;
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z);
                Vector3 world = matrix.MultiplyPoint3x4(corner);
                if (i == 0)
                {
                    result = new Bounds(world, Vector3.zero);
                }
                else
                {
                    result.Encapsulate(world);
                }
            }
            return result;
        }

        /// <summary>The axis-aligned box around a box of half extents turned by a rotation about its centre.</summary>
        internal static Bounds RotatedBox(Vector3 center, Vector3 halfExtents, Quaternion rotation)
        {
            Bounds result = new Bounds(center, Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3((i & 1) == 0 ? -halfExtents.x : halfExtents.x,
                    (i & 2) == 0 ? -halfExtents.y : halfExtents.y, (i & 4) == 0 ? -halfExtents.z : halfExtents.z);
                result.Encapsulate(center + rotation * corner);
            }
            return result;
        }

        /// <summary>Whether the boxes overlap or come within <paramref name="slop"/> on every axis.</summary>
        public static bool Overlaps(Bounds a, Bounds b, float slop)
        {
            Vector3 aMin = a.min;
            Vector3 aMax = a.max;
            Vector3 bMin = b.min;
            Vector3 bMax = b.max;
            return aMin.x <= bMax.x + slop && bMin.x <= aMax.x + slop
                && aMin.y <= bMax.y + slop && bMin.y <= aMax.y + slop
                && aMin.z <= bMax.z + slop && bMin.z <= aMax.z + slop;
        }

        private static float Axis(Vector3 v, int axis) => axis == 0 ? v.x : axis == 1 ? v.y : v.z;

        private static Vector3 WithAxis(Vector3 v, int axis, float value)
        {
            if (axis == 0)
            {
                v.x = value;
            }
            else if (axis == 1)
            {
                v.y = value;
            }
            else
            {
                v.z = value;
            }
            return v;
        }

        private static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y), Mathf.Max(a.z, b.z));

        private static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Min(a.z, b.z));

        private static Bounds Shift(Bounds box, Vector3 by)
        {
            return new Bounds(box.center + by, box.size);
        }
    }
}
