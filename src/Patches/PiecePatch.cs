/*
 * Passes the game's invalid-placement highlight toggle on a piece to every RuneProjector on that
 * piece or its children, so projected runes follow the same enabled or disabled state.
 */
using HarmonyLib;
using ValheimMod.Monobehaviours;
using UnityEngine;
using static Piece;

namespace ValheimMod.Patches
{
    class PiecePatch
    {
        [HarmonyPatch(typeof(Piece), "SetInvalidPlacementHeightlight")]
        class SetInvalidPlacementHeightlight_Patch
        {
            static void Postfix(Piece __instance, bool enabled)
            {
                var runeProjectors = __instance.gameObject.GetComponentsInChildren<RuneProjector>();
                foreach (var runeProjector in runeProjectors)
                {
                    runeProjector.setInvalidPlacementHeightlight(enabled);
                }
            }
        }
    }
}
