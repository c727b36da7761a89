/*
 * Softens the border of a terrain edit. Band finds the points just outside a selection and gives
 * each a falloff from Weight. Target computes the height a point reaches under the active mode at
 * that weight, and AddEdit queues the edit for the same mode. Smooth needs Smoothing prepared for
 * the area first; otherwise Smoothing.Height returns the ground height it is given.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BetterHoe.Terrain
{
    /// <summary>
    /// An optional band around the shape that eases from full to soft strength.
    /// </summary>
    internal static class EdgeBlend
    {
        /// <summary>Flatten, Raise, Lower, Reset and Smooth use the edge blend control.</summary>
        public static bool Applies(HoeTool tool)
        {
            // A null tool yields a null shape, so the result is false rather than an exception.
            ShapeMode? shape = tool?.Shape;
            return shape == ShapeMode.Flatten || shape == ShapeMode.Raise || shape == ShapeMode.Lower
                || shape == ShapeMode.Reset || shape == ShapeMode.Smooth;
        }

        public static float Weight(float distance, float blend)
        {
            // A zero or negative blend turns the band off, and the band ends exactly at distance
            // == blend.
            if (blend <= 0f || distance >= blend)
            {
                return 0f;
            }
            // Smoothstep of the remaining fraction: distance 0 gives 1, and distance blend/2 gives
            // t 0.5 and weight 0.5. A negative distance is treated as 0.
            float t = 1f - Mathf.Max(distance, 0f) / blend;
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Points just outside the core of a selection, each with its blend weight. Only the
        /// boundary of the core is considered, so a large selection costs no more than its outline.
        /// </summary>
        public static Dictionary<(int, int), float> Band(IEnumerable<(int, int)> core, float blend)
        {
            Dictionary<(int, int), float> result = new Dictionary<(int, int), float>();
            if (blend <= 0f)
            {
                return result;
            }

            // Duplicates in the input collapse here, and the set gives constant-time membership
            // tests for the neighbour checks below.
            HashSet<(int, int)> set = new HashSet<(int, int)>();
            foreach ((int, int) point in core)
            {
                set.Add(point);
            }

            int reach = Mathf.CeilToInt(blend);
            foreach ((int, int) point in set)
            {
                int x = point.Item1;
                int z = point.Item2;
                // A point with all four neighbours in the core is interior; only outline points
                // are scanned.
                if (set.Contains((x - 1, z)) && set.Contains((x + 1, z))
                    && set.Contains((x, z - 1)) && set.Contains((x, z + 1)))
                {
                    continue;
                }
                // Scans a square of side 2*reach+1 around each outline point, and the Euclidean
                // distance gives the square's far corners weight 0. With blend 2, a point one cell
                // off gets 0.5, and a diagonal neighbour at about 1.41 gets about 0.21.
                for (int dx = -reach; dx <= reach; dx++)
                {
                    for (int dz = -reach; dz <= reach; dz++)
                    {
                        (int, int) near = (x + dx, z + dz);
                        if (set.Contains(near))
                        {
                            continue;
                        }
                        float weight = Weight(Mathf.Sqrt(dx * dx + dz * dz), blend);
                        // Near-zero weights are dropped so the band holds no points that would
                        // barely change.
                        if (weight <= 0.001f)
                        {
                            continue;
                        }
                        // An outside point near several outline points keeps the strongest weight,
                        // that of the nearest one.
                        if (!result.TryGetValue(near, out float existing) || weight > existing)
                        {
                            result[near] = weight;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>The height a point is blended towards, by the active mode.</summary>
        public static float Target(ShapeMode shape, float value, int x, int z, float ground, float natural, float weight)
        {
            // Raise and Lower add the value scaled by the weight, and the others lerp from the
            // current ground towards a target. Modes without a case, such as Ramp, return the
            // ground unchanged.
            switch (shape)
            {
                case ShapeMode.Smooth:
                    return Mathf.Lerp(ground, Smoothing.Height(x, z, ground), weight);
                case ShapeMode.Flatten:
                    return Mathf.Lerp(ground, value, weight);
                case ShapeMode.Raise:
                case ShapeMode.Lower:
                    return ground + value * weight;
                case ShapeMode.Reset:
                    return Mathf.Lerp(ground, natural, weight);
                default:
                    return ground;
            }
        }

        /// <summary>Queue one point's height edit with the shape's natural edit path.</summary>
        public static void AddEdit(TerrainEdits edits, HoeTool tool, int x, int z, float value, float weight)
        {
            // Each case matches the same mode in Target; modes without a case queue nothing.
            switch (tool.Shape)
            {
                case ShapeMode.Flatten:
                    edits.SetHeight(x, z, value, weight);
                    break;
                case ShapeMode.Reset:
                    edits.ResetHeight(x, z, weight);
                    break;
                case ShapeMode.Raise:
                case ShapeMode.Lower:
                    edits.AddHeight(x, z, value * weight);
                    break;
                case ShapeMode.Smooth:
                    // Smooth needs the current ground as the fallback for Smoothing.Height, so
                    // points with no known height are skipped.
                    if (TerrainHeights.TryGet(x, z, out float ground, out _))
                    {
                        edits.SetHeight(x, z, Smoothing.Height(x, z, ground), weight);
                    }
                    break;
            }
        }
    }
}
