/*
 * Holds state only: a fade-in duration and elapsed time, a ventilation-rune flag, a Smoke and a
 * Traverse handle.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimMod.Monobehaviours.Runes
{
    class SmokeStopper : MonoBehaviour
    {
        public float fadeInTime = 0.2f;
        public float timeSinceAwake = 0;

        public bool fromVentilationRune = false;

        private Smoke smoke;
        private Traverse smokeFadeTimer;
    }
}
