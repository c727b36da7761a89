using BetterHoe.UI;
using HarmonyLib;

namespace BetterHoe.Patches
{
    [HarmonyPatch(typeof(BuildUi), nameof(BuildUi.UpdateTagButtons))]
    internal static class BuildUi_UpdateTagButtons_Patch
    {
        /// <summary>
        /// Runs after vanilla has built the tag buttons, so it sees them in their final state.
        /// </summary>
        private static void Postfix(BuildUi __instance) => PieceMenuTidy.AfterUpdateTagButtons(__instance);
    }
}
