/*
 * Changes building pieces in four ways. SetupColliders temporarily unparents child colliders whose
 * names contain _WearNTearIgnore so the game's collider setup skips them, then reattaches them to
 * their recorded parents. HaveRoof also counts positions covered by a canopy rune. Remove refunds
 * a piece's energy cost into the local player's rune foci, starting with the right hand, and
 * Destroy reports the prefab name to analytics. The SetupColliders prefix and postfix share the
 * detached list through Harmony's __state.
 */
using System;
using System.Linq;
using ValheimMod.Monobehaviours;
using HarmonyLib;
using UnityEngine;

namespace ValheimMod.Patches
{
    class WearNTearPatch
    {
        /**
         * Keeps colliders marked "_WearNTearIgnore" out of the colliders that WearNTear sets up
         */
        [HarmonyPatch(typeof(WearNTear), "SetupColliders")]
        class SetupColliders_Patch
        {
            static bool Prefix(WearNTear __instance, out ParentChild[] __state)
            {
                Collider[] allColliders = __instance.GetComponentsInChildren<Collider>(true);
                // Matches names that contain the marker anywhere, and includes inactive objects
                // because GetComponentsInChildren is called with true.
                Collider[] colliders = System.Array.FindAll(allColliders, (Collider c) => c.name.Contains("_WearNTearIgnore"));

                // When nothing matches, the postfix receives an empty array rather than null, and
                // its length check skips it.
                __state = new ParentChild[colliders.Length];

                if (colliders.Length == 0)
                {
                    return true;
                }

                for (var i = 0; i < colliders.Length; i++)
                {
                    // Each matched collider needs a parent transform, because ParentChild reads
                    // it. The parent is recorded before detaching so attach can restore it.
                    __state[i] = new ParentChild(colliders[i].gameObject);
                    __state[i].detach();
                }
                return true;
            }

            static void Postfix(WearNTear __instance, ParentChild[] __state)
            {
                if (__state != null && __state.Length != 0)
                {
                    foreach (var c in __state)
                    {
                        c.attach();
                    }
                }
            }
        }

        [HarmonyPatch(typeof(WearNTear), "HaveRoof")]
        class HaveRoof_Patch
        {
            static bool Postfix(bool __result, WearNTear __instance)
            {
                if (__instance == null) return __result;
                return __result || CanopyRune.isPointInRangeOfAny(__instance.transform.position);
            }
        }
        [HarmonyPatch(typeof(WearNTear), "Remove")]
        /**
         * Refunds the piece's energy cost to the player's rune foci upon removal of a building
         */
        class Remove_Patch
        {
            static void Postfix(WearNTear __instance)
            {
                if (__instance == null) return;
                Piece piece = __instance.gameObject.GetComponent<Piece>();
                if (piece == null)
                {
                    Debug.Log(__instance.gameObject.name + " is not a piece, skipping");
                    return;  // Not relevant to pieces (gravestones?)
                }

                // Only pieces with a positive energy cost are refunded, and the refund always goes
                // to Player.m_localPlayer's foci.
                float energyCost = RunemagicPieceConfig.getEnergyCost(piece);
                if (energyCost > 0) {
                    Debug.Log(String.Format("Refunding {0} energy", energyCost));
                    // Search inventory for a non-full runestone
                    var inventoryItems = Player.m_localPlayer.GetInventory().GetAllItems().FindAll(id => ValheimMod.isRuneFocus(id));
                    // Reversed so that foci at the end of the inventory item list are filled
                    // first.
                    inventoryItems.Reverse();

                    // The equipped focus is charged first. If it also appears in inventoryItems,
                    // the second visit adds nothing, because by then it is either full or the
                    // refund is used up.
                    var rightHandItem = PlayerPatch.getPlayerRightItem(Player.m_localPlayer);
                    if (rightHandItem != null && ValheimMod.isRuneFocus(rightHandItem)) {
                        chargeRuneFocus(rightHandItem, ref energyCost);
                    }

                    foreach (var item in inventoryItems)
                    {
                        chargeRuneFocus(item, ref energyCost);
                        // The check comes after the charge, so the first listed focus is always
                        // visited; when the refund is already zero, that call adds nothing.
                        if (energyCost <= 0) break;
                    }
                }
            }

            static void chargeRuneFocus(ItemDrop.ItemData runeFocus, ref float energyToRefund)
            {
                var chargeMissing = runeFocus.GetMaxDurability() - runeFocus.m_durability;
                // Example: max 100, current 70 and refund 50 give 30 refunded, leaving 20 for the
                // next focus.
                var chargeRefunded = Math.Min(chargeMissing, energyToRefund);
                Debug.Log(String.Format("Refunding {0} energy to runestone <{1},{2}>", chargeRefunded, runeFocus.m_gridPos.x, runeFocus.m_gridPos.y));
                runeFocus.m_durability += chargeRefunded;
                energyToRefund -= chargeRefunded;
            }

        }
        [HarmonyPatch(typeof(WearNTear), "Destroy")]
        class Destroy_Patch
        {
            /// <summary>
            /// Runs before destruction so the prefab name can still be read. Any analytics
            /// exception is logged and swallowed, so destruction still goes ahead.
            /// </summary>
            static void Prefix(WearNTear __instance)
            {
                if (__instance == null) return;
                // analytics
                try
                {
                    ValheimMod.analytics.engravedRuneRemoved(Utils.GetPrefabName(__instance.gameObject));
                }
                catch (Exception e)
                {
                    ValheimMod.DevModeLog(e);
                }
            }
        }

        /// <summary>
        /// Remembers a child's original parent so the child can be detached and later reattached to
        /// that same parent object.
        /// </summary>
        class ParentChild
        {
            public GameObject parent;
            public GameObject child;

            public ParentChild(GameObject child)
            {
                this.child = child;
                this.parent = child.transform.parent.gameObject;
            }

            public void detach()
            {
                child.transform.parent = null;
            }

            public void attach()
            {
                child.transform.parent = parent.transform;
            }
        }
    }
}
