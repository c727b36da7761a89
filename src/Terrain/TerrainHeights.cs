/*
 * Reads terrain heights at world points. TryGet and Get sample the heightmap vertex nearest a
 * point. GroundAt asks the zone system instead. Each reports failure or returns the caller's
 * fallback when there is no terrain to read.
 */
using UnityEngine;

namespace BetterHoe.Terrain
{
    internal static class TerrainHeights
    {
        /// <summary>
        /// Terrain height in world space at the vertex nearest a point.
        /// <paramref name="natural"/> is that height without the terrain compiler's level and
        /// smooth deltas.
        /// </summary>
        public static bool TryGet(int x, int z, out float height, out float natural)
        {
            // The coordinates are whole world units, since the parameters are ints.
            Vector3 point = new Vector3(x, 0f, z);
            Heightmap map = Heightmap.FindHeightmap(point);
            if (map == null)
            {
                height = 0f;
                natural = 0f;
                return false;
            }
            map.WorldToVertex(point, out int vx, out int vz);
            // GetHeight is relative to the map, so the map's world y is added.
            height = map.GetHeight(vx, vz) + map.transform.position.y;
            natural = height;

            TerrainComp compiler = TerrainComp.FindTerrainCompiler(map.transform.position);
            if (compiler != null && compiler.m_initialized)
            {
                // Row length is the compiler's pitch. An index outside the delta arrays leaves
                // natural equal to height.
                int index = (vz * compiler.m_pitch) + vx;
                if (index >= 0 && index < compiler.m_levelDelta.Length)
                {
                    natural -= compiler.m_levelDelta[index] + compiler.m_smoothDelta[index];
                }
            }
            return true;
        }

        /// <summary>Ground height beneath a point.</summary>
        public static float GroundAt(float x, float z, float fallback)
        {
            // Returns the fallback when there is no zone system yet, or when it reports no ground
            // at that spot.
            if (ZoneSystem.instance != null
                && ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z), out float height))
            {
                return height;
            }
            return fallback;
        }

        public static float Get(int x, int z, float fallback)
        {
            return TryGet(x, z, out float height, out _) ? height : fallback;
        }
    }
}
