using BetterHoe.UI;
using HarmonyLib;

namespace BetterHoe.Patches
{
    [HarmonyPatch(typeof(KeyHints), nameof(KeyHints.UpdateHints))]
    internal static class KeyHints_UpdateHints_Patch
    {
        /// <summary>
        /// Runs after vanilla, so the hoe hints are applied on top of the vanilla ones.
        /// </summary>
        private static void Postfix(KeyHints __instance) => HoeKeyHints.AfterUpdateHints(__instance);
    }
}
