/*
 * Copies EnvMan's weather-transition state into static properties and drives a global canopy
 * shader value. A postfix on InterpolateEnvironment stores the transition timer, a 0 to 1 fraction
 * and a transitioning flag, and picks the environment that particles should follow. When the
 * forced environment is a known name, the transition is reported as finished. A postfix on SetEnv
 * eases _CanopyActiveFactor toward 1 or 0, depending on whether the environment needs a canopy,
 * and has CanopyRune add particles. Both patches look environments up through getOriginalEnv, a
 * lazily filled cache of EnvMan's environments by name.
 */
using ValheimMod.Monobehaviours;
using ValheimMod.Setup;
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimMod.Patches
{
    internal class EnvManPatch
    {
        /// <summary>
        /// Maps environment names to EnvMan's EnvSetup objects; a null value records a requested
        /// name that no environment has.
        /// </summary>
        public static Dictionary<string, EnvSetup> envs = new Dictionary<string, EnvSetup>();


        public static float timeSinceTransitionStart { get; private set; } = 0;
        public static float transitionFraction { get; private set; } = 0;
        public static bool isTransitioning { get; private set; } = false;
        public static float canopyActiveFactor { get; private set; } = 0;

        public static EnvSetup activeParticlesEnv { get; private set; } = null;


        public static EnvSetup getOriginalEnv(string name)
        {
            // On a miss the requested name is first stored as null and then every environment is
            // copied in. An unknown name therefore stays null and is not rescanned on later
            // lookups. For example, an empty forced-environment name caches "" as null unless some
            // environment carries that name.
            if (!envs.ContainsKey(name))
            {
                envs[name] = null;
                foreach (EnvSetup env in EnvMan.instance.m_environments)
                {
                    envs[env.m_name] = env;
                }
            }
            // After the fill above the key is always present, so this returns the cached value,
            // which may be null.
            if (envs.ContainsKey(name))
            {
                return envs[name];
            }
            else
            {
                return null;
            }
        }


        [HarmonyPatch(typeof(EnvMan), "InterpolateEnvironment", new System.Type[] { typeof(float) })]
        private class InterpolateEnvironment_Patch
        {
            private static void Postfix(EnvMan __instance, float ___m_transitionTimer, string ___m_forceEnv, EnvSetup ___m_prevEnv)
            {
                timeSinceTransitionStart = ___m_transitionTimer;
                // With a timer of 1.5 and a duration of 3, the fraction is 0.5; a timer past the
                // duration clamps to 1.
                transitionFraction = Mathf.Clamp01(___m_transitionTimer / __instance.m_transitionDuration);
                isTransitioning = ___m_transitionTimer < __instance.m_transitionDuration;

                // While a previous environment is still set, particles keep following it;
                // otherwise they follow the current one.
                if (___m_prevEnv != null)
                {
                    activeParticlesEnv = ___m_prevEnv;
                }
                else
                {
                    activeParticlesEnv = __instance.GetCurrentEnvironment();
                }
                // A forced environment that resolves in the cache makes the transition read as
                // complete, whatever the timer says.
                if (getOriginalEnv(___m_forceEnv) != null)
                {
                    transitionFraction = 1;
                    isTransitioning = false;
                }
            }

        }

        [HarmonyPatch(typeof(EnvMan), "SetEnv")]
        private class SetEnv_Patch
        {
            static void Postfix(EnvMan __instance, float ___m_transitionTimer, float dt, EnvSetup env)
            {
                // The config multiplier times the transition duration gives the seconds for a full
                // 0 to 1 swing. With a multiplier of 2, a duration of 3 and dt 0.1, the step is
                // 0.1 / 6 ≈ 0.017 per call. A non-positive product makes the step 1, so the value
                // jumps at once.
                var mult = ConfigLoader.getFloat("canopyRune_activeTransitionTimeMult") * __instance.m_transitionDuration;
                var deltaTimeFactor = (mult > 0) ? dt / mult : 1;
                var originalEnv = getOriginalEnv(env.m_name);
                var doesEnvNeedCanopy = CanopyRune.doesEnvironmentNeedCanopy(originalEnv);
                // Starting from the shader's current value lets the fade continue smoothly across
                // calls and environment changes.
                canopyActiveFactor = Shader.GetGlobalFloat("_CanopyActiveFactor");
                canopyActiveFactor = Mathf.MoveTowards(canopyActiveFactor, (doesEnvNeedCanopy) ? 1.0f : 0.0f, deltaTimeFactor);
                Shader.SetGlobalFloat("_CanopyActiveFactor", canopyActiveFactor);
                CanopyRune.addParticlesForAll(originalEnv);
            }
        }

    }
}
