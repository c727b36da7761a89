/*
 * Keeps one growing set of marked grid cells in static state. Mark and MarkCells add rectangles or
 * arbitrary shapes after AllowedPart crops them so the set spans at most maxSize on each axis;
 * Unmark and UnmarkCells remove cells. Every real change recomputes the bounding rectangle and
 * bumps Version. Clear moves the emptied set to Previous for Restore, while Reset forgets both.
 * Vertices and Rows read the set back as grid corners or as horizontal runs.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BetterHoe.Terrain
{
    /// <summary>
    /// One collector Area that grows instead of being replaced.
    /// Each new Mark is added to the saved selection when it stays within the size limit,
    /// and the accepted part is cropped on a cell line when it does not.
    /// </summary>
    internal static class MarkedRegion
    {
        /// <summary>
        /// Bounding rectangle of Cells with exclusive maxima, rewritten by RecalculateBounds after
        /// each add or remove.
        /// </summary>
        private static int _minX;
        private static int _minZ;
        private static int _maxX;
        private static int _maxZ;

        /// <summary>
        /// Marked cells, each named by its lower corner (x, z).
        /// </summary>
        private static readonly HashSet<(int, int)> Cells = new HashSet<(int, int)>();

        // Last non-empty Area, kept so a cleared one can be brought back (Restore below).
        private static readonly HashSet<(int, int)> Previous = new HashSet<(int, int)>();

        /// <summary>
        /// Rises by one on every call that actually adds or removes cells, so a caller holding an
        /// earlier value can tell the set changed; calls that change nothing leave it alone.
        /// </summary>
        public static int Version { get; private set; }

        public static bool IsEmpty => Cells.Count == 0;

        /// <summary>The current selection is empty but there is one remembered to bring back.</summary>
        public static bool CanRestore => Cells.Count == 0 && Previous.Count > 0;

        public static int CellCount => Cells.Count;

        /// <summary>
        /// The smallest rectangle around the whole collector Area.
        /// </summary>
        public static Area Bounds
        {
            get { return new Area(_minX, _minZ, _maxX - _minX, _maxZ - _minZ); }
        }

        public static bool Contains(int x, int z)
        {
            return Cells.Contains((x, z));
        }

        /// <summary>
        /// The part of a candidate Area that the collector Area accepts within the size limit:
        /// it grows keeping the anchored corner and stops at the limit on the far side.
        /// Null when nothing of it is accepted.
        /// </summary>
        public static Area? AllowedPart(Area area, int maxSize)
        {
            // The axes are clipped independently, and both must keep a non-empty interval or
            // nothing is accepted.
            if (!ClipAxis(area.MinX, area.MaxX, _minX, _maxX, maxSize, out int thisX, out int otherX)
                || !ClipAxis(area.MinZ, area.MaxZ, _minZ, _maxZ, maxSize, out int thisZ, out int otherZ))
            {
                return null;
            }
            return new Area(thisX, thisZ, otherX - thisX, otherZ - thisZ);
        }

        private static bool ClipAxis(int from, int to, int regionMin, int regionMax, int maxSize, out int min, out int max)
        {
            // With nothing marked, the candidate keeps its low edge and is cut to maxSize: from 0
            // to 100 with maxSize 64 gives 0..64.
            if (IsEmpty)
            {
                min = from;
                max = Mathf.Min(to, from + maxSize);
                return max > min;
            }

            // The candidate may reach at most maxSize beyond the opposite edge of the current
            // region. With region 0..64 and maxSize 128, candidate 100..200 becomes 100..128.
            // Candidate 300..400 gives min 300 above max 128 and is refused.
            min = Mathf.Max(from, regionMax - maxSize);
            max = Mathf.Min(to, regionMin + maxSize);
            // An interval that reaches the size limit on one side keeps its anchored side on the other.
            if (Mathf.Max(max, regionMax) - Mathf.Min(min, regionMin) > maxSize)
            {
                // Example: region 0..64, maxSize 100 and candidate -50..150 give min -36 and max
                // 100, spanning 136 together with the region. Max is cut to -36 + 100 = 64, so the
                // low-side growth is kept and the far side dropped.
                max = Mathf.Min(max, Mathf.Min(min, regionMin) + maxSize);
            }

            return max > min;
        }

        /// <summary>
        /// Add the cells of a rectangle, kept within the size limit.
        /// Returns true when the whole rectangle was accepted.
        /// </summary>
        public static bool Mark(Area area, int maxSize)
        {
            Area? allowed = AllowedPart(area, maxSize);
            if (!allowed.HasValue)
            {
                return false;
            }
            Area part = allowed.Value;
            bool changed = false;
            for (int x = part.MinX; x < part.MaxX; x++)
            {
                for (int z = part.MinZ; z < part.MaxZ; z++)
                {
                    changed |= Cells.Add((x, z));
                }
            }
            // Bounds and Version change only when at least one cell was new.
            if (changed)
            {
                RecalculateBounds();
                Version++;
            }
            // True means nothing was cropped, even if every cell was already marked.
            return part.Equals(area);
        }

        /// <summary>
        /// Add the cells of an arbitrary shape (not necessarily rectangular). The size limit is
        /// checked on the bounding box of the added shape; cells outside the accepted part of
        /// that box are skipped. Returns how many cells were added.
        /// </summary>
        public static int MarkCells(ICollection<(int x, int z)> cells, int maxSize, out bool fits)
        {
            fits = true;
            if (cells.Count == 0)
            {
                return 0;
            }
            // Bounding box with exclusive ends: cells (2, 3) and (5, 3) give an Area at (2, 3) of
            // size 4 by 1.
            int bx = int.MaxValue, bz = int.MaxValue, bxEnd = int.MinValue, bzEnd = int.MinValue;
            foreach ((int x, int z) in cells)
            {
                bx = Mathf.Min(bx, x);
                bz = Mathf.Min(bz, z);
                bxEnd = Mathf.Max(bxEnd, x + 1);
                bzEnd = Mathf.Max(bzEnd, z + 1);
            }
            Area bounds = new Area(bx, bz, bxEnd - bx, bzEnd - bz);
            Area? allowed = AllowedPart(bounds, maxSize);
            // fits is false both when the box was cropped and when nothing was accepted. The
            // return value counts only newly marked cells.
            fits = allowed.HasValue && allowed.Value.Equals(bounds);
            if (!allowed.HasValue)
            {
                return 0;
            }
            Area part = allowed.Value;
            int added = 0;
            foreach ((int x, int z) in cells)
            {
                // Only cells inside the accepted box are kept, so a cropped shape is cut on a
                // straight cell line.
                if (x < part.MinX || x >= part.MaxX || z < part.MinZ || z >= part.MaxZ)
                {
                    continue;
                }
                if (Cells.Add((x, z)))
                {
                    added++;
                }
            }
            if (added > 0)
            {
                RecalculateBounds();
                Version++;
            }
            return added;
        }

        /// <summary>Remove an arbitrary set of cells from the collector Area, returns how many were actually there.</summary>
        public static int UnmarkCells(IEnumerable<(int x, int z)> cells)
        {
            int removed = 0;
            foreach ((int x, int z) in cells)
            {
                if (Cells.Remove((x, z)))
                {
                    removed++;
                }
            }
            if (removed > 0)
            {
                RecalculateBounds();
                Version++;
            }
            return removed;
        }

        /// <summary>Remove a rectangle from the collector area. Returns how many cells were unmarked.</summary>
        public static int Unmark(Area area)
        {
            // Cells of the rectangle that were not marked are ignored and not counted.
            int removed = 0;
            for (int x = area.MinX; x < area.MaxX; x++)
            {
                for (int z = area.MinZ; z < area.MaxZ; z++)
                {
                    if (Cells.Remove((x, z)))
                    {
                        removed++;
                    }
                }
            }
            if (removed > 0)
            {
                RecalculateBounds();
                Version++;
            }
            return removed;
        }

        /// <summary>Empty the whole model, keeping the emptied selection so it can be brought back (see Restore).</summary>
        public static void Clear()
        {
            // Previous is replaced only when there is something to clear, so clearing an already
            // empty set keeps the earlier remembered selection.
            if (Cells.Count > 0)
            {
                Previous.Clear();
                Previous.UnionWith(Cells);
                Cells.Clear();
                Version++;
            }
        }

        /// <summary>
        /// Bring back the selection that has just been emptied with Clear, exactly as it was
        /// before the clear. Only possible when nothing is currently selected.
        /// Returns how many cells were restored (0 when there was nothing to restore).
        /// </summary>
        public static int Restore()
        {
            if (!CanRestore)
            {
                return 0;
            }
            // Previous stays intact, so the same selection can be cleared and restored again.
            Cells.UnionWith(Previous);
            RecalculateBounds();
            Version++;
            return Cells.Count;
        }

        /// <summary>
        /// Forget the remembered selection and empty the current one.
        /// </summary>
        public static void Reset()
        {
            Previous.Clear();
            if (Cells.Count > 0)
            {
                Cells.Clear();
                Version++;
            }
        }

        /// <summary>The grid vertices (lines) bounding every cell in the model.</summary>
        public static List<(int, int)> Vertices()
        {
            // Neighbouring cells share corners; the set keeps each once, and the list follows the
            // set's order, not the grid's.
            HashSet<(int, int)> result = new HashSet<(int, int)>();
            foreach ((int x, int z) in Cells)
            {
                result.Add((x, z));
                result.Add((x + 1, z));
                result.Add((x, z + 1));
                result.Add((x + 1, z + 1));
            }
            return result.ToList();
        }

        /// <summary>
        /// The contiguous runs of cells each grid row holds, in order, left to right, bottom to top.
        /// Each entry is a 1-tall Area segment.
        /// </summary>
        public static List<Area> Rows()
        {
            List<Area> rows = new List<Area>();
            for (int z = _minZ; z < _maxZ; z++)
            {
                // Start of the run currently being extended, or int.MinValue when none.
                int runStart = int.MinValue;
                // Runs to _maxX inclusive, with that column treated as empty, so a run touching
                // the right edge is still closed. Cells at x 2, 3 and 5 in one row give runs (2,
                // z, 2, 1) and (5, z, 1, 1).
                for (int x = _minX; x <= _maxX; x++)
                {
                    bool hasCell = x < _maxX && Cells.Contains((x, z));
                    if (hasCell && runStart == int.MinValue)
                    {
                        runStart = x;
                    }
                    else if (!hasCell && runStart != int.MinValue)
                    {
                        rows.Add(new Area(runStart, z, x - runStart, 1));
                        runStart = int.MinValue;
                    }
                }
            }
            return rows;
        }

        private static void RecalculateBounds()
        {
            // Scans every cell, so each change costs time in proportion to the set size; the first
            // cell seeds the bounds.
            bool first = true;
            foreach ((int x, int z) in Cells)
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
}
