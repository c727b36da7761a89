/*
 * Hooks each terrain compiler as it wakes, so TerrainRpc can register its remote calls on it.
 */
using BetterHoe.Terrain;
using HarmonyLib;

namespace BetterHoe.Patches;

[HarmonyPatch(typeof(TerrainComp), "Awake")]
internal static class TerrainComp_Awake_Patch
{
    /// <summary>Registers the mod's remote calls on each terrain compiler.</summary>
    [HarmonyPostfix]
    static void Postfix(TerrainComp __instance) => TerrainRpc.Register(__instance);
}
