/*
 * After each ZNetView wakes, calls PostZNetViewAwake on every ZNetViewHook on its object or
 * children, passing in the view; no hooks are called while ZNetView.m_forceDisableInit is set.
 */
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
                if(ZNetView.m_forceDisableInit) { 
                    return;
                }

                var hooks = __instance.GetComponentsInChildren<ZNetViewHook>();
                foreach (var hook in hooks)
                {
                    hook.PostZNetViewAwake(__instance);
                }
            }
        }

    }
}
