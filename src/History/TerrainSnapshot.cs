/*
 * Records, for chosen vertex indices of one terrain compiler, the height data (modified flag,
 * level delta and smooth delta) and the paint data (modified flag and colour). The compiler's
 * position is kept so the compiler can be found again later. CaptureCurrent reads the same indices
 * as they stand now, which gives the values for the opposite step. Restore writes everything into
 * a ZPackage and passes it to TerrainRpc.SendRestore.
 */
using System.Linq;
using BetterHoe.Terrain;
using UnityEngine;

namespace BetterHoe.History;

/// <summary>
/// The height and paint values of some vertices, enough to make the ground look as it did when the
/// snapshot was taken.
/// </summary>
internal sealed class TerrainSnapshot
{
    /// <summary>
    /// A position is stored rather than the compiler itself, and FindCompiler looks the compiler up
    /// from it when needed.
    /// </summary>
    private Vector3 _position;
    private int[] _heightIndices;
    private bool[] _heightModified;
    private float[] _levelDelta;
    private float[] _smoothDelta;
    private int[] _paintIndices;
    private bool[] _paintModified;
    private Color[] _paint;

    /// <summary>Reads the given values now.</summary>
    public static TerrainSnapshot Capture(TerrainComp compiler, System.Collections.Generic.IList<int> heightIndices,
        System.Collections.Generic.IList<int> paintIndices)
    {
        // The arrays are parallel: entry i of each height array belongs to _heightIndices[i], and
        // likewise for paint. The index lists are copied, so later changes to the caller's lists
        // do not affect the snapshot.
        var snapshot = new TerrainSnapshot
        {
            _position = compiler.transform.position,
            _heightIndices = heightIndices.ToArray(),
            _paintIndices = paintIndices.ToArray(),
            _heightModified = new bool[heightIndices.Count],
            _levelDelta = new float[heightIndices.Count],
            _smoothDelta = new float[heightIndices.Count]
        };
        for (var i = 0; i < heightIndices.Count; i++)
        {
            var index = heightIndices[i];
            snapshot._heightModified[i] = compiler.m_modifiedHeight[index];
            snapshot._levelDelta[i] = compiler.m_levelDelta[index];
            snapshot._smoothDelta[i] = compiler.m_smoothDelta[index];
        }

        snapshot._paintModified = new bool[paintIndices.Count];
        snapshot._paint = new Color[paintIndices.Count];
        for (var i = 0; i < paintIndices.Count; i++)
        {
            var index = paintIndices[i];
            snapshot._paintModified[i] = compiler.m_modifiedPaint[index];
            snapshot._paint[i] = compiler.m_paintMask[index];
        }

        return snapshot;
    }

    /// <summary>The terrain this snapshot came from, or <c>null</c> if it is not loaded and ready.</summary>
    public TerrainComp FindCompiler()
    {
        var compiler = TerrainComp.FindTerrainCompiler(_position);
        // Unity's bool conversion treats a destroyed compiler or view as false. The compiler must
        // also be initialised and have a valid network view.
        return compiler && compiler.m_initialized && compiler.m_nview && compiler.m_nview.IsValid() ? compiler : null;
    }

    /// <summary>The values that would be put back by restoring this snapshot again.</summary>
    public TerrainSnapshot CaptureCurrent(TerrainComp compiler)
    {
        return Capture(compiler, _heightIndices, _paintIndices);
    }

    /// <summary>Puts the values back, and tells the other players about it.</summary>
    public void Restore(TerrainComp compiler, Vector3 center, float radius)
    {
        // The layout is TerrainRpc.Version, then the centre and radius, then a height count with
        // index, flag and two deltas per vertex, then a paint count with index, flag and r, g, b, a
        // per vertex. The reader has to follow this order.
        var package = new ZPackage();
        package.Write(TerrainRpc.Version);
        package.Write(center);
        package.Write(radius);
        package.Write(_heightIndices.Length);
        for (var i = 0; i < _heightIndices.Length; i++)
        {
            package.Write(_heightIndices[i]);
            package.Write(_heightModified[i]);
            package.Write(_levelDelta[i]);
            package.Write(_smoothDelta[i]);
        }

        package.Write(_paintIndices.Length);
        for (var i = 0; i < _paintIndices.Length; i++)
        {
            package.Write(_paintIndices[i]);
            package.Write(_paintModified[i]);
            package.Write(_paint[i].r);
            package.Write(_paint[i].g);
            package.Write(_paint[i].b);
            package.Write(_paint[i].a);
        }
        // Nothing is written to the compiler here; every change goes through
        // TerrainRpc.SendRestore.
        TerrainRpc.SendRestore(compiler, package);
    }
}
