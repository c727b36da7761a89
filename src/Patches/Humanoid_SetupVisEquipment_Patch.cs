/*
 * Keeps the phantom hoe out of the game's equipment-visual setup. The prefix empties the right
 * hand and passes the item to the postfix through Harmony's state. The postfix puts it back and
 * sets the player's visible right item from the item's drop prefab name hash and quality.
 */
using BetterHoe.Equip;
using HarmonyLib;
using UnityEngine;

namespace BetterHoe.Patches;

/// <summary>
/// Hides the phantom hoe from SetupVisEquipment by clearing the right hand around the call, then
/// puts it back and shows its visual in the player's right hand.
/// </summary>
[HarmonyPatch(typeof(Humanoid), "SetupVisEquipment")]
internal static class Humanoid_SetupVisEquipment_Patch
{
    [HarmonyPrefix]
    static void Prefix(Humanoid __instance, out ItemDrop.ItemData __state)
    {
        var phantom = PhantomHoe.Item;
        __state = null;
        // The comparison is by reference, so only that exact item object is hidden.
        if (phantom != null && ReferenceEquals(__instance.GetRightItem(), phantom))
        {
            __state = phantom;
            __instance.m_rightItem = null;
        }
    }

    [HarmonyPostfix]
    static void Postfix(Humanoid __instance, ItemDrop.ItemData __state)
    {
        if (__state == null) return;
        __instance.m_rightItem = __state;
        if (__instance is Player player)
            player.m_visEquipment?.SetRightItem(__state.m_dropPrefab.name.GetStableHashCode(), __state.m_quality);
    }
}
