using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ValheimMod.ScriptableObjects;

namespace ValheimMod
{
    /// <summary>
    /// The Rune Focus's energy (its durability), flags that tell the mod's components whether the
    /// player is placing a piece or building the placement ghost, and the joins between the
    /// player's placement and the runes.
    /// </summary>
    public static class PlayerPatch
    {
        /// <summary>
        /// Values of Player.PlacementStatus that RuneProjector writes into the player's
        /// m_placementStatus.
        /// </summary>
        public const int PLACEMENT_STATUS_INVALID = (int)Player.PlacementStatus.Invalid;
        public const int PLACEMENT_STATUS_TOO_CLOSE = (int)Player.PlacementStatus.MoreSpace;

        /// <summary>
        /// True only while Player.PlacePiece runs, so objects woken then know a player placed them.
        /// </summary>
        public static bool PlayerPlacing { get; private set; } = false;

        /// <summary>
        /// True only while Player.SetupPlacementGhost runs, so components on the ghost can stay
        /// inert.
        /// </summary>
        public static bool PlayerCreatingGhost { get; private set; } = false;

        public static ItemDrop.ItemData getPlayerRightItem(Player player)
        {
            return Traverse.Create(player).Field("m_rightItem").GetValue() as ItemDrop.ItemData;
        }

        /// <summary>
        /// The energy held by all of the player's rune foci.
        /// </summary>
        public static float getAvailableEnergy(Player player)
        {
            float energy = 0;
            foreach (var item in player.GetInventory().GetAllItems())
            {
                if (ValheimMod.isRuneFocus(item))
                {
                    energy += item.m_durability;
                }
            }
            return energy;
        }

        /// <summary>
        /// Takes the amount from the rune foci, the equipped one first, then the others in inventory
        /// order; a focus never goes below zero. A negative amount adds energy the same way, up to
        /// each focus's maximum.
        /// </summary>
        public static void ExpendEnergy(Player player, float amount)
        {
            var foci = player.GetInventory().GetAllItems().FindAll(item => ValheimMod.isRuneFocus(item));
            var rightItem = getPlayerRightItem(player);
            if (rightItem != null && foci.Remove(rightItem))
            {
                foci.Insert(0, rightItem);
            }

            foreach (var focus in foci)
            {
                if (amount == 0) break;
                float before = focus.m_durability;
                focus.m_durability = Math.Max(0, Math.Min(focus.GetMaxDurability(), before - amount));
                amount -= before - focus.m_durability;
            }
        }

        /// <summary>
        /// A rune placed with the Rune Focus costs its energy: without enough, it is not placed.
        /// </summary>
        [HarmonyPatch(typeof(Player), "PlacePiece")]
        private static class PlacePiece_Patch
        {
            static bool Prefix(Player __instance, Piece piece)
            {
                // A passive rune acts while selected, and is never placed.
                if (RunemagicPieceConfig.isPassiveEffect(piece))
                {
                    return false;
                }
                if (isRunePlacement(__instance, piece) && getAvailableEnergy(__instance) < RunemagicPieceConfig.getEnergyCost(piece))
                {
                    __instance.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
                    return false;
                }
                PlayerPlacing = true;
                return true;
            }

            static void Postfix(Player __instance, Piece piece, bool __result)
            {
                if (__result && isRunePlacement(__instance, piece))
                {
                    ExpendEnergy(__instance, RunemagicPieceConfig.getEnergyCost(piece));
                }
            }

            static void Finalizer()
            {
                PlayerPlacing = false;
            }
        }

        private static bool isRunePlacement(Player player, Piece piece)
        {
            return ValheimMod.isRuneFocus(getPlayerRightItem(player)) && ValheimMod.isPiecePlaceableByRuneFocus(piece);
        }

        /// <summary>
        /// While the Rune Focus is held, every PlacementGhostBehavior on the ghost decides whether
        /// it may be placed where the player looks; a refusal marks the ghost red.
        /// </summary>
        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        private static class UpdatePlacementGhost_Patch
        {
            static void Postfix(Player __instance, GameObject ___m_placementGhost)
            {
                if (___m_placementGhost == null || !ValheimMod.isRuneFocus(getPlayerRightItem(__instance)))
                {
                    return;
                }
                PlayerRaycast ray = new PlayerRaycast(__instance);
                if (!ray.hit)
                {
                    return;
                }
                foreach (PlacementGhostBehavior behavior in ___m_placementGhost.GetComponentsInChildren<PlacementGhostBehavior>())
                {
                    if (!behavior.AdjustPlacementGhost(__instance, ___m_placementGhost, ray))
                    {
                        ___m_placementGhost.GetComponent<Piece>().SetInvalidPlacementHeightlight(true);
                    }
                }
            }
        }

        /// <summary>
        /// The Rune Focus's build menu offers only the runes the player has discovered and that are
        /// enabled.
        /// </summary>
        [HarmonyPatch(typeof(PieceTable), "UpdateAvailable")]
        private static class UpdateAvailable_Patch
        {
            static void Postfix(Player player, List<Piece> ___m_availablePieces)
            {
                ___m_availablePieces.RemoveAll(piece => ValheimMod.isPiecePlaceableByRuneFocus(piece) && !UnlockManager.isUnlocked(player, piece));
            }
        }

        /// <summary>
        /// A passive rune's effect (SE_Alertness for runemagic_passive_Alertness) is on the local
        /// player while the Rune Focus is held with that rune selected, and off otherwise; the
        /// shared grace period advances every frame.
        /// </summary>
        [HarmonyPatch(typeof(Player), "Update")]
        private static class Update_Patch
        {
            static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer)
                {
                    return;
                }
                GracePeriodManager.update(Time.deltaTime);
                Piece selected = ValheimMod.isRuneFocus(getPlayerRightItem(__instance)) ? __instance.GetSelectedPiece() : null;
                foreach (StatusEffect effect in CustomContentSetupHandler.RegisteredStatusEffects)
                {
                    int hash = effect.name.GetStableHashCode();
                    bool active = selected != null && RunemagicPieceConfig.isPassiveEffect(selected) && selected.name.EndsWith(effect.name.Substring("SE".Length));
                    if (active && !__instance.GetSEMan().HaveStatusEffect(hash))
                    {
                        __instance.GetSEMan().AddStatusEffect(hash);
                    }
                    else if (!active && __instance.GetSEMan().HaveStatusEffect(hash))
                    {
                        __instance.GetSEMan().RemoveStatusEffect(hash);
                    }
                }
            }
        }

        /// <summary>
        /// The first time the local player takes a Rune Focus in hand, the raven explains it.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), "EquipItem")]
        private static class EquipItem_Patch
        {
            static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __result)
            {
                if (__result && ValheimMod.isRuneFocus(item) && __instance == Player.m_localPlayer)
                {
                    if (!Tutorial.instance.m_texts.Contains(ValheimMod.RuneFocusTutorial))
                    {
                        Tutorial.instance.m_texts.Add(ValheimMod.RuneFocusTutorial);
                    }
                    Player.m_localPlayer.ShowTutorial(ValheimMod.RuneFocusTutorial.m_name);
                }
            }
        }

        [HarmonyPatch(typeof(Player), "SetupPlacementGhost")]
        private static class SetupPlacementGhost_Patch
        {
            static void Prefix()
            {
                PlayerCreatingGhost = true;
            }

            static void Finalizer()
            {
                PlayerCreatingGhost = false;
            }
        }
    }
}
