/*
 * Replaces every live particle of the attached particle system with a homing rune spawner each
 * frame. Update copies the particles into a buffer and zeroes each one's lifetime. For each
 * particle it spawns a spawner at the particle's position, aimed at where the particle would be
 * after its start lifetime at its current velocity. The buffer is then written back.
 */
using System;
using UnityEngine;

namespace ValheimMod.Monobehaviours {
    // Takes a particles system, and every frame convert each particle to a rune-emitter
    class ParticleToRuneConverter : MonoBehaviour
    {
        private ParticleSystem psystem;
        public GameObject spawnerPrefab;
        /// <summary>
        /// Shared by all instances; GetParticles fills at most 256 entries, so any particles past
        /// that are not converted in that frame.
        /// </summary>
        static ParticleSystem.Particle[] particles = new ParticleSystem.Particle[256];

        void Awake()
        {
            psystem = GetComponent<ParticleSystem>();
            if(psystem == null)
            {
                Debug.Log("ParticleToRuneConverter didn't have a particle system attached, destroying");
                UnityEngine.Object.Destroy(this);
            }
        }

        void Update()
        {
            int numParticles = psystem.GetParticles(particles);
            for(int i = 0; i < numParticles; i++)
            {
                // Zeroing the lifetime only takes effect when SetParticles writes the buffer back
                // at the end of Update.
                particles[i].remainingLifetime = 0;
                var instance = Instantiate(spawnerPrefab);
                var runeSpawner = instance.GetComponent<HomingSpawner>();
                instance.transform.position = particles[i].position;
                runeSpawner.startDelay = 0;
                runeSpawner.speed = particles[i].totalVelocity.magnitude;
                runeSpawner.emissionDistance = 0.15f;
                runeSpawner.activeRunes = 10;
                runeSpawner.lockToHorizontal = false;
                var target = new GameObject("targetOffset");
                // With velocity (0,0,2) and start lifetime 3 the target lands 6 units along z, and
                // the speed is 2.
                target.transform.position = instance.transform.position + particles[i].totalVelocity * particles[i].startLifetime;
                runeSpawner.target = target.transform;
            }
            psystem.SetParticles(particles, numParticles);
        }
    }
}
