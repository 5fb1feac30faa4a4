using System.Linq;

using HarmonyLib;
using UnityEngine;

using ValheimMod.Setup;

namespace ValheimMod.Patches
{
    class HumanoidPatch
    {
        [HarmonyPatch(typeof(Humanoid), "DrainEquipedItemDurability")]
        class DrainEquipedItemDurability_Patch
        {
            /**
             * Stops the rune focus from being drained over time while it is equipped.  Once it is out of energy,
             * the player is told so and the rune focus is unequipped.
             **/
            static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, float dt) {
                // Items that are not a focus keep the game's own drain.
                if (!ValheimMod.isRuneFocus(item)) return true;

                // The original is always skipped for a focus, so wearing it never drains it. At
                // zero or below, the focus is unequipped with a message and clamped to 0.
                if (item.m_durability <= 0)
                {
                    __instance.Message(MessageHud.MessageType.TopLeft, "$message_runemagic_runefocus_exhaustedenergy", 0, item.GetIcon());
                    __instance.UnequipItem(item, false);
                    item.m_durability = 0;
                }
                return false;
            }
        }

        [HarmonyPatch(typeof(Humanoid), "HideHandItems")]
        class HideHandItems_Patch
        {
            /**
             * HideHandItems hides the items in the player's hands while swimming.
             * So, we don't run this code if the config makes our rune focus valid to keep equipped while swimming.
             */
            static bool Prefix(Humanoid __instance, ItemDrop.ItemData ___m_rightItem)
            {
                // Open water means swimming and not on the ground; in shallow water items are
                // still hidden.
                var playerIsSwimmingInOpenWater = __instance.IsSwimming() && !__instance.IsOnGround();
                var playerHasRuneFocusEquipped = ___m_rightItem != null && ValheimMod.isRuneFocus(___m_rightItem);

                var canSwim = ConfigLoader.getBool("RuneFocusEquippableInWater");
                if (canSwim && playerIsSwimmingInOpenWater && playerHasRuneFocusEquipped)
                {
                    // Skipping the whole method also leaves any other hand item visible.
                    return false;
                }
                return true;
            }
        }

        [HarmonyPatch(typeof(Humanoid), "EquipItem")]
        class EquipItem_Patch
        {
            /**
             * Prior to this patch, EquipItem will cause players to remove all items from their hands (whether they are equippable or not)
             * while swimming in open water.  Since RuneFocus is (conditionally) equippable under this circumstance, we want this
             * logic to toggle off if the item being equipped is a rune focus.
             */
            static void Prefix(Humanoid __instance, out float __state, ref float ___m_swimTimer, ItemDrop.ItemData item)
            {
                // The timer is saved here and restored in Postfix, so only this EquipItem call
                // sees the forced value.
                __state = ___m_swimTimer;
                var equipItemIsRuneFocus = item != null && ValheimMod.isRuneFocus(item);
                if (__instance.IsPlayer() && equipItemIsRuneFocus && ConfigLoader.getBool("RuneFocusEquippableInWater"))
                { // Immediately complete the swim time if the item is valid to be equipped, to circumvent EquipItem
                  // functionality for swimming.
                    ___m_swimTimer = 100;
                }
            }

            static void Postfix(Humanoid __instance, float __state, ref float ___m_swimTimer)
            {
                ___m_swimTimer = __state;
            }
        }
    }
}
