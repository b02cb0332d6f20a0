// Stands in for Unity's physics queries, computed against box colliders.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
        public Transform transform => collider != null ? collider.transform : null;
    }

    public struct LayerMask
    {
        /// <summary>The layers this stand-in knows, by index.</summary>
        private static readonly string[] Names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "effect", "character", "piece", "terrain", "item", "ghost", "character_trigger", "static_solid",
            "piece_nonsolid", "character_net", "vehicle", "Default_small", "character_ghost", "hitbox",
            "character_noenv", "smoke", "weapon", "viewmodel"
        };

        public int value;

        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };

        public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName);

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string layerName in layerNames)
            {
                int layer = NameToLayer(layerName);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;

        /// <summary>Where the sweep of a sphere from origin along dir first touches this collider.</summary>
        internal virtual bool Sweep(Vector3 origin, Vector3 dir, float radius, float maxDistance, out RaycastHit hit)
        {
            // The base shape never hits, so only box colliders can be found by these queries,
            // while Unity's sphere, capsule and mesh colliders would be.
            hit = default;
            return false;
        }

        /// <summary>
        /// Always out of reach for the base shape, so CheckSphere likewise finds only box
        /// colliders.
        /// </summary>
        internal virtual float Distance(Vector3 point) => float.PositiveInfinity;
    }

    /// <summary>A box: its center and size in the object's space, turned and scaled with it.</summary>
    public class BoxCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public Vector3 size = Vector3.one;

        private void Frame(out Vector3 middle, out Quaternion turn, out Vector3 half)
        {
            middle = transform.TransformPoint(center);
            turn = transform.rotation;
            Vector3 scale = transform.lossyScale;
            half = new Vector3(Math.Abs(size.x * scale.x), Math.Abs(size.y * scale.y), Math.Abs(size.z * scale.z)) * 0.5f;
        }

        private static Vector3 Closest(Vector3 p, Vector3 half) => new Vector3(
            Mathf.Clamp(p.x, -half.x, half.x), Mathf.Clamp(p.y, -half.y, half.y), Mathf.Clamp(p.z, -half.z, half.z));

        internal override float Distance(Vector3 point)
        {
            Frame(out Vector3 middle, out Quaternion turn, out Vector3 half);
            Vector3 p = Quaternion.Inverse(turn) * (point - middle);
            return (p - Closest(p, half)).magnitude;
        }

        internal override bool Sweep(Vector3 origin, Vector3 dir, float radius, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Frame(out Vector3 middle, out Quaternion turn, out Vector3 half);
            Quaternion back = Quaternion.Inverse(turn);
            Vector3 o = back * (origin - middle), d = back * dir;
            float Gap(float t) { Vector3 p = o + d * t; return (p - Closest(p, half)).magnitude; }
            // A shape that already touches the collider at the start does not hit it, as in Unity.
            if (Gap(0f) <= radius) return false;
            // The box grown by the radius on every side: where the sweep can first touch.
            float enter = 0f, leave = maxDistance;
            for (int axis = 0; axis < 3; axis++)
            {
                float h = half[axis] + radius;
                if (Math.Abs(d[axis]) < 1e-9f)
                {
                    if (Math.Abs(o[axis]) > h) return false;
                    continue;
                }
                float t1 = (-h - o[axis]) / d[axis], t2 = (h - o[axis]) / d[axis];
                enter = Math.Max(enter, Math.Min(t1, t2));
                leave = Math.Min(leave, Math.Max(t1, t2));
                if (enter > leave) return false;
            }
            float at = enter;
            if (Gap(enter) > radius + 1e-5f)
            {
                // Near an edge or a corner the grown box is rounded: the gap along the sweep is convex, so find
                // its lowest point, then the first place it reaches the radius.
                float lo = enter, hi = leave;
                for (int i = 0; i < 60; i++)
                {
                    float a = lo + (hi - lo) / 3f, b = hi - (hi - lo) / 3f;
                    if (Gap(a) < Gap(b)) hi = b; else lo = a;
                }
                float lowest = (lo + hi) * 0.5f;
                if (Gap(lowest) > radius) return false;
                float from = enter, to = lowest;
                for (int i = 0; i < 60; i++)
                {
                    float mid = (from + to) * 0.5f;
                    if (Gap(mid) <= radius) to = mid; else from = mid;
                }
                at = to;
            }
            Vector3 centre = o + d * at, touch = Closest(centre, half);
            hit.distance = at;
            hit.point = middle + turn * touch;
            // With a radius of zero the centre already lies on the box, so centre minus touch is
            // zero or close to it and gives no dependable normal, whereas Unity reports the
            // surface normal.
            hit.normal = (turn * (centre - touch)).normalized;
            hit.collider = this;
            return true;
        }
    }

    public static class Physics
    {
        private static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction triggers)
        {
            foreach (Collider collider in Engine.Colliders.ToArray())
            {
                if (!collider.enabled || collider.destroyed || !collider.gameObject.activeInHierarchy) continue;
                if ((layerMask & (1 << collider.gameObject.layer)) == 0) continue;
                // UseGlobal acts as Collide here, while Unity reads Physics.queriesHitTriggers,
                // which is true by default.
                if (collider.isTrigger && triggers == QueryTriggerInteraction.Ignore) continue;
                yield return collider;
            }
        }

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            foreach (Collider collider in Candidates(layerMask, queryTriggerInteraction))
                if (collider.Sweep(origin, dir, radius, maxDistance, out RaycastHit hit)) hits.Add(hit);
            return hits.ToArray();
        }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            bool found = false;
            foreach (RaycastHit hit in SphereCastAll(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction))
            {
                if (found && hit.distance >= hitInfo.distance) continue;
                hitInfo = hit;
                found = true;
            }
            return found;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            SphereCast(origin, 0f, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction) =>
            SphereCastAll(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction);

        public static bool CheckSphere(Vector3 position, float radius, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            foreach (Collider collider in Candidates(layerMask, queryTriggerInteraction))
                if (collider.Distance(position) <= radius) return true;
            return false;
        }
    }
}
