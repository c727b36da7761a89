using System.Collections.Generic;
using System.Linq;
using BetterHoe.Terrain;
using UnityEngine;

namespace BetterHoe.History
{
    /// <summary>
    /// The earlier values of chosen height and paint vertices in one terrain compiler, found again
    /// by position.
    /// </summary>
    internal sealed class TerrainSnapshot
    {
        /// <summary>
        /// The compiler is looked up again by this position, because the original instance may be
        /// gone by the time of the restore.
        /// </summary>
        private Vector3 _position;
        private int[] _heightIndices;
        private bool[] _heightModified;
        private float[] _levelDelta;
        private float[] _smoothDelta;
        private int[] _paintIndices;
        private bool[] _paintModified;
        private Color[] _paint;

        /// <summary>
        /// The indices point into the compiler's arrays; every stored array runs parallel to its
        /// index list.
        /// </summary>
        public static TerrainSnapshot Capture(TerrainComp compiler, IList<int> heightIndices, IList<int> paintIndices)
        {
            var result = new TerrainSnapshot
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
                result._heightModified[i] = compiler.m_modifiedHeight[index];
                result._levelDelta[i] = compiler.m_levelDelta[index];
                result._smoothDelta[i] = compiler.m_smoothDelta[index];
            }
            result._paintModified = new bool[paintIndices.Count];
            result._paint = new Color[paintIndices.Count];
            for (var i = 0; i < paintIndices.Count; i++)
            {
                var index = paintIndices[i];
                result._paintModified[i] = compiler.m_modifiedPaint[index];
                result._paint[i] = compiler.m_paintMask[index];
            }

            return result;
        }

        // Returns the compiler at the recorded position, or null if there is no live one.
        public TerrainComp FindCompiler()
        {
            var compiler = TerrainComp.FindTerrainCompiler(_position);
            // Only initialized compilers with a valid network view count.
            return compiler != null && compiler.m_initialized && compiler.m_nview != null && compiler.m_nview.IsValid() ? compiler : null;
        }

        // Captures the current state of the same vertices, so the restore can itself be reverted.
        public TerrainSnapshot CaptureCurrent(TerrainComp compiler) => Capture(compiler, _heightIndices, _paintIndices);

        public void Restore(TerrainComp compiler, Vector3 center, float radius)
        {
            // The layout is: version 1, centre, radius, height count, then index, flag, level and
            // smooth per vertex; paint count, then index, flag, r, g, b, a. This order must stay
            // fixed.
            var package = new ZPackage();
            package.Write(1);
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
            TerrainRpc.SendRestore(compiler, package);
        }
    }
}
