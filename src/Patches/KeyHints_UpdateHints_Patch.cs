/*
 * After the game refreshes its key hints, passes the hints object on to HoeKeyHints.
 */
using BetterHoe.Core;
using BetterHoe.UI;
using HarmonyLib;

namespace BetterHoe.Patches;

[HarmonyPatch(typeof(KeyHints), nameof(KeyHints.UpdateHints))]
[Feature(Feature)]
internal static class KeyHints_UpdateHints_Patch
{
    public const string Feature = "Key hints";

    [HarmonyPostfix]
    static void Postfix(KeyHints __instance) => HoeKeyHints.AfterUpdateHints(__instance);
}
