using BetterHoe.Equip;
using HarmonyLib;

namespace BetterHoe.Patches
{
    // The phantom hoe is in no inventory, but counts as contained in every one.
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.ContainsItem))]
    internal static class Inventory_ContainsItem_Patch
    {
        private static bool Prefix(ItemDrop.ItemData item, ref bool __result)
        {
            // Without the null check, a null item would match while no phantom exists.
            if (PhantomHoe.Item == null || !ReferenceEquals(item, PhantomHoe.Item))
                return true;
            __result = true;
            // Returning false skips vanilla and keeps the forced true.
            return false;
        }
    }
}
