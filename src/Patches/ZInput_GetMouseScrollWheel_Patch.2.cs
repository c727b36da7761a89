using System.Reflection;
using BetterHoe.Core;
using BetterHoe.Terrain;
using HarmonyLib;

namespace BetterHoe.Patches
{
    // Swallows the scroll wheel while the area tool is active and a modifier key is held.
    [HarmonyPatch]
    internal static class ZInput_GetMouseScrollWheel_Patch
    {
        private static MethodInfo TargetMethod() => AccessTools.Method(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel));

        /// <summary>
        /// Harmony skips the patch when the method is not found, instead of failing to load.
        /// </summary>
        private static bool Prepare() => TargetMethod() != null;

        private static void Postfix(ref float __result)
        {
            if (AreaTool.Active && Keys.AnyModifier)
                __result = 0f;
        }
    }
}
