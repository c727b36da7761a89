using BetterHoe.Terrain;
using HarmonyLib;

namespace BetterHoe.Patches
{
    // Lets the area tool handle the placement of its own pieces.
    [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
    internal static class Player_TryPlacePiece_Patch
    {
        private static bool Prefix(Player __instance, Piece piece, ref bool __result)
        {
            // When TryPlace declines, vanilla placement runs; otherwise its result replaces
            // vanilla's and vanilla is skipped.
            if (!AreaTool.TryPlace(__instance, piece, out var resultResult))
                return true;
            __result = resultResult;
            return false;
        }
    }
}
