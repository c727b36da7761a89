/*
 * Collects height and paint edits in world coordinates, then turns them into one network package
 * per nearby heightmap. Send finds the heightmaps within the radius. For each one, Pack keeps only
 * the edits that land on that map, converts them to vertex or texel indices, and writes them in
 * the layout TerrainRpc.OnEdit reads. Before any package goes out, Send captures a TerrainSnapshot
 * of exactly those indices into the caller's list, so the batch can be undone later. The edit
 * lists stay in place after sending, so the same batch can be packed again.
 */
using System.Collections.Generic;
using BetterHoe.History;
using UnityEngine;

namespace BetterHoe.Terrain
{
    /// <summary>One batch of terrain changes, sent to the client that owns the terrain.</summary>
    internal sealed class TerrainEdits
    {
        /// <summary>
        /// A single height change at a world x/z position. Point's y is always 0, because only x
        /// and z are used to find the vertex. Value is a world height for Set, a delta for Add and
        /// 0 for Reset. Weight blends Set and Reset on the owner, and is always 1 for Add.
        /// </summary>
        private readonly struct HeightEdit
        {
            public readonly Vector3 Point;
            public readonly HeightMode Mode;
            public readonly float Value;
            public readonly float Weight;

            public HeightEdit(Vector3 point, HeightMode mode, float value, float weight)
            {
                Point = point;
                Mode = mode;
                Value = value;
                Weight = weight;
            }
        }

        /// <summary>A quad that sets a paint-mask color (RGB only).</summary>
        private readonly struct PaintEdit
        {
            public readonly Vector2[] Corners;
            public readonly Color Color;

            public PaintEdit(Vector2[] corners, Color color)
            {
                Corners = corners;
                Color = color;
            }

            /// <summary>
            /// Axis-aligned box around all corners, which Pack uses to limit the texels it tests.
            /// It starts from Corners[0], so it needs at least one corner.
            /// </summary>
            public Rect Bounds
            {
                get
                {
                    Vector2 min = Corners[0];
                    Vector2 max = Corners[0];
                    foreach (Vector2 corner in Corners)
                    {
                        min = Vector2.Min(min, corner);
                        max = Vector2.Max(max, corner);
                    }
                    return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
                }
            }

            /// <summary>
            /// Inside the quad, boundary points included.
            /// </summary>
            public bool Contains(Vector2 point)
            {
                // Takes the cross product of each edge with the point and records its sign. The
                // point is outside only if it lies left of one edge and right of another. For the
                // square (0,0),(1,0),(1,1),(0,1), point (2,0.5) gives +0.5 on the bottom edge and
                // -1 on the right edge, so it is outside. Point (0.5,0.5) is positive on every
                // edge, so it is inside. Either winding works. The 0.0001 tolerance counts
                // near-zero crosses as neither sign.
                bool negative = false;
                bool positive = false;
                for (int i = 0; i < Corners.Length; i++)
                {
                    Vector2 a = Corners[i];
                    Vector2 b = Corners[(i + 1) % Corners.Length];
                    float cross = ((b.x - a.x) * (point.y - a.y)) - ((b.y - a.y) * (point.x - a.x));
                    negative |= cross < -0.0001f;
                    positive |= cross > 0.0001f;
                }
                return !(negative && positive);
            }
        }

        private readonly List<HeightEdit> _heights = new List<HeightEdit>();
        private readonly List<PaintEdit> _paints = new List<PaintEdit>();

        public bool IsEmpty =>
            _heights.Count == 0 && _paints.Count == 0;

        /// <summary>
        /// worldHeight is an absolute world y. With weight 1 the vertex snaps to it, and with 0.5
        /// it moves halfway there from its current height.
        /// </summary>
        public void SetHeight(float x, float z, float worldHeight, float weight = 1f) =>
            _heights.Add(new HeightEdit(new Vector3(x, 0f, z), HeightMode.Set, worldHeight, weight));

        public void AddHeight(float x, float z, float delta) =>
            _heights.Add(new HeightEdit(new Vector3(x, 0f, z), HeightMode.Add, delta, 1f));

        public void ResetHeight(float x, float z, float weight = 1f) =>
            _heights.Add(new HeightEdit(new Vector3(x, 0f, z), HeightMode.Reset, 0f, weight));

        /// <summary>
        /// The corners run around the box in order, as the polygon test in Contains needs.
        /// </summary>
        public void Paint(float minX, float minZ, float maxX, float maxZ, Color color) =>
            _paints.Add(new PaintEdit(new[]
            {
                new Vector2(minX, minZ),
                new Vector2(maxX, minZ),
                new Vector2(maxX, maxZ),
                new Vector2(minX, maxZ)
            }, color));

        /// <summary>
        /// Paints a quad that follows the terrain instead of sitting in world north/east. The
        /// corners are taken in order around the quad.
        /// </summary>
        public void Paint(Vector3[] corners, Color color)
        {
            // Only x and z are kept. Contains accepts a point only when it is on one side of every
            // edge, so the corners must go around a convex quad in order.
            Vector2[] flat = new Vector2[corners.Length];
            for (int i = 0; i < corners.Length; i++)
            {
                flat[i] = new Vector2(corners[i].x, corners[i].z);
            }
            _paints.Add(new PaintEdit(flat, color));
        }

        /// <summary>
        /// One list shared by all instances and cleared at the start of every Send.
        /// </summary>
        private static readonly List<Heightmap> TempMaps = new List<Heightmap>();

        /// <summary>
        /// Applies one batch of edits and records the terrain it changes, so it can be undone.
        /// </summary>
        /// <param name="before">Receives the prior state of each heightmap that gets edits.</param>
        public bool Send(Vector3 center, float radius, List<TerrainSnapshot> before)
        {
            TempMaps.Clear();
            Heightmap.FindHeightmap(center, radius, TempMaps);

            // Afterwards before holds only this call's snapshots: one for each map that got a
            // package and an initialized compiler, in the same order as jobs.
            before.Clear();
            var jobs = new List<(TerrainComp compiler, ZPackage package)>();
            foreach (Heightmap map in TempMaps)
            {
                ZPackage package = Pack(map, center, radius, out List<int> heightIndices, out List<int> paintIndices);
                if (package == null)
                {
                    continue;
                }
                TerrainComp compiler = map.GetAndCreateTerrainCompiler();
                // A map without a ready compiler gets neither a snapshot nor a package.
                if (compiler == null || !compiler.m_initialized)
                {
                    continue;
                }
                // Built from the indices Pack returned, so the snapshot covers exactly the
                // vertices and texels this batch touches.
                before.Add(TerrainSnapshot.Capture(compiler, heightIndices, paintIndices));
                jobs.Add((compiler, package));
            }

            // Every snapshot is taken before the first RPC is invoked, so none of them reflects
            // this batch.
            bool anySent = false;
            foreach ((TerrainComp compiler, ZPackage package) in jobs)
            {
                anySent |= TerrainRpc.Send(compiler, package);
            }
            // True if at least one package was handed to the network view. False when no map
            // received edits or no view was valid.
            return anySent;
        }

        /// <summary>
        /// Returns null when no edit lands on this map. On that path Send skips the map, and the
        /// out lists are left unused.
        /// </summary>
        private ZPackage Pack(Heightmap map, Vector3 center, float radius,
                              out List<int> heightIndices, out List<int> paintIndices)
        {
            int width = map.m_width;
            // The vertex grid has width+1 points per row. With width 64 the stride is 65, and
            // vertex (3,2) gets index 2*65+3 = 133.
            int stride = width + 1;

            // Height edits are touched as vertices, one point each.
            heightIndices = new List<int>();
            var heights = new List<HeightEdit>();
            foreach (HeightEdit edit in _heights)
            {
                map.WorldToVertex(edit.Point, out int x, out int z);
                // Vertex coordinates run from 0 to width inclusive. Points off this map are left
                // for a neighbouring map, which FindHeightmap may also return.
                if (x < 0 || z < 0 || x > width || z > width)
                {
                    continue;
                }
                // The index and the edit are added together, so heightIndices[i] always pairs with
                // heights[i] when the package is written.
                heightIndices.Add((z * stride) + x);
                heights.Add(edit);
            }

            // Paint is applied once per texel.
            float size = width * map.m_scale;
            float texel = size / stride;
            Vector3 terrainMin = map.transform.position - new Vector3(size / 2f, 0f, size / 2f);
            paintIndices = new List<int>();
            var paints = new List<Color>();
            foreach (PaintEdit paint in _paints)
            {
                Rect box = paint.Bounds;
                // The bounds are shifted to offsets from the map's corner before they are turned
                // into texel columns and rows. A box beyond the map gives first > last, and the
                // loops do not run.
                TexelRange(box.xMin - terrainMin.x, box.xMax - terrainMin.x, texel, width, out int firstX, out int lastX);
                TexelRange(box.yMin - terrainMin.z, box.yMax - terrainMin.z, texel, width, out int firstZ, out int lastZ);
                for (int z = firstZ; z <= lastZ; z++)
                {
                    for (int x = firstX; x <= lastX; x++)
                    {
                        // Center of the texel in world space.
                        Vector2 point = new Vector2(terrainMin.x + ((x + 0.5f) * texel),
                                                    terrainMin.z + ((z + 0.5f) * texel));
                        // The bounds only narrow the search. This test decides membership for
                        // rotated quads. When quads overlap, one index is written twice, and the
                        // owner applies the entries in order, so the later paint wins.
                        if (!paint.Contains(point))
                        {
                            continue;
                        }
                        paintIndices.Add((z * stride) + x);
                        paints.Add(paint.Color);
                    }
                }
            }

            if (heights.Count == 0 && paints.Count == 0)
            {
                return null;
            }

            // Written in exactly the order TerrainRpc.OnEdit reads. Changing one side means
            // changing the other and raising TerrainRpc.Version.
            var package = new ZPackage();
            package.Write(TerrainRpc.Version);
            package.Write(center);
            package.Write(radius);
            package.Write(heights.Count);
            for (int i = 0; i < heights.Count; i++)
            {
                package.Write(heightIndices[i]);
                package.Write((byte)heights[i].Mode);
                package.Write(heights[i].Value);
                package.Write(heights[i].Weight);
            }
            package.Write(paints.Count);
            for (int i = 0; i < paints.Count; i++)
            {
                package.Write(paintIndices[i]);
                package.Write(paints[i].r);
                package.Write(paints[i].g);
                package.Write(paints[i].b);
            }
            return package;
        }

        /// <summary>
        /// Texels whose centers fall in [from, to): the seam between two adjacent quads is
        /// covered exactly once rather than once by each side.
        /// </summary>
        private static void TexelRange(float from, float to, float texel, int width, out int first, out int last)
        {
            // With texel 1, from 2.0 gives ceil(1.4999) = 2, and to 4.0 gives ceil(3.4999) - 1 =
            // 3. That selects texels 2 and 3, with centers 2.5 and 3.5. Texel 4, centered at 4.5,
            // is left to the next quad. Results are clamped to 0..width.
            first = Mathf.Max(0, Mathf.CeilToInt((from / texel) - 0.5f - 0.0001f));
            last = Mathf.Min(width, Mathf.CeilToInt((to / texel) - 0.5f - 0.0001f) - 1);
        }
    }
}
