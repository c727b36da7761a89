/*
 * Passes each successful placement ray hit to AreaTool while a terrain tool is active, so other
 * code can use the aim point.
 */
using BetterHoe.Terrain;
using HarmonyLib;
using UnityEngine;

namespace BetterHoe.Patches;

[HarmonyPatch(typeof(Player), nameof(Player.PieceRayTest))]
internal static class Player_PieceRayTest_Patch
{
    /// <summary>Remembers where the player is aiming with a hoe terrain tool, and whether it is bare ground.</summary>
    [HarmonyPostfix]
    static void Postfix(Player __instance, bool __result, ref Vector3 point, ref Vector3 normal, ref Piece piece,
        ref Heightmap heightmap)
    {
        if (!__result || AreaTool.ActiveTool(__instance) == null) return;
        // Bare ground means the ray hit a heightmap and no piece.
        AreaTool.SetAim(point, heightmap != null && piece == null, normal);
    }
}
