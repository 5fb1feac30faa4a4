using System;
using HarmonyLib;

namespace ValheimMod
{
    /// <summary>
    /// The Rune Focus's energy (its durability), and flags that tell the mod's components whether
    /// the player is placing a piece or building the placement ghost.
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

        [HarmonyPatch(typeof(Player), "PlacePiece")]
        private static class PlacePiece_Patch
        {
            static void Prefix()
            {
                PlayerPlacing = true;
            }

            static void Finalizer()
            {
                PlayerPlacing = false;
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
