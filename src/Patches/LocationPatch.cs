/*
 * After each Location's Awake, a Harmony postfix gives the first RuneStone under it a runic energy
 * accumulator.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimMod.Patches
{
    class LocationPatch
    {
        [HarmonyPatch(typeof(Location), "Awake")]
        private class Awake_Patch
        {
            private static void Postfix(Location __instance)
            {
                // Passing true also searches inactive children.
                RuneStone runeStone = __instance.GetComponentInChildren<RuneStone>(true);
                if (runeStone != null)
                {
                    RuneStonePatch.addRunicEnergyAccumulator(runeStone.gameObject);
                }
            }
        }

    }
}
