using BetterHoe.Core;
using BetterHoe.Terrain;
using HarmonyLib;

namespace BetterHoe.Patches
{
    // Skips the build menu input while the area tool blocks it, or while Ctrl or Alt is held with a hoe terrain
    // tool selected.
    [HarmonyPatch(typeof(Player), nameof(Player.UpdateBuildGuiInput))]
    internal static class Player_UpdateBuildGuiInput_Patch
    {
        /// <summary>
        /// Returning false skips vanilla. Blocking applies only to the local player; without Ctrl
        /// and Alt, the modifier rule never blocks.
        /// </summary>
        private static bool Prefix(Player __instance) => (__instance != Player.m_localPlayer || !AreaTool.BlocksMenu) && (!Keys.Ctrl && !Keys.Alt || !AreaTool.HoeTerrainToolSelected(__instance));
    }
}
