/*
 * Keeps a rune focus's durability, which holds its stored energy, across an upgrade craft. While
 * InventoryGui.UpdateRecipe runs, each inventory item's durability is recorded in a shared
 * dictionary that is cleared when the call ends. The DoCrafting prefix reads the recorded value
 * for the item being upgraded and lists the other items with the same name. After crafting, the
 * postfix finds a same-named item that was not in that list and gives it the saved durability.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace ValheimMod.Patches
{
    class InventoryGuiPatch
    {
        /// <summary>
        /// Keyed by item instance. It is filled at the start of each UpdateRecipe call and emptied
        /// at its end, so it holds data only during that call.
        /// </summary>
        static Dictionary<ItemDrop.ItemData, float> inventoryDurabilities = new Dictionary<ItemDrop.ItemData, float>();
        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
        class UpdateRecipe_Patch
        {
            static void Prefix(InventoryGui __instance, Player player)
            {
                foreach (var itemData in player.GetInventory().GetAllItems()) { 
                    inventoryDurabilities[itemData] = itemData.m_durability;
                }
            }

            static void Postfix()
            {
                inventoryDurabilities.Clear();
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        class DoCrafting_Patch
        {
            static void Prefix(InventoryGui __instance, Player player, out UpgradeState __state, ItemDrop.ItemData ___m_craftUpgradeItem)
            {
                // A null state tells the postfix that there is nothing to restore for crafts that
                // are not rune focus upgrades.
                __state = null;
                if (___m_craftUpgradeItem != null && ValheimMod.isRuneFocus(___m_craftUpgradeItem))
                {
                    // These are the same-named items present before crafting; afterward, a
                    // same-named item missing from this list is taken to be the upgraded result.
                    var otherItems = player.GetInventory().GetAllItems().FindAll(id => id.m_shared.m_name.Equals(___m_craftUpgradeItem.m_shared.m_name) && id != ___m_craftUpgradeItem);
                    // A value is found only when DoCrafting runs inside UpdateRecipe; otherwise
                    // prevDurability stays 0, and 0 is what gets restored.
                    inventoryDurabilities.TryGetValue(___m_craftUpgradeItem, out var prevDurability);

                    __state = new UpgradeState(___m_craftUpgradeItem, prevDurability, otherItems);
                }
            }

            static void Postfix(InventoryGui __instance, Player player, UpgradeState __state, ItemDrop.ItemData ___m_craftUpgradeItem)
            {
                if (___m_craftUpgradeItem != null && __state != null && ValheimMod.isRuneFocus(___m_craftUpgradeItem))
                {
                    // Logs the old item's current durability, not the saved value that is restored
                    // below.
                    UnityEngine.Debug.Log(String.Format("Setting new Rune Focus durability to {0}", __state.upgradingItem.m_durability));
                    var item = __state.getItemAfterUpgrade(player.GetInventory());
                    if (item != null) { 
                        item.m_durability = __state.durability;
                    }
                }
            }
        }

    }

    /**
     * Holds the durability of the item being upgraded and the other items with the same name, so that
     * the upgraded item can be found again after crafting.
     */
    class UpgradeState
    {
        public ItemDrop.ItemData upgradingItem;
        public float durability;
        public List<ItemDrop.ItemData> otherItems;

        public UpgradeState(ItemDrop.ItemData upgradingItem, float durability, List<ItemDrop.ItemData> otherItems)
        {
            this.upgradingItem = upgradingItem;
            this.durability = durability;
            this.otherItems = otherItems;
        }

        public ItemDrop.ItemData getItemAfterUpgrade(Inventory inventory)
        {
            // Returns the first same-named item not seen before crafting, or null if there is
            // none; if several new ones appear, only the first is used.
            return inventory.GetAllItems().Find(id => id.m_shared.m_name.Equals(upgradingItem.m_shared.m_name) && !otherItems.Contains(id));
        }
    }
}
