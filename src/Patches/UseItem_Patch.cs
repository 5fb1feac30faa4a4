/*
 * Harmony postfix that replaces the result of RuneStone.UseItem: an item that is not a rune focus
 * is logged and yields false, otherwise the stone's RunicEnergyAccumulator, if present, takes the
 * item and the result is true.
 */
using HarmonyLib;
using System.Diagnostics;
using ValheimMod.Monobehaviours.InProgress;
using UnityEngine;
using ValheimMod.Profiling;

namespace ValheimMod.Patches
{
    [HarmonyPatch(typeof(RuneStone))]
    [HarmonyPatch("UseItem")]
    class UseItem_Patch
    {

        /// <summary>
        /// Because this returns bool and takes __result first, Harmony uses the returned value as
        /// the call's result, and the incoming __result is ignored.
        /// </summary>
        static bool Postfix(bool __result, RuneStone __instance, Humanoid user, ItemDrop.ItemData item)
        {
            if (!ValheimMod.isRuneFocus(item))
            {
                UnityEngine.Debug.Log("Runestone interaction with wrong item: " + item.m_shared.m_name);
                return false;
            }

            RunicEnergyAccumulator accumulator = __instance.gameObject.GetComponent<RunicEnergyAccumulator>();
            if (accumulator != null)
                accumulator.UseItem(user, item);
            return true;
        }
    }
}
