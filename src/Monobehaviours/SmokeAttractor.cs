using UnityEngine;
using ValheimMod.Setup;
using ValheimMod.Monobehaviours.Runes;

namespace ValheimMod.Monobehaviours
{
    /* This is a cut-down replica of the Unity Simulation Space module.  It's not quite up to the same features, but it's up to making the
     * ventilation rune's effect, and doesn't need a custom DLL that modders would have to deploy along with. */
    public class SmokeAttractor : MonoBehaviour
    {
        /// <summary>
        /// Holds the original force of each of the three axes, so the attraction can be undone.
        /// </summary>
        private ParticleSystem.MinMaxCurve[] initialForces = new ParticleSystem.MinMaxCurve[3];
        public float speed = 1;
        public float maxDistance = 2.5f;
        public float fadeBand = 2;
        private AnimationCurve sizeFadeCurve;
        private AnimationCurve colorFadeCurve;
        private ParticleSystem smoke;
        private ParticleSystem.MinMaxCurve initialEmission;

        /// <summary>
        /// Shared buffer across all attractors, so at most 256 particles are read at once.
        /// </summary>
        private static ParticleSystem.Particle[] particles = new ParticleSystem.Particle[256];
    }
}
