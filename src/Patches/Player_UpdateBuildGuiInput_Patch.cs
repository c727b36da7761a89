/*
 * Lets the build menu handle input only when neither blocking condition holds. Returning false
 * from a Harmony prefix skips the original method.
 */
using BetterHoe.Core;
using BetterHoe.Terrain;
using HarmonyLib;

namespace BetterHoe.Patches;

/// <summary>
/// Skips the build menu's input while the hoe terrain tool blocks it for the local player, or while
/// Ctrl or Alt is held with a hoe terrain tool selected, so those keys only reach the tool.
/// </summary>
[HarmonyPatch(typeof(Player), nameof(Player.UpdateBuildGuiInput))]
internal static class Player_UpdateBuildGuiInput_Patch
{
    [HarmonyPrefix]
    static bool Prefix(Player __instance)
    {
        // Other players are never blocked by BlocksMenu. The modifier check applies to any player
        // who has a hoe terrain tool selected.
        return (__instance != Player.m_localPlayer || !AreaTool.BlocksMenu) &&
               (!(Keys.Ctrl || Keys.Alt) || !AreaTool.HoeTerrainToolSelected(__instance));
    }
}
