using BetterHoe.Equip;
using HarmonyLib;

namespace BetterHoe.Patches
{
    // Hides the phantom hoe from vanilla's equipment setup and puts it in the right hand afterwards.
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.SetupVisEquipment))]
    internal static class Humanoid_SetupVisEquipment_Patch
    {
        /// <summary>
        /// __state carries the phantom hoe to the Postfix; it is null when the phantom hoe is not
        /// in the right hand.
        /// </summary>
        private static void Prefix(Humanoid __instance, out ItemDrop.ItemData __state)
        {
            var phantom = PhantomHoe.Item;
            __state = null;
            if (phantom == null || !ReferenceEquals(__instance.GetRightItem(), phantom))
                return;
            __state = phantom;
            // With this cleared, vanilla's setup sees an empty right hand.
            __instance.m_rightItem = null;
        }

        private static void Postfix(Humanoid __instance, ItemDrop.ItemData __state)
        {
            if (__state == null)
                return;
            __instance.m_rightItem = __state;
            // Only a player's visual equipment gets the hoe, keyed by the hash of its drop
            // prefab's name.
            if (__instance is Player player)
                player.m_visEquipment?.SetRightItem(__state.m_dropPrefab.name.GetStableHashCode(), __state.m_quality);
        }
    }
}
