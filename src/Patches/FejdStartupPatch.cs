/*
 * Lets other code set a one-shot text for the connection-failed dialog. The postfix writes it over
 * the text the game has just filled in, then clears it so it appears only once.
 */
using HarmonyLib;
using UnityEngine;
using ValheimMod.Monobehaviours;
using ValheimMod.ScriptableObjects;

namespace ValheimMod.Patches
{
    internal class FejdStartupPatch
    {
        public static string connectionErrorMessageOverride = null;

        [HarmonyPatch(typeof(FejdStartup), "ShowConnectError")]
        private class ShowConnectError_Patch
        {
            static void Postfix(FejdStartup __instance)
            {
                if (connectionErrorMessageOverride != null)
                {
                    __instance.m_connectionFailedError.text = connectionErrorMessageOverride;
                    // Clearing the field means later connection errors show the game's own message
                    // again.
                    connectionErrorMessageOverride = null;
                }
            }
        }
    }
}
