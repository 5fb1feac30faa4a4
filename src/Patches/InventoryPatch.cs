/*
 * Makes any rune focus returned by the name-based Inventory.AddItem overload start at zero
 * durability, so it holds no stored energy. The postfix returns the same item it received and
 * changes only its durability.
 */
using System;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

using ValheimMod.Setup;

namespace ValheimMod.Patches
{
    class InventoryPatch
    {
        [HarmonyPatch(typeof(Inventory), "AddItem", new[] { typeof(string), typeof(int), typeof(int), typeof(int), typeof(long), typeof(string), typeof(Boolean) })]
        class AddItem_Patch
        {
            static ItemDrop.ItemData Postfix(ItemDrop.ItemData __result, Inventory __instance)
            {
                if (ValheimMod.isRuneFocus(__result))
                {
                    UnityEngine.Debug.Log("Creating uncharged Rune Focus");
                    __result.m_durability = 0;
                }
                return __result;
            }
        }
    }
}
