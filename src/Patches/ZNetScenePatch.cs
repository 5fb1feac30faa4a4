/*
 * Sets ChangingLoadedObjects to true while ZNetScene.CreateDestroyObjects runs and back to false
 * afterward, so other code can check whether the scene is creating or destroying objects.
 */
using HarmonyLib;

namespace ValheimMod.Patches
{
    class ZNetScenePatch
    {
        // Set while the net scene is creating or destroying objects.
        public static bool ChangingLoadedObjects = false;

        [HarmonyPatch(typeof(ZNetScene), "CreateDestroyObjects")]
        class CreateDestroyObjects_Patch
        {
            static bool Prefix()
            {
                ChangingLoadedObjects = true;
                return true;
            }

            static void Postfix()
            {
                ChangingLoadedObjects = false;
            }

        }
    }
}
