using System;
using System.Collections.Generic;
using UnityEngine;
using ValheimMod.Setup;

namespace ValheimMod.Monobehaviours.InProgress
{
    /// <summary>
    /// Each frame it sets child particle shapes to a configured radius and rescales emission to
    /// keep density.
    /// </summary>
    class RadiusIndicatorGhostVFX : MonoBehaviour
    {
        /* 
         * Usage:
         * Create particle systems at center(?) of our indicator prefab (Keep the prefab as small as possible)
         * Attach RadiusIndicatorGhostVFX and set it's radiusConfigKey to the width setting (example: ConfigLoader.getFloat("PindicatorWidth"))
         */

        /// <summary>
        /// Read on every Update, so config changes apply live. Must name an existing float setting.
        /// </summary>
        public string radiusConfigKey = "";
        private List<ParticleSystem> pSystems = new List<ParticleSystem>();

        private Dictionary<ParticleSystem, float> originalRadii = new Dictionary<ParticleSystem, float>();
        private Dictionary<ParticleSystem, float> originalEmission = new Dictionary<ParticleSystem, float>();

        void Awake()
        {
            foreach (ParticleSystem pSystem in GetComponentsInChildren<ParticleSystem>())
            {
                pSystems.Add(pSystem);
                ParticleSystem.ShapeModule shape = pSystem.shape;
                originalRadii[pSystem] = shape.radius;

                ParticleSystem.EmissionModule emission = pSystem.emission;
                // Only the constant of the rate curve is stored. Curve modes are not preserved.
                originalEmission[pSystem] = emission.rateOverTime.constant;
            }
        }

        // Update is called once per frame
        void Update()
        {
            float newRadius = ConfigLoader.getFloat(radiusConfigKey);
            // Resets world rotation every frame so the indicator ignores the ghost's orientation.
            transform.rotation = Quaternion.LookRotation(Vector3.forward, Vector3.up);
            foreach (ParticleSystem pSystem in pSystems)
            {
                ParticleSystem.ShapeModule shape = pSystem.shape;
                shape.radius = newRadius;

                ParticleSystem.EmissionModule emission = pSystem.emission;

                if (shape.shapeType == ParticleSystemShapeType.Cone)
                {
                    //emission should be constant regardless of radius, factor in radius (circumference times length)
                    float originalQuantity = 2 * (float)Math.PI * originalRadii[pSystem] * shape.length;
                    float newQuantity = 2 * (float)Math.PI * newRadius * shape.length;
                    ParticleSystem.MinMaxCurve rate = emission.rateOverTime;
                    rate.constant = newQuantity / originalQuantity * originalEmission[pSystem];
                    emission.rateOverTime = rate;
                }
                else if (shape.shapeType == ParticleSystemShapeType.Sphere)
                {
                    //emission should be constant regardless of radius, factor in radius (surface area of a sphere)
                    float originalQuantity = (float)Math.PI * 4 * originalRadii[pSystem] * originalRadii[pSystem];
                    float newQuantity = (float)Math.PI * 4 * newRadius * newRadius;
                    ParticleSystem.MinMaxCurve rate = emission.rateOverTime;
                    rate.constant = newQuantity / originalQuantity * originalEmission[pSystem];
                    emission.rateOverTime = rate;
                }
            }
        }
    }
}
