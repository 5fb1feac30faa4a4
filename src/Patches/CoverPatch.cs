/*
 * Makes Cover.IsUnderRoof also return true for any position that CanopyRune.isPointInRangeOfAny
 * accepts, while keeping every true result the game already gives.
 */
using HarmonyLib;
using UnityEngine;
using ValheimMod.Monobehaviours;

namespace ValheimMod.Patches
{
    class CoverPatch
    {
        [HarmonyPatch(typeof(Cover), "IsUnderRoof")]
        class IsUnderRoof_Patch
        {

            static bool Postfix(bool __result, Vector3 startPos)
            {
                return __result || CanopyRune.isPointInRangeOfAny(startPos);
            }
        }
    }
}
