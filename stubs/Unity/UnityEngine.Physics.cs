// Stand-in for Unity engine (UnityEngine core): UnityEngine.Physics, with only the members the mod uses.

namespace UnityEngine
{
    // Queries run against the enabled colliders on active objects whose layer is in the mask, read from their
    // transforms at the time of the query. Sphere, capsule and box colliders keep their shapes (a MeshCollider counts
    // as the box of its mesh's bounds). A ray that starts inside a collider does not hit it, as in Unity. There is no
    // built-in ground: the world provides a collider on the "terrain" layer.
    public static class Physics
    {
        internal static readonly List<Collider> Colliders = new List<Collider>();

        // Without a QueryTriggerInteraction, triggers are hit too (Unity's default).
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
            => Raycast(origin, direction, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.Collide);

        // The nearest hit.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            bool found = false;
            foreach (RaycastHit hit in RayHits(origin, direction, maxDistance, layerMask, queryTriggerInteraction))
            {
                if (found && hit.distance >= hitInfo.distance) continue;
                hitInfo = hit;
                found = true;
            }
            return found;
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Raycast(start, end - start, out _, (end - start).magnitude, layerMask, queryTriggerInteraction);

        // Queries always read the transforms as they are now.
        public static void SyncTransforms() { }

        // Every collider the ray hits (once each, unsorted), as many as results holds.
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            int count = 0;
            foreach (RaycastHit hit in RayHits(origin, direction, maxDistance, layerMask, queryTriggerInteraction))
                if (count < results.Length) results[count++] = hit;
            return count;
        }

        // Whether any collider overlaps the capsule around the segment start..end.
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            foreach (Shape shape in Candidates(layerMask, queryTriggerInteraction))
                if (shape.Reaches(start, end, radius, out _)) return true;
            return false;
        }

        // The colliders that overlap the sphere, as many as results holds.
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            int count = 0;
            foreach (Shape shape in Candidates(layerMask, queryTriggerInteraction))
                if (count < results.Length && shape.Distance(position) <= radius) results[count++] = shape.Collider;
            return count;
        }

        private static IEnumerable<RaycastHit> RayHits(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Vector3 end = origin + direction.normalized * maxDistance;
            if (direction.sqrMagnitude == 0f) yield break;
            foreach (Shape shape in Candidates(layerMask, queryTriggerInteraction))
                if (shape.Cast(origin, end, out float along))
                    yield return new RaycastHit { collider = shape.Collider, point = Shape.Lerp(origin, end, along), distance = along * maxDistance };
        }

        private static List<Shape> Candidates(int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var shapes = new List<Shape>();
            foreach (Collider collider in Colliders)
            {
                if (!collider.enabled || !collider.gameObject.activeInHierarchy) continue;
                if ((layerMask & (1 << collider.gameObject.layer)) == 0) continue;
                if (collider.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
                Shape shape = Shape.Of(collider);
                if (shape != null) shapes.Add(shape);
            }
            return shapes;
        }

        // A collider in world space: a segment with a radius (a sphere is a segment of length 0, a capsule) or an
        // oriented box. Distance to it is convex along any segment, which the searches below rely on.
        private sealed class Shape
        {
            public Collider Collider;
            public bool IsBox;
            public Vector3 A, B;
            public float Radius;
            public Vector3 Center, Half;
            public Quaternion ToLocal;
            public Vector3 BoundCenter;
            public float BoundRadius;

            // Closer than this counts as touching (the searches end on the surface, up to rounding).
            private const float Contact = 1e-4f;

            public static Shape Of(Collider collider)
            {
                Transform t = collider.transform;
                Vector3 lossy = t.lossyScale;
                var scale = new Vector3(Math.Abs(lossy.x), Math.Abs(lossy.y), Math.Abs(lossy.z));
                switch (collider)
                {
                    case SphereCollider sphere:
                    {
                        Vector3 center = t.TransformPoint(sphere.center);
                        return Segment(collider, center, center, sphere.radius * Math.Max(scale.x, Math.Max(scale.y, scale.z)));
                    }
                    case CapsuleCollider capsule:
                    {
                        Vector3 center = t.TransformPoint(capsule.center);
                        Vector3 up = t.rotation * Vector3.up;
                        float radius = capsule.radius * Math.Max(scale.x, scale.z);
                        float half = Math.Max(capsule.height * scale.y / 2f, radius) - radius;
                        return Segment(collider, center - up * half, center + up * half, radius);
                    }
                    case BoxCollider box:
                        return Box(collider, t.TransformPoint(box.center), t.rotation, Vector3.Scale(box.size, scale) / 2f);
                    case MeshCollider mesh when mesh.sharedMesh != null:
                        Bounds bounds = mesh.sharedMesh.bounds;
                        return Box(collider, t.TransformPoint(bounds.center), t.rotation, Vector3.Scale(bounds.size, scale) / 2f);
                    default:
                        return null;
                }
            }

            private static Shape Segment(Collider collider, Vector3 a, Vector3 b, float radius) => new Shape
            {
                Collider = collider, A = a, B = b, Radius = radius,
                BoundCenter = (a + b) / 2f, BoundRadius = (b - a).magnitude / 2f + radius,
            };

            private static Shape Box(Collider collider, Vector3 center, Quaternion rotation, Vector3 half) => new Shape
            {
                Collider = collider, IsBox = true, Center = center, Half = half, ToLocal = Quaternion.Inverse(rotation),
                BoundCenter = center, BoundRadius = half.magnitude,
            };

            // From the point to the surface; 0 inside.
            public float Distance(Vector3 p)
            {
                if (!IsBox) return Math.Max(0f, (p - ClosestOnSegment(A, B, p)).magnitude - Radius);
                Vector3 q = ToLocal * (p - Center);
                float dx = Math.Max(Math.Abs(q.x) - Half.x, 0f);
                float dy = Math.Max(Math.Abs(q.y) - Half.y, 0f);
                float dz = Math.Max(Math.Abs(q.z) - Half.z, 0f);
                return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
            }

            // Whether the segment from..to comes within reach of the shape; closest is the fraction of the way where
            // it comes nearest (a ternary search, the distance being convex along the segment).
            public bool Reaches(Vector3 from, Vector3 to, float reach, out float closest)
            {
                closest = 0f;
                if ((ClosestOnSegment(from, to, BoundCenter) - BoundCenter).magnitude > BoundRadius + reach) return false;
                float lo = 0f, hi = 1f;
                for (int i = 0; i < 60; i++)
                {
                    float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                    if (Distance(Lerp(from, to, m1)) <= Distance(Lerp(from, to, m2))) hi = m2;
                    else lo = m1;
                }
                closest = (lo + hi) / 2f;
                return Distance(Lerp(from, to, closest)) <= reach + Contact;
            }

            // The fraction of the way from..to at which the segment first touches the shape (a bisection between the
            // start, outside, and the closest point, inside). A segment starting inside does not hit.
            public bool Cast(Vector3 from, Vector3 to, out float along)
            {
                along = 0f;
                if (Distance(from) <= 0f || !Reaches(from, to, 0f, out float closest)) return false;
                float lo = 0f, hi = closest;
                for (int i = 0; i < 40; i++)
                {
                    float mid = (lo + hi) / 2f;
                    if (Distance(Lerp(from, to, mid)) > Contact) lo = mid;
                    else hi = mid;
                }
                along = hi;
                return true;
            }

            public static Vector3 Lerp(Vector3 from, Vector3 to, float t) => from + (to - from) * t;

            private static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
            {
                Vector3 ab = b - a;
                float lengthSquared = Vector3.Dot(ab, ab);
                if (lengthSquared == 0f) return a;
                return a + ab * Math.Clamp(Vector3.Dot(p - a, ab) / lengthSquared, 0f, 1f);
            }
        }
    }
}
