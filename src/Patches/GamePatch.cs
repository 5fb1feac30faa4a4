/*
 * After the game spawns the player, passes the new Player to
 * LocalizationManager.FixPlayerKnowledge. Before Shutdown runs, sends analytics.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimMod.Patches
{
    internal class GamePatch
    {
        [HarmonyPatch(typeof(Game), "SpawnPlayer")]
        public static class SpawnPlayer_Patch
        {
            public static void Postfix(Player __result)
            {
                LocalizationManager.FixPlayerKnowledge(__result);
            }
        }
        [HarmonyPatch(typeof(Game), "Shutdown")]
        public static class Shutdown_Patch
        {
            public static void Prefix(bool ___m_shuttingDown)
            {
                // The prefix reads the flag before the original method runs, so analytics go out
                // only when Shutdown is entered while the game is not already shutting down.
                if (!___m_shuttingDown)
                {
                    ValheimMod.analytics.sendAnalytics();
                }
            }
        }
    }
}
