/*
 * After the build menu updates its tag buttons, hands that menu to PieceMenuTidy; the patch is
 * tagged with the feature name in its constant.
 */
using BetterHoe.Core;
using BetterHoe.UI;
using HarmonyLib;

namespace BetterHoe.Patches;

[HarmonyPatch(typeof(BuildUi), nameof(BuildUi.UpdateTagButtons))]
[Feature(Feature)]
internal static class BuildUi_UpdateTagButtons_Patch
{
    public const string Feature = "Hoe menu title";

    [HarmonyPostfix]
    static void Postfix(BuildUi __instance) => PieceMenuTidy.AfterUpdateTagButtons(__instance);
}
