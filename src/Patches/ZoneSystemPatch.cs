/*
 * Sets ZoneSpawning to true while ZoneSystem.SpawnZone runs and back to false once it returns, so
 * other code can check whether a zone is being spawned.
 */
using System.Reflection.Emit;
using HarmonyLib;

namespace ValheimMod.Patches
{
    class ZoneSystemPatch
    {
        public static bool ZoneSpawning = false;
        [HarmonyPatch(typeof(ZoneSystem), "SpawnZone")]
        class SpawnZone_Patch
        {
            static bool Prefix()
            {
                ZoneSpawning = true;
                return true;
            }

            static void Postfix()
            {
                ZoneSpawning = false;
            }

        }
    }
}
