/*
 * Makes Inventory.ContainsItem answer true for the phantom hoe object and leaves every other item
 * to the game.
 */
using BetterHoe.Equip;
using HarmonyLib;

namespace BetterHoe.Patches;

/// <summary>
/// Lets the builder consider the phantom hoe as present even when it is not in the inventory.
/// </summary>
[HarmonyPatch(typeof(Inventory), nameof(Inventory.ContainsItem))]
internal static class Inventory_ContainsItem_Patch
{
    [HarmonyPrefix]
    static bool Prefix(ItemDrop.ItemData item, ref bool __result)
    {
        var phantom = PhantomHoe.Item;
        if (phantom != null && ReferenceEquals(item, phantom))
        {
            __result = true;
            // Returning false skips the original method, so the true set above is the result.
            return false;
        }

        return true;
    }
}
