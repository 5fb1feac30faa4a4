/*
 * Records on each AI's networked data whether its current target is a player and which one, and
 * offers two readers for those values. The Harmony postfix on SetTargetInfo writes both keys every
 * time the game sets a target. The readers get the AI's ZNetView and return false when it is
 * missing or invalid.
 */
using HarmonyLib;
using UnityEngine;
using System;

namespace ValheimMod.Patches
{
    public class BaseAIPatch
    {
        private static readonly String IS_TARGETING_PLAYER_KEY = "targetingPlayer";
        private static readonly String PLAYER_ID_KEY = "playerId";

        public static bool isTargetingPlayer(BaseAI ai) {
            ZNetView znetView = ai.GetComponent<ZNetView>();
            return znetView != null && znetView.IsValid() && znetView.GetZDO().GetBool(IS_TARGETING_PLAYER_KEY, false);
        }
        public static bool isTargetingLocalPlayer(BaseAI ai) {
            ZNetView znetView = ai.GetComponent<ZNetView>();
            // Compares the stored id, which defaults to -1 when absent, with the local player's
            // id; the targeting flag is not consulted here.
            return znetView != null && znetView.IsValid() && znetView.GetZDO().GetLong(PLAYER_ID_KEY, -1L) == Player.m_localPlayer.GetPlayerID();
        }

        [HarmonyPatch(typeof(BaseAI), "SetTargetInfo")]
        private class SetTargetInfo_Patch {
            /// <summary>
            /// Looks for a player whose ZDOID equals the new target. A match writes true and that
            /// player's id; otherwise both keys are reset to false and -1, so a previous player
            /// target never lingers.
            /// </summary>
            static void Postfix(BaseAI __instance, ZNetView ___m_nview, ZDOID targetID) {
                foreach(var player in Player.GetAllPlayers()) {
                    if(player.GetZDOID() == targetID) {
                        ___m_nview.GetZDO().Set(IS_TARGETING_PLAYER_KEY, true);
                        ___m_nview.GetZDO().Set(PLAYER_ID_KEY, player.GetPlayerID());
                        return;
                    }
                }
                ___m_nview.GetZDO().Set(IS_TARGETING_PLAYER_KEY, false);
                ___m_nview.GetZDO().Set(PLAYER_ID_KEY, -1L);
            }
        }
    }
}
