/*
 * Keeps the highest GameVersion seen through ToString. The postfix parses the returned string back
 * into a GameVersion and stores it in LATEST_VERSION when it is greater.
 */
using ValheimMod.Monobehaviours;
using ValheimMod.ScriptableObjects;
using HarmonyLib;
using UnityEngine;

namespace ValheimMod.Patches
{
    internal class GameVersionPatch
    {
        [HarmonyPatch(typeof(GameVersion), "ToString")]
        private class ToString_Patch
        {
            static void Postfix(GameVersion __instance, string __result)
            {
                // IN_TO_STRING stops the postfix from working again on any ToString call made
                // while it is already running; an instance equal to the stored version is skipped
                // too.
                if (IN_TO_STRING || __instance == LATEST_VERSION)
                {
                    return;
                }
                IN_TO_STRING = true;
                bool parsed = GameVersion.TryParseGameVersion(__result, out GameVersion newVersion);
                if (!parsed)
                {
                    // The guard is reset on the failure path as well, otherwise every later call
                    // would be ignored.
                    IN_TO_STRING = false;
                    return;
                }
                if (LATEST_VERSION < newVersion)
                {
                    LATEST_VERSION = newVersion;
                }
                IN_TO_STRING = false;
            }
        }

        static private bool IN_TO_STRING = false;
        public static GameVersion LATEST_VERSION;
    }
}
