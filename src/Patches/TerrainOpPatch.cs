using System.Collections.Generic;
using System.Linq;

using HarmonyLib;
using ValheimMod.Monobehaviours;
using UnityEngine;
using static Piece;

namespace ValheimMod.Patches
{
    class TerrainOpPatch
    {
        private static bool isRestorationOp(TerrainOp.Settings settings)
        {
            return !settings.m_raise && !settings.m_level && !settings.m_smooth && !settings.m_paintCleared;
        }

        [HarmonyPatch(typeof(TerrainOp.Settings), "GetRadius")]
        class GetRadius_Patch
        {
            // GetRadius is OP only logic for calculating the size of the affected block.  
            static float Postfix(float __result, TerrainOp.Settings __instance)
            {
                // Based on the current structure of the game code, setting radius based on __instance seems to be the only way of determining from here what is going on.
                if (TerrainOpPatch.isRestorationOp(__instance))
                {
                    // Restoration uses the largest of the four radii, e.g. level 2 and paint 4
                    // give 4.
                    return Mathf.Max(__instance.m_levelRadius, __instance.m_paintRadius, __instance.m_raiseRadius, __instance.m_smoothRadius);
                }
                return __result;
            }
        }

        [HarmonyPatch(typeof(TerrainOp), "OnPlaced")]
        class OnPlaced_Patch
        {
            // We want to get rid of all placed terrain modifiers we find at the spot we are restoring here.
            static void Postfix(TerrainOp __instance)
            {
                if (TerrainOpPatch.isRestorationOp(__instance.m_settings))
                {
                    List<TerrainModifier> modifiers = TerrainModifier.GetAllInstances();
                    foreach (var modifier in modifiers)
                    {
                        // Destroys every modifier whose position lies within the op's radius on the XZ plane.
                        if (Utils.DistanceXZ(__instance.transform.position, modifier.transform.position) < __instance.GetRadius())
                        {
                            // Ownership is claimed first so this client can destroy the networked
                            // object.
                            var znetview = modifier.GetComponent<ZNetView>();

                            znetview.ClaimOwnership();
                            znetview.Destroy();
                        }
                    }
                }
            }
        }
    }
}
