/*
 * Immutable description of a straight ramp: two end points, a core width and a blend band. Project
 * measures a point against the centre line. WeightAt turns that into a weight and a height
 * interpolated between the end heights, and Vertices applies WeightAt to every grid point near the
 * ramp. Equality and hashing use all four fields.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BetterHoe.Terrain
{
    /// <summary>
    /// A straight ramp between two points, each with its own height.
    /// It is described by coordinates only and is therefore the same on every machine.
    /// </summary>
    internal readonly struct RampShape : System.IEquatable<RampShape>
    {
        public readonly Vector3 Start;
        public readonly Vector3 End;
        public readonly float Width;
        public readonly float Blend;

        public RampShape(Vector3 start, Vector3 end, float width, float blend)
        {
            Start = start;
            End = end;
            Width = width;
            Blend = blend;
        }

        /// <summary>Horizontal distance along the centre line.</summary>
        public float Length => new Vector2(End.x - Start.x, End.z - Start.z).magnitude;

        /// <summary>Height change over that distance, positive when climbing.</summary>
        public float Rise => End.y - Start.y;

        /// <summary>The climb angle of the centre line, in degrees.</summary>
        public float SlopeDegrees => Length > 0f ? Mathf.Atan2(Rise, Length) * Mathf.Rad2Deg : 0f;

        /// <summary>
        /// Requires at least one unit of horizontal distance between the ends; ends closer than
        /// that in x and z are rejected however far apart in height.
        /// </summary>
        public bool IsValid => Length >= 1f;

        /// <summary>Midpoint between the two ends.</summary>
        public Vector3 Center => (Start + End) / 2f;

        /// <summary>Bounding radius around <see cref="Center"/>, used only to cull distant computation.</summary>
        public float Radius => Length / 2f + Width / 2f + Blend + 1f;

        /// <summary>Unit vector from Start to End, flattened on the ground.</summary>
        public Vector3 Along
        {
            get
            {
                // Height is dropped before normalising, so a steep ramp still gives a horizontal
                // unit vector. Ends at the same x and z give the zero vector, and Across is then
                // zero too.
                Vector3 v = End - Start;
                v.y = 0f;
                return v.normalized;
            }
        }

        /// <summary>Horizontal unit vector perpendicular to the route.</summary>
        public Vector3 Across => new Vector3(-Along.z, 0f, Along.x);

        /// <summary>
        /// Linear between the end heights; WeightAt clamps t before calling it.
        /// </summary>
        public float HeightAt(float t) => Mathf.Lerp(Start.y, End.y, t);

        /// <summary>
        /// Position along the centre line (0 at Start, 1 at End, possibly outside that range)
        /// and side-wise distance from it.
        /// </summary>
        public void Project(float x, float z, out float t, out float distance)
        {
            // Example: Start (0, 0, 0), End (10, 5, 0) and point x 5, z 2 give t 0.5 and distance
            // 2. Zero length returns t 0 instead of dividing by zero.
            Vector3 from = new Vector3(x - Start.x, 0f, z - Start.z);
            float length = Length;
            t = length > 0f ? Vector3.Dot(from, Along) / length : 0f;
            distance = Mathf.Abs(Vector3.Dot(from, Across));
        }

        /// <summary>
        /// How strongly a point is owned by this ramp, 0..1, and the height it prefers there.
        /// Zero beyond either end and outside the blend band.
        /// </summary>
        public float WeightAt(float x, float z, out float height)
        {
            Project(x, z, out float t, out float distance);
            // The height is set even when the weight ends up zero, clamped to the nearer end's
            // height; in the example above it is 2.5.
            height = HeightAt(Mathf.Clamp01(t));
            // Points beyond either end, with a 0.001 tolerance, get no weight: the blend band runs
            // along the sides only, never past the ends.
            if (Mathf.Abs(t - 0.5f) > 0.5f + 0.001f)
            {
                return 0f;
            }
            float half = Width / 2f;
            // With Width 4 and Blend 2, distance 2 gets full weight and distance 3 gets
            // EdgeBlend.Weight(1, 2) = 0.5.
            return distance <= half + 0.001f ? 1f : EdgeBlend.Weight(distance - half, Blend);
        }

        /// <summary>
        /// Every grid point the ramp touches, filling the output list with its
        /// height and its weight there.
        /// </summary>
        public void Vertices(List<(int x, int z, float height, float weight)> result)
        {
            // The caller supplies and reuses the list, which is emptied first.
            result.Clear();
            // Axis-aligned box around both ends, padded by half the width, the blend and one more
            // cell, so it covers every point WeightAt can weight.
            float extra = Width / 2f + Blend + 1f;
            int minX = Mathf.FloorToInt(Mathf.Min(Start.x, End.x) - extra);
            int maxX = Mathf.CeilToInt(Mathf.Max(Start.x, End.x) + extra);
            int minZ = Mathf.FloorToInt(Mathf.Min(Start.z, End.z) - extra);
            int maxZ = Mathf.CeilToInt(Mathf.Max(Start.z, End.z) + extra);
            for (int x = minX; x <= maxX; x++)
            {
                for (int z = minZ; z <= maxZ; z++)
                {
                    float weight = WeightAt(x, z, out float height);
                    // Same near-zero cut-off as EdgeBlend.Band.
                    if (weight > 0.001f)
                    {
                        result.Add((x, z, height, weight));
                    }
                }
            }
        }

        /// <summary>
        /// The four corners of the ramp's surface at both ends, widened on each side by
        /// <paramref name="extra"/>.
        /// </summary>
        public Vector3[] Corners(float extra)
        {
            Vector3 side = Across * (Width / 2f + extra);
            // In this order the corners go around the outline instead of crossing it; each keeps
            // the height of its end.
            return new[]
            {
                Start + side, Start - side, End - side, End + side,
            };
        }

        public bool Equals(RampShape other)
        {
            // Exact float comparison; ramps that differ only by rounding are not equal.
            return Start == other.Start && End == other.End
                && Width == other.Width && Blend == other.Blend;
        }

        public override bool Equals(object obj) => obj is RampShape other && Equals(other);

        public override int GetHashCode()
        {
            unchecked
            {
                int hash = Start.GetHashCode();
                hash = (hash * 397) ^ End.GetHashCode();
                hash ^= Width.GetHashCode();
                hash ^= Blend.GetHashCode();
                return hash;
            }
        }
    }
}
