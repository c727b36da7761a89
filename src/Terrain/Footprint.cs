/*
 * Turns pieces into the set of grid cells their solid colliders stand on. CellsUnder gathers each
 * piece's active colliders, and AddCells walks the cells of each collider's bounds, testing each
 * cell with Covers unless the collider is a concave mesh. All colliders share one result set, so a
 * cell is reported once however many cover it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BetterHoe.Terrain
{
    /// <summary>
    /// The cells a piece's solid collider occupies. Cell x spans x to x + 1 and is named
    /// by its lower corner, as in MarkedRegion.
    /// A cell counts when one of a few points inside it lies within the collider; concave
    /// mesh colliders count every cell of their bounds.
    /// </summary>
    internal static class Footprint
    {
        // Horizontal distance from the collider at which a sample point still counts as inside.
        private const float Reach = 0.05f;

        /// <summary>
        /// Five points in cell-relative units: the centre and four points inset 0.2 from each
        /// corner.
        /// </summary>
        private static readonly Vector2[] Samples =
        {
            new Vector2(0.5f, 0.5f),
            new Vector2(0.2f, 0.2f), new Vector2(0.8f, 0.2f),
            new Vector2(0.2f, 0.8f), new Vector2(0.8f, 0.8f),
        };

        /// <summary>
        /// Reused for every piece, and cleared at the end so it holds no colliders between calls.
        /// </summary>
        private static readonly List<Collider> Colliders = new List<Collider>();

        public static HashSet<(int, int)> CellsUnder(IEnumerable<Piece> pieces)
        {
            HashSet<(int, int)> result = new HashSet<(int, int)>();
            foreach (Piece piece in pieces)
            {
                if (piece == null)
                {
                    continue;
                }
                Colliders.Clear();
                // false excludes inactive children.
                piece.GetComponentsInChildren(false, Colliders);
                foreach (Collider collider in Colliders)
                {
                    // Disabled colliders, triggers and colliders attached to a rigidbody are left
                    // out.
                    if (collider.enabled && !collider.isTrigger && collider.attachedRigidbody == null)
                    {
                        AddCells(collider, result);
                    }
                }
            }
            Colliders.Clear();
            return result;
        }

        private static void AddCells(Collider collider, HashSet<(int, int)> cells)
        {
            Bounds bounds = collider.bounds;
            int minX = Mathf.FloorToInt(bounds.min.x);
            int minZ = Mathf.FloorToInt(bounds.min.z);
            int maxX = Mathf.CeilToInt(bounds.max.x);
            int maxZ = Mathf.CeilToInt(bounds.max.z);
            // Collider.ClosestPoint does not support non-convex mesh colliders, so those take
            // every cell of their bounds instead of being sampled.
            bool concave = collider is MeshCollider mesh && !mesh.convex;
            for (int x = minX; x < maxX; x++)
            {
                for (int z = minZ; z < maxZ; z++)
                {
                    // A cell already added by another collider is not tested again.
                    if (cells.Contains((x, z)))
                    {
                        continue;
                    }
                    if (concave || Covers(collider, bounds.center.y, x, z))
                    {
                        cells.Add((x, z));
                    }
                }
            }
        }

        private static bool Covers(Collider collider, float height, int x, int z)
        {
            foreach (Vector2 sample in Samples)
            {
                // Samples at the bounds centre height and compares only the horizontal offset, so
                // only horizontal position decides. A point inside the collider is its own closest
                // point, giving distance 0.
                Vector3 point = new Vector3(x + sample.x, height, z + sample.y);
                Vector3 near = collider.ClosestPoint(point);
                float dx = near.x - point.x;
                float dz = near.z - point.z;
                if (dx * dx + dz * dz <= Reach * Reach)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
