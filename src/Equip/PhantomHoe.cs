/*
 * Gives the player a hoe that exists only as one item record, built from the game's Hoe prefab and
 * never placed in the inventory. BindConfig must run first, because KeyDown reads the binding it
 * creates. Update takes the current player. With no player it drops the item. Otherwise it builds
 * the item once the object database is ready, refills its durability, refreshes the player's known
 * recipes once, and equips or unequips the hoe when the key fires.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using BetterHoe.Core;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace BetterHoe.Equip
{
    // The Equip Hoe key puts a hoe in your hand, or puts it away, without the
    // hoe being in your inventory. The hoe is built from the prefab once the
    // object database exists and is never added to the inventory itself.
    internal static class PhantomHoe
    {
        private const string HoePrefabName = "Hoe";
        private const string ButtonName = "BetterHoe_EquipHoe";

        private static KeyBinding _key;

        /// <summary>
        /// One instance is reused for every equip. Toggle relies on that identity to tell this hoe
        /// apart from any real hoe.
        /// </summary>
        internal static ItemDrop.ItemData Item { get; private set; }

        /// <summary>
        /// The button is queried under its name joined to the plugin id with "!", not under
        /// ButtonName alone.
        /// </summary>
        private static string ButtonQueryName => ButtonName + "!" + BetterHoePlugin.Guid;

        public static void BindConfig(ConfigFile config)
        {
            // Bind also adds the binding to KeyBinding's shared list. Accepts can then weigh it
            // against other shortcuts on the same key.
            _key = KeyBinding.Bind(config, "Keybinds", "Equip Hoe", KeyCode.N, KeyModifier.None,
                "Puts a hoe in your hand, or puts it away, without needing a hoe in your inventory. " +
                "Rebindable from the in-game controls menu.");
            // The button is tied to the same config entry as the binding, so a key chosen in the
            // controls menu is the value KeyDown reads.
            InputManager.Instance.AddButton(BetterHoePlugin.Guid, new ButtonConfig
            {
                Name = ButtonName,
                Config = _key.KeyEntry,
            });
        }

        public static void Update(Player player)
        {
            if (player == null)
            {
                // Clearing both means a later player gets a freshly built hoe and one more recipe
                // refresh.
                Item = null;
                _knownRecipesRefreshed = false;
                return;
            }
            Ensure();
            if (Item == null)
            {
                return;
            }
            // The hoe never wears out.
            Item.m_durability = Item.m_shared.m_maxDurability;
            // Only the first call after the hoe exists refreshes the list. The flag stays set
            // until a call arrives with no player.
            if (!_knownRecipesRefreshed)
            {
                _knownRecipesRefreshed = true;
                player.UpdateKnownRecipesList();
            }
            if (!InputBlocked() && KeyDown())
            {
                Toggle(player);
            }
        }

        private static bool _knownRecipesRefreshed;

        // No toggling while a menu, the inventory, the chat, the console, a text
        // input or the large map is open.
        private static bool InputBlocked()
            => Menu.IsVisible() || InventoryGui.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus())
                || Console.IsVisible() || TextInput.IsVisible()
                || (Minimap.instance != null && Minimap.instance.m_mode == Minimap.MapMode.Large);

        // In free fly the key is read directly instead of through ZInput.
        private static bool KeyDown()
            => GameCamera.InFreeFly() ? _key.IsDown() : ZInput.GetButtonDown(ButtonQueryName) && _key.Accepts();

        private static void Toggle(Player player)
        {
            // The comparison is by reference. A real hoe from the inventory held in the right hand
            // is a different object, so pressing the key then equips this one instead of
            // unequipping.
            if (ReferenceEquals(player.GetRightItem(), Item))
            {
                player.UnequipItem(Item, triggerEquipEffects: true);
            }
            else
            {
                player.EquipItem(Item, triggerEquipEffects: true);
            }
        }

        // Built from the prefab directly rather than through the recipe.
        private static void Ensure()
        {
            // Returns without building until both the database and the prefab exist, so each call
            // retries until they do.
            if (Item != null || ObjectDB.instance == null)
            {
                return;
            }
            var prefab = ObjectDB.instance.GetItemPrefab(HoePrefabName);
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                return;
            }
            // The result is a single unstacked item at quality 1 and variant 0, starting at full
            // durability. It carries an empty custom-data dictionary.
            Item = new ItemDrop.ItemData
            {
                m_shared = drop.m_itemData.m_shared,
                m_dropPrefab = prefab,
                m_stack = 1,
                m_quality = 1,
                m_variant = 0,
                m_durability = drop.m_itemData.m_shared.m_maxDurability,
                m_customData = new Dictionary<string, string>(),
            };
        }
    }
}
