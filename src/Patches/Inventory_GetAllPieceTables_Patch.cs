/*
 * After the game gathers the inventory's piece tables, appends the phantom hoe's build table when
 * one exists.
 */
using System.Collections.Generic;
using BetterHoe.Equip;
using HarmonyLib;

namespace BetterHoe.Patches;

/// <summary>
/// Adds the phantom hoe's piece table to the tables the inventory reports.
/// </summary>
[HarmonyPatch(typeof(Inventory), nameof(Inventory.GetAllPieceTables))]
internal static class Inventory_GetAllPieceTables_Patch
{
    [HarmonyPostfix]
    static void Postfix(List<PieceTable> tables)
    {
        var table = PhantomHoe.Item?.m_shared?.m_buildPieces;
        // The Contains check keeps the table from being listed twice.
        if (table != null && !tables.Contains(table))
            tables.Add(table);
    }
}
