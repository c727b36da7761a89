using System.Collections.Generic;
using BetterHoe.Equip;
using HarmonyLib;

namespace BetterHoe.Patches
{
    // Adds the phantom hoe's piece table to the available ones.
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.GetAllPieceTables))]
    internal static class Inventory_GetAllPieceTables_Patch
    {
        private static void Postfix(List<PieceTable> tables)
        {
            // The phantom hoe's table is listed at most once, even if it is already present.
            var table = PhantomHoe.Item?.m_shared?.m_buildPieces;
            if (table != null && !tables.Contains(table))
                tables.Add(table);
        }
    }
}
