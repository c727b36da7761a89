/*
 * Stand-in for Unity's physics queries: layers by name, colliders with bounds, closest points and ray
 * tests, and Physics.Raycast, which asks every active, enabled collider on a layer in the mask and
 * keeps the nearest hit. There is no simulation.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Answers ray queries against the scene's colliders: Physics.Raycast filters them by layer
    /// mask, asks each for its own box test and keeps the hit with the smallest distance.
    /// </summary>
    public struct Ray
    {
        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            this.direction = direction.normalized;
        }

        public Vector3 origin { get; set; }
        public Vector3 direction { get; set; }

        public Vector3 GetPoint(float distance) => origin + direction * distance;
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
    }

    public struct LayerMask
    {
        // The layers that the stand-in world uses, at the game's numbers.
        private static readonly string[] Names = new string[32];

        static LayerMask()
        {
            Names[9] = "character";
            Names[10] = "piece";
            Names[11] = "terrain";
        }

        public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName);

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string layerName in layerNames)
            {
                int layer = NameToLayer(layerName);
                if (layer >= 0)
                {
                    mask |= 1 << layer;
                }
            }
            return mask;
        }
    }

    public class Rigidbody : Component
    {
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;

        public bool isTrigger { get; set; }

        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        /// <summary>The world-space box around the collider.</summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        /// <summary>The point of the collider nearest to position; a point inside is its own.</summary>
        public virtual Vector3 ClosestPoint(Vector3 position)
        {
            Bounds box = bounds;
            return Vector3.Min(Vector3.Max(position, box.min), box.max);
        }

        /// <summary>The ray test Physics.Raycast asks each collider; the base one tests the bounds.</summary>
        public virtual bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
            => RaycastBox(ray, bounds.min, bounds.max, Vector3.zero, Quaternion.identity, out hitInfo, maxDistance);

        // A slab test against the box [min, max] in the frame given by origin and rotation.
        internal bool RaycastBox(Ray ray, Vector3 min, Vector3 max, Vector3 origin, Quaternion rotation, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            Quaternion inverse = rotation.inverse;
            Vector3 start = inverse * (ray.origin - origin);
            Vector3 direction = inverse * ray.direction;
            // Starting near at zero makes a ray whose origin lies inside the box hit at distance
            // 0, unlike Unity, whose raycasts don't detect a collider that contains the origin.
            float near = 0f;
            float far = maxDistance;
            Vector3 normal = Vector3.zero;
            float[] starts = { start.x, start.y, start.z };
            float[] directions = { direction.x, direction.y, direction.z };
            float[] mins = { min.x, min.y, min.z };
            float[] maxs = { max.x, max.y, max.z };
            for (int axis = 0; axis < 3; axis++)
            {
                if (Math.Abs(directions[axis]) < 1E-9f)
                {
                    if (starts[axis] < mins[axis] || starts[axis] > maxs[axis])
                    {
                        return false;
                    }
                    continue;
                }
                float t1 = (mins[axis] - starts[axis]) / directions[axis];
                float t2 = (maxs[axis] - starts[axis]) / directions[axis];
                float sign = -1f;
                if (t1 > t2)
                {
                    (t1, t2) = (t2, t1);
                    sign = 1f;
                }
                if (t1 > near)
                {
                    near = t1;
                    normal = new Vector3(axis == 0 ? sign : 0f, axis == 1 ? sign : 0f, axis == 2 ? sign : 0f);
                }
                far = Math.Min(far, t2);
                if (near > far)
                {
                    return false;
                }
            }
            hitInfo = new RaycastHit
            {
                point = ray.GetPoint(near),
                normal = rotation * normal,
                distance = near,
                collider = this,
            };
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
                var box = new Bounds(transform.TransformPoint(center), Vector3.zero);
                Vector3 half = size * 0.5f;
                for (int corner = 0; corner < 8; corner++)
                {
                    var offset = new Vector3((corner & 1) == 0 ? -half.x : half.x, (corner & 2) == 0 ? -half.y : half.y, (corner & 4) == 0 ? -half.z : half.z);
                    box.Encapsulate(transform.TransformPoint(center + offset));
                }
                return box;
            }
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 local = transform.InverseTransformPoint(position);
            Vector3 half = size * 0.5f;
            Vector3 clamped = Vector3.Min(Vector3.Max(local, center - half), center + half);
            return transform.TransformPoint(clamped);
        }

        public override bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            Vector3 scale = transform.lossyScale;
            Vector3 half = Vector3.Scale(size * 0.5f, scale);
            Vector3 scaledCenter = Vector3.Scale(center, scale);
            return RaycastBox(ray, scaledCenter - half, scaledCenter + half, transform.position, transform.rotation, out hitInfo, maxDistance);
        }
    }

    /// <summary>
    /// A mesh collider has no mesh here, so rays and closest points use the base zero-size box at
    /// its position, unlike Unity, which tests the mesh's shape.
    /// </summary>
    public class MeshCollider : Collider
    {
        public bool convex { get; set; }
    }

    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            var ray = new Ray(origin, direction);
            hitInfo = default;
            bool found = false;
            foreach (Collider collider in Colliders())
            {
                if ((layerMask & (1 << collider.gameObject.layer)) != 0
                    && collider.Raycast(ray, out RaycastHit hit, maxDistance)
                    && (!found || hit.distance < hitInfo.distance))
                {
                    hitInfo = hit;
                    found = true;
                }
            }
            return found;
        }

        // Every enabled collider on an active GameObject in the scene.
        private static IEnumerable<Collider> Colliders()
        {
            foreach (GameObject root in GameObject.Roots())
            {
                foreach (Collider collider in root.GetComponentsInChildren<Collider>(false))
                {
                    if (collider.enabled)
                    {
                        yield return collider;
                    }
                }
            }
        }
    }
}
