/*
 * Reports no scroll-wheel movement to the game while an area tool is active and any modifier is
 * held.
 */
using System.Reflection;
using BetterHoe.Core;
using BetterHoe.Terrain;
using HarmonyLib;
using UnityEngine;

namespace BetterHoe.Patches;

[HarmonyPatch]
internal static class ZInput_GetMouseScrollWheel_Patch
{
    static MethodInfo TargetMethod() => AccessTools.Method(typeof(ZInput), "GetMouseScrollWheel");
    /// <summary>
    /// When the method cannot be found, Prepare returns false and Harmony skips this patch instead
    /// of failing.
    /// </summary>
    static bool Prepare() => TargetMethod() != null;

#pragma warning disable 618
    [HarmonyPostfix]
    static void Postfix(ref float __result)
    {
        if (AreaTool.Active && Keys.AnyModifier)
            __result = 0;
    }
#pragma warning restore 618
}
