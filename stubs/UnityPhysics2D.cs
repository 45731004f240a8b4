// Stand-in for Unity's 2D physics: box colliders whose bounds follow the transform and its scale,
// bodies that move by their velocity each frame, ray casts against the colliders, and the trigger
// messages (OnTriggerEnter2D) when a collider starts to overlap a trigger.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Moves bodies and sends trigger entries in Step, and tests rays against axis-aligned boxes
    /// built from transform position and scale.
    /// </summary>
    public class Collider2D : Behaviour
    {
        public bool isTrigger;
        public Vector2 size = new Vector2(1f, 1f);

        public Bounds bounds
        {
            get
            {
                Vector3 s = transform.lossyScale;
                // Rotation and offset are ignored here, while a Unity box collider turns with its
                // transform.
                return new Bounds(transform.position, new Vector3(Math.Abs(size.x * s.x), Math.Abs(size.y * s.y), 0f));
            }
        }

        public Vector2 ClosestPoint(Vector2 p)
        {
            Bounds b = bounds;
            return new Vector2(Mathf.Clamp(p.x, b.min.x, b.max.x), Mathf.Clamp(p.y, b.min.y, b.max.y));
        }

        internal bool Overlaps(Collider2D other)
        {
            Bounds a = bounds, b = other.bounds;
            return a.min.x < b.max.x && b.min.x < a.max.x && a.min.y < b.max.y && b.min.y < a.max.y;
        }
    }

    public class BoxCollider2D : Collider2D { }

    public class Rigidbody2D : Component
    {
        public Vector2 velocity;
        public Vector2 position
        {
            get { return transform.position; }
            set { transform.position = new Vector3(value.x, value.y, transform.position.z); }
        }
    }

    public struct RaycastHit2D
    {
        public Collider2D collider;
        public float distance;
        public Vector2 point;
    }

    public static class Physics2D
    {
        private static readonly HashSet<KeyValuePair<Collider2D, Collider2D>> touching =
            new HashSet<KeyValuePair<Collider2D, Collider2D>>();

        private static IEnumerable<Collider2D> Active()
        {
            return Engine.AllLive<Collider2D>().Where(c => c.enabled);
        }

        public static RaycastHit2D[] RaycastAll(Vector2 origin, Vector2 direction, float distance)
        {
            Vector2 d = direction.normalized;
            List<RaycastHit2D> hits = new List<RaycastHit2D>();
            foreach (Collider2D col in Active())
            {
                Bounds b = col.bounds;
                // Slab test of the ray against the box; a ray starting inside hits at distance 0.
                float near = 0f, far = distance;
                bool miss = false;
                for (int axis = 0; axis < 2 && !miss; axis++)
                {
                    float o = axis == 0 ? origin.x : origin.y, v = axis == 0 ? d.x : d.y;
                    float lo = axis == 0 ? b.min.x : b.min.y, hi = axis == 0 ? b.max.x : b.max.y;
                    if (Math.Abs(v) < 1e-6f) { miss = o < lo || o > hi; continue; }
                    float t1 = (lo - o) / v, t2 = (hi - o) / v;
                    near = Math.Max(near, Math.Min(t1, t2));
                    far = Math.Min(far, Math.Max(t1, t2));
                    miss = near > far;
                }
                if (!miss) hits.Add(new RaycastHit2D { collider = col, distance = near, point = origin + d * near });
            }
            return hits.OrderBy(h => h.distance).ToArray();
        }

        internal static void Step(float dt)
        {
            foreach (Rigidbody2D body in Engine.AllLive<Rigidbody2D>().ToList())
                body.position = body.position + body.velocity * dt;

            List<Collider2D> all = Active().ToList();
            HashSet<KeyValuePair<Collider2D, Collider2D>> now = new HashSet<KeyValuePair<Collider2D, Collider2D>>();
            foreach (Collider2D trigger in all.Where(c => c.isTrigger))
                foreach (Collider2D other in all)
                {
                    if (other == trigger || other.isTrigger || other.gameObject == trigger.gameObject) continue;
                    if (!trigger.Overlaps(other)) continue;
                    KeyValuePair<Collider2D, Collider2D> pair = new KeyValuePair<Collider2D, Collider2D>(trigger, other);
                    now.Add(pair);
                    if (touching.Contains(pair)) continue;
                    // Only the trigger's object is told here, on entry alone, while Unity notifies
                    // both objects and also sends stay and exit messages.
                    foreach (MonoBehaviour mb in trigger.gameObject.components.OfType<MonoBehaviour>().ToList())
                        if (mb != null && mb.enabled) Engine.Send(mb, "OnTriggerEnter2D", other);
                }
            touching.Clear();
            touching.UnionWith(now);
        }
    }
}
