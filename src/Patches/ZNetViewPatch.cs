using HarmonyLib;
using UnityEngine;
using ValheimMod.Monobehaviours;

namespace ValheimMod.Patches
{
    class ZNetViewPatch
    {
        [HarmonyPatch(typeof(ZNetView), "Awake")]
        class Awake_Patch
        {
            static void Postfix(ZNetView __instance)
            { 
                // Hooks run only for views that initialize normally, never while
                // m_forceDisableInit is set.
                if(ZNetView.m_forceDisableInit) { 
                    return;
                }

                // Inactive children are not included.
                var tableInitializers = __instance.GetComponentsInChildren<ZNetViewHook>();
                foreach (var v in tableInitializers)
                {
                    v.PostZNetViewAwake(__instance);
                }
            }
        }

    }
}
