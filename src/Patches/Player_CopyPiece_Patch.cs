/*
 * Stops the player's copy-piece action and reports it as failed while AreaTool says the height is
 * locked for that player.
 */
using BetterHoe.Terrain;
using HarmonyLib;

namespace BetterHoe.Patches;

[HarmonyPatch(typeof(Player), nameof(Player.CopyPiece))]
internal static class Player_CopyPiece_Patch
{
    /// <summary>Skips copying the aimed-at piece while a hoe terrain tool has the height locked.</summary>
    [HarmonyPrefix]
    static bool Prefix(Player __instance, ref bool __result)
    {
        if (!AreaTool.LocksHeight(__instance)) return true;

        __result = false;
        return false;
    }
}
