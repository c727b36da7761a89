using BetterHoe.Terrain;
using HarmonyLib;

namespace BetterHoe.Patches
{
    [HarmonyPatch(typeof(TerrainComp), nameof(TerrainComp.Awake))]
    internal static class TerrainComp_Awake_Patch
    {
        /// <summary>
        /// Every compiler registers as it wakes, so restores can target any loaded one.
        /// </summary>
        private static void Postfix(TerrainComp __instance) => TerrainRpc.Register(__instance);
    }
}
