using System.Collections.Generic;
using UnityEngine;

namespace BetterHoe.Terrain;

/// <summary>
/// The region chosen to shape, as union of unit grid cells; a cell is its south
/// west corner, at min + 0.5. A union is what lets the region grow: marking
/// again adds cells to what is already chosen. Each change is a version.
/// </summary>
internal static class MarkedRegion
{
    private static readonly HashSet<(int X, int Z)> Cells = new();
    private static readonly HashSet<(int X, int Z)> Previous = new();

    /// <summary>Changes with the cells of the region; never returns to an old value.</summary>
    public static int Version { get; private set; }

    public static bool IsEmpty => Cells.Count == 0;
    public static bool CanRestore => Cells.Count == 0 && Previous.Count > 0;
    public static int CellCount => Cells.Count;
    public static Area Bounds => new(_minX, _minZ, _maxX - _minX, _maxZ - _minZ);

    private static int _minX, _minZ, _maxX, _maxZ;

    public static bool Contains(int x, int z) => Cells.Contains((x, z));

    /// <summary>
    /// How much of <paramref name="area"/> fits: the part that keeps the whole
    /// region within <paramref name="maxSize"/> cells on each axis. Null if
    /// nothing of it fits.
    /// </summary>
    public static Area? AllowedPart(Area area, int maxSize)
    {
        if (ClipAxis(area.MinX, area.MaxX, _minX, _maxX, maxSize, out var minX, out var maxX)
            && ClipAxis(area.MinZ, area.MaxZ, _minZ, _maxZ, maxSize, out var minZ, out var maxZ))
            return new Area(minX, minZ, maxX - minX, maxZ - minZ);
        return null;
    }

    private static bool ClipAxis(int from, int to, int regionMin, int regionMax,
        int maxSize, out int min, out int max)
    {
        if (IsEmpty)
        {
            min = from;
            max = Mathf.Min(to, from + maxSize);
            return max > min;
        }
        min = Mathf.Max(from, regionMax - maxSize);
        max = Mathf.Min(to, regionMin + maxSize);
        if (Mathf.Max(max, regionMax) - Mathf.Min(min, regionMin) > maxSize)
            max = Mathf.Min(max, Mathf.Min(min, regionMin) + maxSize);
        return max > min;
    }

    /// <summary>
    /// Chooses cells, subject to <see cref="AllowedPart"/>. Returns whether all
    /// of it was kept.
    /// </summary>
    public static bool Mark(Area area, int maxSize)
    {
        var allowed = AllowedPart(area, maxSize);
        if (allowed is not { } part) return false;
        var changed = false;
        for (int x = part.MinX; x < part.MaxX; x++)
            for (int z = part.MinZ; z < part.MaxZ; z++)
                changed |= Cells.Add((x, z));
        if (changed) { RecalculateBounds(); Version++; }
        return part.Equals(area);
    }

    /// <summary>Takes the cells back out of the region; returns how many were removed.</summary>
    public static int Unmark(Area area)
    {
        var removed = 0;
        for (int x = area.MinX; x < area.MaxX; x++)
            for (int z = area.MinZ; z < area.MaxZ; z++)
                if (Cells.Remove((x, z))) removed++;
        if (removed > 0) { RecalculateBounds(); Version++; }
        return removed;
    }

    /// <summary>
    /// Remembers the region, so it can be restored, then empties it.
    /// </summary>
    public static void Clear()
    {
        if (Cells.Count == 0) return;
        Previous.Clear();
        Previous.UnionWith(Cells);
        Cells.Clear();
        Version++;
    }

    /// <summary>
    /// Brings back the remembered region, or does nothing (returns 0) if
    /// there is nothing to restore. Returns the number of cells marked.
    /// </summary>
    public static int Restore()
    {
        if (!CanRestore) return 0;
        Cells.UnionWith(Previous);
        RecalculateBounds();
        Version++;
        return Cells.Count;
    }

    /// <summary>Forgets the remembered region and the chosen cells.</summary>
    public static void Reset()
    {
        Previous.Clear();
        if (Cells.Count == 0) return;
        Cells.Clear();
        Version++;
    }

    /// <summary>
    /// Every grid corner a chosen cell touches, each once.
    /// </summary>
    public static List<(int X, int Z)> Vertices()
    {
        var corners = new HashSet<(int X, int Z)>();
        foreach (var (x, z) in Cells)
        {
            corners.Add((x, z));
            corners.Add((x + 1, z));
            corners.Add((x, z + 1));
            corners.Add((x + 1, z + 1));
        }
        return new List<(int X, int Z)>(corners);
    }

    /// <summary>
    /// The region as horizontal strips of consecutive cells, row by row.
    /// </summary>
    public static List<Area> Rows()
    {
        var result = new List<Area>();
        for (int z = _minZ; z < _maxZ; z++)
        {
            var start = int.MinValue;
            for (int x = _minX; x <= _maxX; x++)
            {
                // Stepping one past the last column closes a strip that reaches the edge.
                var hit = x < _maxX && Cells.Contains((x, z));
                if (hit && start == int.MinValue) start = x;
                else if (!hit && start != int.MinValue)
                {
                    result.Add(new Area(start, z, x - start, 1));
                    start = int.MinValue;
                }
            }
        }
        return result;
    }

    private static void RecalculateBounds()
    {
        var first = true;
        foreach (var (x, z) in Cells)
        {
            if (first)
            {
                _minX = x; _minZ = z; _maxX = x + 1; _maxZ = z + 1;
                first = false;
            }
            else
            {
                _minX = Mathf.Min(_minX, x);
                _minZ = Mathf.Min(_minZ, z);
                _maxX = Mathf.Max(_maxX, x + 1);
                _maxZ = Mathf.Max(_maxZ, z + 1);
            }
        }
    }
}
