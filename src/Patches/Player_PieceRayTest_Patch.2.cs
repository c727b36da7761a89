using BetterHoe.Terrain;
using HarmonyLib;
using UnityEngine;

namespace BetterHoe.Patches
{
    // Records the aimed point for the area tool while one is active.
    [HarmonyPatch(typeof(Player), nameof(Player.PieceRayTest))]
    internal static class Player_PieceRayTest_Patch
    {
        private static void Postfix(Player __instance, bool __result, ref Vector3 point, ref Piece piece, ref Heightmap heightmap)
        {
            // Only when the ray hit something; the flag is true just for bare terrain with no
            // piece hit.
            if (__result && AreaTool.ActiveTool(__instance) != null)
                AreaTool.SetAim(point, heightmap != null && piece == null);
        }
    }
}
