using UnityEngine;

namespace BetterHoe.Terrain;

/// <summary>
/// Terrain heights read at exact grid points from Valheim's heightmaps.
/// </summary>
internal static class TerrainHeights
{
    /// <summary>
    /// The world height at a grid point, or nothing if the point is on no
    /// terrain map. The second value is that height without the level and
    /// smoothing changes the terrain compiler holds for the vertex.
    /// </summary>
    public static bool TryGet(int x, int z, out float height, out float natural)
    {
        var point = new Vector3(x, 0f, z);
        var map = Heightmap.FindHeightmap(point);
        if (map == null) { height = 0f; natural = 0f; return false; }

        map.WorldToVertex(point, out var vx, out var vz);
        height = map.GetHeight(vx, vz) + map.transform.position.y;
        natural = height;
        var compiler = TerrainComp.FindTerrainCompiler(map.transform.position);
        if (compiler != null && compiler.m_initialized)
        {
            var i = vz * compiler.m_pitch + vx;
            if (i >= 0 && i < compiler.m_levelDelta.Length)
                natural -= compiler.m_levelDelta[i] + compiler.m_smoothDelta[i];
        }
        return true;
    }

    /// <summary>
    /// The ground height the zone system gives at a world point, or the
    /// fallback where it gives none.
    /// </summary>
    public static float GroundAt(float x, float z, float fallback)
    {
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z), out var ground))
            return ground;
        return fallback;
    }

    /// <summary>The grid point's height, or the fallback where there is none.</summary>
    public static float Get(int x, int z, float fallback) =>
        TryGet(x, z, out var height, out _) ? height : fallback;
}
