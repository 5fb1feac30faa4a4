/*
 * Holds per-instance state for tracking ventilation smoke and fire: separate base and effect sets
 * of particle systems for smoke and for fire, an effect holder, the owning rune with an
 * ownership-check delay and last check time, a fire size, and a static set of every instance.
 */
using System.Collections.Generic;
using UnityEngine;
using ValheimMod.Setup;

namespace ValheimMod.Monobehaviours
{
    class VentilationSmokeTracker : MonoBehaviour
    {
        public static HashSet<VentilationSmokeTracker> allInstances = new HashSet<VentilationSmokeTracker>();
        private HashSet<ParticleSystem> baseSmokeSystems = new HashSet<ParticleSystem>();
        private HashSet<ParticleSystem> baseFireSystems = new HashSet<ParticleSystem>();
        private HashSet<ParticleSystem> vfxSmokeSystems = new HashSet<ParticleSystem>();
        private HashSet<ParticleSystem> vfxFireSystems = new HashSet<ParticleSystem>();
        private GameObject vfxHolder;
        float ownershipCheckDelay = 1;
        Runes.VentilationRune owningRune;
        float lastOwnershipCheck;
        public float fireSize;
    }
}
