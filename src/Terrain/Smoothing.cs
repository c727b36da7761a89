/*
 * Produces a blurred copy of terrain heights over a rectangle of grid points, cached in static
 * arrays. Prepare samples TerrainHeights with a margin, runs a separable Gaussian blur that
 * ignores unknown heights, adds optional bumps and stores the result. Height then reads the stored
 * values, falling back to the caller's value. The cache is reused while the area, radius and noise
 * stay the same, for fewer than 15 frames or until Invalidate.
 */
using UnityEngine;

namespace BetterHoe.Terrain
{
    /// <summary>
    /// Smoothed terrain heights over an area: the known heights are blurred with a Gaussian
    /// kernel, and faint static bumps are added on top.
    ///
    /// The result only depends on the terrain and the settings, so it is recomputed only when
    /// the area or settings change, or after a few frames.
    /// </summary>
    internal static class Smoothing
    {
        /// <summary>
        /// After this many frames an unchanged request recomputes anyway, so edits to the terrain
        /// show up.
        /// </summary>
        private const int RefreshFrames = 15;

        private static Area _bounds;
        private static int _radius;
        private static float _noise;
        private static float[,] _heights;
        private static bool[,] _valid;
        private static int _frame = -100;

        public static void Prepare(Area bounds, int radius, float noise)
        {
            // Reuse needs an existing cache plus the same bounds, radius and noise, within
            // RefreshFrames of the last computation.
            if (_heights != null && bounds.Equals(_bounds) && radius == _radius && noise == _noise
                && Time.frameCount - _frame < RefreshFrames)
            {
                return;
            }

            _bounds = bounds;
            _radius = radius;
            _noise = noise;
            _frame = Time.frameCount;

            // Sample a margin of the blur radius around the area, so that the reported points
            // themselves sit in the middle of a full blur.
            int originalW = bounds.SizeX + 1 + 2 * radius;
            // Points are grid vertices, so bounds of SizeX 32 hold 33 of them, and radius 3 makes
            // the sampled width 33 + 6 = 39.
            int originalH = bounds.SizeZ + 1 + 2 * radius;
            float[,] original = new float[originalW, originalH];
            float[,] known = new float[originalW, originalH];
            for (int x = 0; x < originalW; x++)
            {
                for (int z = 0; z < originalH; z++)
                {
                    // Unknown points leave 0 in both arrays, so they add nothing to the sums
                    // below.
                    if (TerrainHeights.TryGet(bounds.MinX - radius + x, bounds.MinZ - radius + z, out float height, out _))
                    {
                        original[x, z] = height;
                        known[x, z] = 1f;
                    }
                }
            }

            float[] blur = Kernel(radius);
            int width = bounds.SizeX + 1;
            int depth = bounds.SizeZ + 1;

            // Blur along x once, then along z at the points actually reported.
            float[,] numerator = new float[width, originalH];
            float[,] denominator = new float[width, originalH];
            // Output index x sums original columns x through x + 2*radius, centred on original x +
            // radius, which is world x bounds.MinX + x.
            for (int x = 0; x < width; x++)
            {
                for (int z = 0; z < originalH; z++)
                {
                    float sumHeight = 0f;
                    float sumKnown = 0f;
                    for (int k = 0; k < blur.Length; k++)
                    {
                        // Multiplying by known, and dividing later by the summed weights of known
                        // points, averages over known samples only, so gaps do not pull heights
                        // towards zero.
                        sumHeight += blur[k] * original[x + k, z] * known[x + k, z];
                        sumKnown += blur[k] * known[x + k, z];
                    }
                    numerator[x, z] = sumHeight;
                    denominator[x, z] = sumKnown;
                }
            }

            _heights = new float[width, depth];
            _valid = new bool[width, depth];
            for (int x = 0; x < width; x++)
            {
                for (int z = 0; z < depth; z++)
                {
                    float sumHeight = 0f;
                    float sumKnown = 0f;
                    for (int k = 0; k < blur.Length; k++)
                    {
                        sumHeight += blur[k] * numerator[x, z + k];
                        sumKnown += blur[k] * denominator[x, z + k];
                    }
                    // A point counts only where its own height is known.
                    _valid[x, z] = sumKnown > 0f && known[x + radius, z + radius] > 0f;
                    // A blurred value exists wherever any neighbour is known, but a point is valid
                    // only where its own height is known. Invalid points store 0, and Height
                    // returns the fallback there.
                    _heights[x, z] = _valid[x, z]
                        ? sumHeight / sumKnown + noise * Bumps(bounds.MinX + x, bounds.MinZ + z)
                        : 0f;
                }
            }
        }

        /// <summary>The prepared height at a point, otherwise <paramref name="fallback"/>.</summary>
        public static float Height(int x, int z, float fallback)
        {
            if (_heights == null)
            {
                return fallback;
            }
            // World coordinates become indices relative to the prepared bounds; points outside
            // them, or invalid, get the fallback.
            int x0 = x - _bounds.MinX;
            int z0 = z - _bounds.MinZ;
            return x0 < 0 || z0 < 0 || x0 >= _heights.GetLength(0) || z0 >= _heights.GetLength(1) || !_valid[x0, z0]
                ? fallback
                : _heights[x0, z0];
        }

        /// <summary>
        /// Faint, static bumps that depend only on the position.
        /// </summary>
        private static float Bumps(int x, int z)
        {
            float coarse = Mathf.PerlinNoise(x * 0.2f + 1000.5f, z * 0.2f + 1000.5f);
            float fine = Mathf.PerlinNoise(x * 0.55f + 2001.0f, z * 0.55f + 2001.0f);
            // Two Perlin layers, each centred on 0, with the finer one weighted half as much; the
            // sum is clamped to -1..1 and scaled by noise in Prepare. It depends only on x and z,
            // so the bumps stay in place across recomputations.
            return Mathf.Clamp((coarse - 0.5f) * 1.6f + (fine - 0.5f) * 0.8f, -1f, 1f);
        }

        /// <summary>
        /// Throw away the prepared heights, for when they no longer describe the terrain.
        /// </summary>
        public static void Invalidate() => _heights = null;

        private static float[] Kernel(int radius)
        {
            // sigma is half the radius, at least 0.5; radius 0 gives one weight of 1, so no blur.
            // The weights need no normalising because Prepare divides by the summed known weights.
            float sigma = Mathf.Max(radius / 2f, 0.5f);
            float[] weights = new float[2 * radius + 1];
            for (int d = -radius; d <= radius; d++)
            {
                weights[d + radius] = Mathf.Exp(-(d * d) / (2f * sigma * sigma));
            }
            return weights;
        }
    }
}
