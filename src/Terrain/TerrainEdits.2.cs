using System.Collections.Generic;
using BetterHoe.History;
using UnityEngine;

namespace BetterHoe.Terrain;

/// <summary>
/// The changes one swing makes, gathered as world-space points and masks and
/// packed per heightmap into vertex and texel indices. Each affected
/// compiler is snapshotted before the package is sent to it, so the change
/// can be undone.
/// </summary>
internal sealed class TerrainEdits
{
    // Reusable scratch for the heightmaps a batch touches.
    private static readonly List<Heightmap> TempMaps = new();

    private readonly List<HeightEdit> _heights = new();
    private readonly List<PaintEdit> _paints = new();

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

    private readonly struct PaintEdit
    {
        public readonly Vector2[] Corners;
        public readonly Color Color;

        public PaintEdit(Vector2[] corners, Color color)
        {
            Corners = corners;
            Color = color;
        }

        public Rect Bounds
        {
            get
            {
                var min = Corners[0];
                var max = Corners[0];
                foreach (var corner in Corners)
                {
                    min = Vector2.Min(min, corner);
                    max = Vector2.Max(max, corner);
                }
                return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
            }
        }

        public bool Contains(Vector2 point)
        {
            var inside = false;
            var outside = false;
            for (int i = 0; i < Corners.Length; i++)
            {
                var a = Corners[i];
                var b = Corners[(i + 1) % Corners.Length];
                var side = (b.x - a.x) * (point.y - a.y) - (b.y - a.y) * (point.x - a.x);
                inside |= side < -0.0001f;
                outside |= side > 0.0001f;
            }
            return !(inside && outside);
        }
    }

    public bool IsEmpty => _heights.Count == 0 && _paints.Count == 0;

    /// <summary>Sets a vertex's world height, at full or part strength.</summary>
    public void SetHeight(float x, float z, float worldHeight, float weight = 1f) =>
        _heights.Add(new HeightEdit(new Vector3(x, 0f, z), HeightMode.Set, worldHeight, weight));

    /// <summary>Adds to a vertex's height (positive rises, negative lowers).</summary>
    public void AddHeight(float x, float z, float delta) =>
        _heights.Add(new HeightEdit(new Vector3(x, 0f, z), HeightMode.Add, delta, 1f));

    /// <summary>Restores the vertex's natural height.</summary>
    public void ResetHeight(float x, float z) =>
        _heights.Add(new HeightEdit(new Vector3(x, 0f, z), HeightMode.Reset, 0f, 1f));

    /// <summary>
    /// Paints an axis-aligned rectangle of the terrain mask.
    /// </summary>
    public void Paint(float minX, float minZ, float maxX, float maxZ, Color color) =>
        _paints.Add(new PaintEdit(new[]
        {
            new Vector2(minX, minZ), new Vector2(maxX, minZ),
            new Vector2(maxX, maxZ), new Vector2(minX, maxZ),
        }, color));

    /// <summary>
    /// Paints a convex quadrilateral, its corners going around in order, the
    /// way <see cref="RampShape.Corners"/> gives them.
    /// </summary>
    public void Paint(Vector3[] corners, Color color)
    {
        var points = new Vector2[corners.Length];
        for (int i = 0; i < corners.Length; i++)
            points[i] = new Vector2(corners[i].x, corners[i].z);
        _paints.Add(new PaintEdit(points, color));
    }

    /// <summary>
    /// Packs the edits for every heightmap within <paramref name="radius"/> of
    /// <paramref name="center"/>, snapshots into <paramref name="before"/> what
    /// each affected, initialized compiler held, and sends each package to its
    /// compiler. Maps without a ready compiler are skipped. Returns whether
    /// anything was sent.
    /// </summary>
    public bool Send(Vector3 center, float radius, List<TerrainSnapshot> before)
    {
        TempMaps.Clear();
        Heightmap.FindHeightmap(center, radius, TempMaps);
        before.Clear();

        var sends = new List<(TerrainComp, ZPackage)>();
        foreach (var map in TempMaps)
        {
            var package = Pack(map, center, radius, out var indices, out var paintIndices);
            if (package == null) continue;
            var compiler = map.GetAndCreateTerrainCompiler();
            if (compiler == null || !compiler.m_initialized) continue;
            before.Add(TerrainSnapshot.Capture(compiler, indices, paintIndices));
            sends.Add((compiler, package));
        }

        var sent = false;
        foreach (var (compiler, package) in sends)
            sent |= TerrainRpc.Send(compiler, package);
        return sent;
    }

    /// <summary>
    /// Packs the edits that fall on this map: heights by vertex index, paint
    /// by texel index. Returns null if none does. Vertices outside the map
    /// are left out.
    /// </summary>
    private ZPackage Pack(Heightmap map, Vector3 center, float radius,
        out List<int> heightIndices, out List<int> paintIndices)
    {
        var width = map.m_width;
        var pitch = width + 1;

        heightIndices = new List<int>();
        var homeHeights = new List<HeightEdit>();
        foreach (var edit in _heights)
        {
            map.WorldToVertex(edit.Point, out var vx, out var vz);
            if (vx < 0 || vz < 0 || vx > width || vz > width) continue;
            heightIndices.Add(vz * pitch + vx);
            homeHeights.Add(edit);
        }

        var mapSize = width * map.m_scale;
        var texel = mapSize / pitch;
        var origin = map.transform.position - new Vector3(mapSize / 2f, 0f, mapSize / 2f);
        paintIndices = new List<int>();
        var paints = new List<Color>();
        foreach (var stroke in _paints)
        {
            var bounds = stroke.Bounds;
            TexelRange(bounds.xMin - origin.x, bounds.xMax - origin.x, texel, width, out var first, out var last);
            TexelRange(bounds.yMin - origin.z, bounds.yMax - origin.z, texel, width, out var firstZ, out var lastZ);
            for (int a = firstZ; a <= lastZ; a++)
                for (int b = first; b <= last; b++)
                {
                    var point = new Vector2(origin.x + (b + 0.5f) * texel, origin.z + (a + 0.5f) * texel);
                    if (!stroke.Contains(point)) continue;
                    paintIndices.Add(a * pitch + b);
                    paints.Add(stroke.Color);
                }
        }

        if (homeHeights.Count == 0 && paints.Count == 0) return null;
        var package = new ZPackage();
        package.Write(TerrainRpc.Version);
        package.Write(center);
        package.Write(radius);
        package.Write(homeHeights.Count);
        for (int i = 0; i < homeHeights.Count; i++)
        {
            package.Write(heightIndices[i]);
            package.Write((byte)homeHeights[i].Mode);
            package.Write(homeHeights[i].Value);
            package.Write(homeHeights[i].Weight);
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
    /// The range of texels whose centres, at origin + (i + 0.5) * texel, lie
    /// within a range of metres, clamped to 0 and <paramref name="width"/>.
    /// A small epsilon absorbs the float error at exact multiples.
    /// </summary>
    private static void TexelRange(float from, float to, float texel, int width, out int first, out int last)
    {
        const float epsilon = 0.0001f;
        first = Mathf.Max(0, Mathf.CeilToInt(from / texel - 0.5f - epsilon));
        last = Mathf.Min(width, Mathf.CeilToInt(to / texel - 0.5f - epsilon) - 1);
    }
}
