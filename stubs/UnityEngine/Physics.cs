// Stand-in for the Unity engine's physics queries and colliders: queries test enabled colliders on live objects by layer mask,
// box colliders as oriented boxes for rays and everything as world bounds (AABB) otherwise. Rigidbody is a plain holder (no simulation).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct LayerMask
    {
        // The stand-in's fixed layer table.
        private static readonly string[] s_names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "effect", "character", "piece", "terrain", "item", "ghost", "character_trigger", "static_solid",
            "piece_nonsolid", "character_net", "vehicle", "hitbox", "character_ghost", "Default_small", "character_noenv", "player",
            "smoke", "blocker", "pathblocker", "viewblock", "WaterVolume", "weapon", "camera", "skybox",
        };

        private int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator LayerMask(int i) => new LayerMask { m_Mask = i };
        public static int NameToLayer(string name) => string.IsNullOrEmpty(name) ? -1 : Array.IndexOf(s_names, name);
        public static int GetMask(params string[] names)
        {
            int mask = 0;
            foreach (string n in names)
            {
                int l = NameToLayer(n);
                if (l >= 0) mask |= 1 << l;
            }
            return mask;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        internal Collider m_Collider;
        public Collider collider => m_Collider;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~4;
        public const int AllLayers = -1;
        public static bool queriesHitTriggers { get; set; } = true;

        private static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            foreach (Collider c in EngineLoop.Colliders().ToArray())
            {
                if (c.m_destroyed || !c.enabled || (!triggers && c.isTrigger)) continue;
                GameObject go = c.gameObject;
                if ((layerMask & (1 << go.layer)) != 0 && go.IsLive) yield return c;
            }
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            foreach (Collider c in Candidates(layerMask, q))
                if (c.Raycast(ray, out RaycastHit hit, maxDistance)) hits.Add(hit);
            return hits.ToArray();
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default(RaycastHit);
            bool any = false;
            foreach (RaycastHit hit in RaycastAll(ray, maxDistance, layerMask, q))
                if (!any || hit.distance < hitInfo.distance) { hitInfo = hit; any = true; }
            return any;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Raycast(new Ray(origin, direction), out hitInfo, maxDistance, layerMask, q);

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            List<Collider> found = new List<Collider>();
            foreach (Collider c in Candidates(layerMask, q))
                if (c.bounds.SqrDistance(position) <= radius * radius) found.Add(c);
            return found.ToArray();
        }
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Fill(OverlapSphere(position, radius, layerMask, q), results);

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            // Unity tests the oriented query box exactly. Here it is widened to its axis-aligned
            // bounds before the test, so a rotated query can find colliders that Unity would miss.
            Bounds query = BoxBounds(center, halfExtents, orientation);
            List<Collider> found = new List<Collider>();
            foreach (Collider c in Candidates(layerMask, q))
                if (c.bounds.Intersects(query)) found.Add(c);
            return found.ToArray();
        }
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Fill(OverlapBox(center, halfExtents, orientation, layerMask, q), results);

        private static int Fill(Collider[] found, Collider[] results)
        {
            int n = Math.Min(found.Length, results.Length);
            Array.Copy(found, results, n);
            return n;
        }

        // World-space AABB of an oriented box.
        internal static Bounds BoxBounds(Vector3 center, Vector3 halfExtents, Quaternion rotation)
        {
            Vector3 x = rotation * new Vector3(halfExtents.x, 0f, 0f), y = rotation * new Vector3(0f, halfExtents.y, 0f), z = rotation * new Vector3(0f, 0f, halfExtents.z);
            Vector3 e = new Vector3(Mathf.Abs(x.x) + Mathf.Abs(y.x) + Mathf.Abs(z.x), Mathf.Abs(x.y) + Mathf.Abs(y.y) + Mathf.Abs(z.y), Mathf.Abs(x.z) + Mathf.Abs(y.z) + Mathf.Abs(z.z));
            return new Bounds(center, e * 2f);
        }
    }

    public class Collider : Component
    {
        private bool m_enabled = true;
        public bool enabled { get => m_enabled; set => m_enabled = value; }
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => gameObject.GetComponentInParent<Rigidbody>(true);

        // The world-space AABB; a collider with no shape has empty bounds at its position.
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default(RaycastHit);
            if (!Hit(ray, maxDistance, out float d) || d > maxDistance) return false;
            hitInfo = new RaycastHit { m_Collider = this, distance = d, point = ray.GetPoint(d) };
            return true;
        }

        internal virtual bool Hit(Ray ray, float maxDistance, out float distance)
        {
            Bounds b = bounds;
            distance = 0f;
            if (b.Contains(ray.origin) || !b.IntersectRay(ray, out distance)) return false;
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds
        {
            get
            {
                Transform t = transform;
                Vector3 s = t.lossyScale;
                return Physics.BoxBounds(t.TransformPoint(center), new Vector3(Mathf.Abs(size.x * s.x), Mathf.Abs(size.y * s.y), Mathf.Abs(size.z * s.z)) * 0.5f, t.rotation);
            }
        }

        // Rays are tested in the box's own space, so rotated boxes are hit exactly.
        internal override bool Hit(Ray ray, float maxDistance, out float distance)
        {
            Transform t = transform;
            Ray local = new Ray(t.InverseTransformPoint(ray.origin), Vector3.forward);
            Vector3 dir = t.InverseTransformVector(ray.direction);
            distance = 0f;
            float len = dir.magnitude;
            if (len < 1E-9f) return false;
            local.direction = dir;
            Bounds box = new Bounds(center, size);
            if (box.Contains(local.origin) || !box.IntersectRay(local, out float d)) return false;
            distance = d / len;
            return true;
        }
    }

    public class MeshCollider : Collider
    {
        /// <summary>
        /// No mesh is held here, so queries see this collider as zero-size bounds at its position,
        /// while Unity tests against its mesh.
        /// </summary>
        public bool convex { get; set; }
    }

    public class Joint : Component
    {
    }

    public class Rigidbody : Component
    {
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Vector3 linearVelocity { get; set; }
        public bool detectCollisions { get; set; } = true;
    }
}
