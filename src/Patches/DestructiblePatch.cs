/*
 * Before a Destructible is destroyed, a Harmony prefix checks whether its object tree matches a
 * standing stone name and, if so, has RuneProjector recheck support near its position.
 */
using HarmonyLib;
using UnityEngine;
using ValheimMod.Monobehaviours;

namespace ValheimMod.Patches
{
    public class DestructiblePatch
    {
        [HarmonyPatch(typeof(Destructible))]
        [HarmonyPatch("Destroy")]
        private class Destroy_Patch
        {
            static void Prefix(Destructible __instance)
            {
                if (__instance == null) return;

                if (!ValheimMod.anyPrefixInTree(__instance.gameObject, ValheimMod.standingStoneNames)) return;
                RuneProjector.checkSupportDestroyedNearPosition(__instance.gameObject.transform.position);
            }
        }
    }
}
