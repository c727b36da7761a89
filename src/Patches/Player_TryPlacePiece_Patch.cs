/*
 * Gives AreaTool the first chance at every placement. When it handles one, the original method is
 * skipped and AreaTool's outcome is returned.
 */
using BetterHoe.Terrain;
using HarmonyLib;

namespace BetterHoe.Patches;

[HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
internal static class Player_TryPlacePiece_Patch
{
    /// <summary>Changes the ground instead of placing a piece while a hoe terrain tool is in the player's hands.</summary>
    [HarmonyPrefix]
    static bool Prefix(Player __instance, Piece piece, ref bool __result)
    {
        if (!AreaTool.TryPlace(__instance, piece, out var placed)) return true;

        __result = placed;
        return false;
    }
}
