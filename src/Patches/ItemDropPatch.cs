/*
 * Replaces the maximum-durability formula for rune focus items; all other items keep the game's
 * result.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimMod.Patches
{
    internal class ItemDropPatch
    {
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetMaxDurability", new System.Type[] { typeof(int) })]
        private class GetMaxDurability_Patch
        {
            static void Postfix(ItemDrop.ItemData __instance, ref int quality, ref float __result)
            {
                if (ValheimMod.isRuneFocus(__instance))
                {
                    // Base durability plus one per-level bonus for each quality above 1. With max
                    // 100, per-level 50 and quality 3, the result is 100 + 2 × 50 = 200; qualities
                    // 0 and 1 both give 100 because of the Max(0, …).
                    __result = __instance.m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * __instance.m_shared.m_durabilityPerLevel;
                }
            }
        }
    }
}
