/*
 * Holds state for a rune linked to a SmokeSpawner: Traverse and MethodInfo handles into the
 * spawner, a material and light, timers for glow and spawn checks, and lists of smoke particle
 * systems. A static set can collect instances, and a static flag is open to any class.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace ValheimMod.Monobehaviours.Runes
{
    class VentilationRune : MonoBehaviour
    {
        /// <summary>
        /// Any class can read this, but only this class can set it.
        /// </summary>
        public bool isBlocked { get; private set; }

        private Traverse spawnerTime;
        private MethodInfo spawnerSpawn;
        private static float MIN_SMOKE_SPAWN_RADIUS = 0.2f;

        private Material projectorMaterial;
        private Light pointLight;
        /// <summary>
        /// A single static buffer of 256 particles, shared by every instance.
        /// </summary>
        private static ParticleSystem.Particle[] particles = new ParticleSystem.Particle[256]; //2^8

        public SmokeSpawner spawner;
        public GameObject activeEffects;

        private float timeSinceGlowCheck;
        private float glowCheckDelay = 1;
        private float nearbyFireSize;
        private float lastBlockedChangeTime;
        private float lastSpawnCheck;
        private float spawnDelay = 0.5f;
        private float targetTemperature;
        private float targetMaxEmissive;
        private float targetDesaturation;

        public List<ParticleSystem> directSmokeSystems = new List<ParticleSystem>();
        public List<ParticleSystem> areaSmokeSystems = new List<ParticleSystem>();
        private GameObject burnArea;
        private SphereCollider smokedArea;

        private static HashSet<VentilationRune> allInstances = new HashSet<VentilationRune>();

        private int smokeLayer;

        public static bool isVentilationRuneSpawning = false;
    }
}
