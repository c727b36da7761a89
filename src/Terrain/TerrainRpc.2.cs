using UnityEngine;
using Logger = Jotunn.Logger;

namespace BetterHoe.Terrain;

/// <summary>
/// Sends terrain edits and restores to the network view of the terrain
/// compiler that covers them, and applies what arrives on that view's owner.
/// Packages carry vertex and texel indices with the values to apply; the
/// owner clamps each level change to <see cref="MaxLevelDelta"/>.
/// Delivery is best effort: the caller is answered with whether it could
/// send, not with the outcome.
/// </summary>
internal static class TerrainRpc
{
    /// <summary>Bumped when the package layout changes; mismatches are refused.</summary>
    public const int Version = 1;

    private const string EditRpc = "BetterHoe_Edit";
    private const string RestoreRpc = "BetterHoe_Restore";

    /// <summary>The most a vertex's level may be raised or lowered, in metres.</summary>
    public const float MaxLevelDelta = 8f;

    /// <summary>Registers the edit and restore handlers once the compiler is ready.</summary>
    public static void Register(TerrainComp compiler)
    {
        if (compiler.m_nview == null || !compiler.m_initialized) return;
        compiler.m_nview.Register<ZPackage>(EditRpc, (_, package) => OnEdit(compiler, package));
        compiler.m_nview.Register<ZPackage>(RestoreRpc, (_, package) => OnRestore(compiler, package));
    }

    /// <summary>
    /// Sends an earlier snapshot to the owner of the terrain around it.
    /// False if there is no valid network view to reach it on.
    /// </summary>
    public static bool SendRestore(TerrainComp compiler, ZPackage package)
    {
        if (compiler.m_nview == null || !compiler.m_nview.IsValid()) return false;
        compiler.m_nview.InvokeRPC(RestoreRpc, package);
        return true;
    }

    /// <summary>
    /// Puts back what an earlier snapshot held on each vertex and texel it
    /// names, then finishes as for an edit.
    /// </summary>
    private static void OnRestore(TerrainComp compiler, ZPackage package)
    {
        if (compiler == null || !compiler.m_initialized) return;
        if (!compiler.m_nview.IsValid() || !compiler.m_nview.IsOwner()) return;

        var version = package.ReadInt();
        if (version != Version)
        {
            Logger.LogWarning($"Ignoring a terrain restore with version {version}; this client uses version {Version}.");
            return;
        }

        var center = package.ReadVector3();
        var radius = package.ReadSingle();

        var heightCount = package.ReadInt();
        for (int i = 0; i < heightCount; i++)
        {
            var index = package.ReadInt();
            var modified = package.ReadBool();
            var level = package.ReadSingle();
            var smooth = package.ReadSingle();
            if (index < 0 || index >= compiler.m_modifiedHeight.Length) continue;
            compiler.m_modifiedHeight[index] = modified;
            compiler.m_levelDelta[index] = level;
            compiler.m_smoothDelta[index] = smooth;
        }

        var paintCount = package.ReadInt();
        for (int i = 0; i < paintCount; i++)
        {
            var index = package.ReadInt();
            var modified = package.ReadBool();
            var color = new Color(package.ReadSingle(), package.ReadSingle(),
                package.ReadSingle(), package.ReadSingle());
            if (index < 0 || index >= compiler.m_paintMask.Length) continue;
            compiler.m_modifiedPaint[index] = modified;
            compiler.m_paintMask[index] = color;
        }

        Finish(compiler, center, radius, heightCount == 0);
    }

    /// <summary>
    /// Asks the owner of the compiler's network view to apply the package,
    /// returning whether there was a valid view to ask — not whether the
    /// package arrived.
    /// </summary>
    public static bool Send(TerrainComp compiler, ZPackage package)
    {
        if (compiler.m_nview == null || !compiler.m_nview.IsValid()) return false;
        compiler.m_nview.InvokeRPC(EditRpc, package);
        return true;
    }

    private static void OnEdit(TerrainComp compiler, ZPackage package)
    {
        if (compiler == null || !compiler.m_initialized) return;
        if (!compiler.m_nview.IsValid() || !compiler.m_nview.IsOwner()) return;

        var version = package.ReadInt();
        if (version != Version)
        {
            Logger.LogWarning($"Ignoring a terrain edit with version {version}; this client uses version {Version}.");
            return;
        }

        var center = package.ReadVector3();
        var radius = package.ReadSingle();
        var mapOriginY = compiler.transform.position.y;
        var pitch = compiler.m_pitch;
        var map = compiler.m_hmap;

        var heightCount = package.ReadInt();
        for (int i = 0; i < heightCount; i++)
        {
            var index = package.ReadInt();
            var mode = (HeightMode)package.ReadByte();
            var value = package.ReadSingle();
            var weight = package.ReadSingle();
            // The indices were computed on a compiler of the same grid; an
            // index outside this one is left alone.
            if (index < 0 || index >= compiler.m_modifiedHeight.Length) continue;
            if (mode == HeightMode.Reset)
            {
                compiler.m_levelDelta[index] = 0f;
                compiler.m_smoothDelta[index] = 0f;
                compiler.m_modifiedHeight[index] = false;
                continue;
            }
            var current = map.GetHeight(index % pitch, index / pitch);
            var desired = mode == HeightMode.Add ? current + value : Mathf.Lerp(current, value - mapOriginY, Mathf.Clamp01(weight));
            // The vertex's smoothing is folded into its level, so the new
            // height is held by the level alone.
            var delta = desired - current + compiler.m_smoothDelta[index];
            compiler.m_smoothDelta[index] = 0f;
            compiler.m_levelDelta[index] = Mathf.Clamp(compiler.m_levelDelta[index] + delta, -MaxLevelDelta, MaxLevelDelta);
            compiler.m_modifiedHeight[index] = true;
        }

        var paintCount = package.ReadInt();
        for (int i = 0; i < paintCount; i++)
        {
            var index = package.ReadInt();
            var r = package.ReadSingle();
            var g = package.ReadSingle();
            var b = package.ReadSingle();
            if (index < 0 || index >= compiler.m_paintMask.Length) continue;
            var color = compiler.m_paintMask[index];
            color.r = r;
            color.g = g;
            color.b = b;
            compiler.m_paintMask[index] = color;
            compiler.m_modifiedPaint[index] = true;
        }

        Finish(compiler, center, radius, heightCount == 0);
    }

    /// <summary>
    /// Records the operation, saves the compiler, refreshes the heightmap and
    /// resets the grass around the edit.
    /// </summary>
    private static void Finish(TerrainComp compiler, Vector3 center, float radius, bool paintOnly)
    {
        compiler.m_operations++;
        compiler.m_lastOpPoint = center;
        compiler.m_lastOpRadius = radius;
        compiler.Save(false);
        compiler.m_hmap.Poke(1, paintOnly);
        if (ClutterSystem.instance != null)
            ClutterSystem.instance.ResetGrass(center, radius);
    }
}
