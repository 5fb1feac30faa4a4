/*
 * Fades a spawned sprite or text in, holds it, fades it out, and destroys it once lifeTime seconds
 * have passed. Awake finds the first SpriteRenderer and the first TextMesh among the children. It
 * splits the sprite's emission color, or failing that the text color, into a base color and an
 * intensity, and then starts fully transparent. Each frame, Update turns elapsed time into an
 * opacity, and setOpacity applies it.
 */
using System;
using UnityEngine;
using ValheimMod.Setup;

namespace ValheimMod.Monobehaviours
{
    class SpriteFadeInOut : MonoBehaviour
    {
        public float lifeTime = 6;
        public float fadeInTime = 1;
        public float fadeOutTime = 2;

        private SpriteRenderer sprite;
        private TextMesh text;
        private float secondsSinceSpawn;
        private Color32 originalColor;
        private float originalIntensity;

        void Awake()
        {
            sprite = ValheimMod.getComponentInChildrenAll<SpriteRenderer>(gameObject);
            text = ValheimMod.getComponentInChildrenAll<TextMesh>(gameObject);

            if (sprite != null)
            {
                ColorUtils.DecomposeHdrColor(sprite.material.GetColor("_EmissionColor"), out originalColor, out originalIntensity);
            }
            else if (text != null)
            {
                ColorUtils.DecomposeHdrColor(text.color, out originalColor, out originalIntensity);
            }

            setOpacity(0);
        }

        // Update is called once per frame
        void Update()
        {
            secondsSinceSpawn += Time.deltaTime;
            // With the defaults 6, 1 and 2: at 0.5 s the opacity is 0.5; from 1 s to 4 s it is 1;
            // at 5 s it is (6-5)/2 = 0.5.
            if (secondsSinceSpawn < fadeInTime)
            {
                setOpacity(secondsSinceSpawn / fadeInTime);
            }
            else if (secondsSinceSpawn > lifeTime - fadeOutTime)
            {
                float timeUntilDeath = lifeTime - secondsSinceSpawn;
                setOpacity(timeUntilDeath / fadeOutTime);
            }
            else
            {
                setOpacity(1);
            }

            if (secondsSinceSpawn >= lifeTime)
            {
                UnityEngine.Object.Destroy(gameObject);
            }
        }

        private void setOpacity(float alpha)
        {
            if (sprite != null)
            {
                // Fade-mode materials get a black color whose alpha is opacity raised to a
                // configured power, clamped to 0..1. Other modes instead lerp the emission
                // intensity from a configured minimum up to the original intensity.
                if (StandardShaderUtils.GetRenderMode(sprite.material) == StandardShaderUtils.BlendMode.Fade)
                {
                    sprite.material.SetColor("_Color", new Color(0, 0, 0, Mathf.Clamp01(Mathf.Pow(alpha, ConfigLoader.getFloat("SpriteFadeInOutMaxOpacity")))));
                }
                else
                {
                    sprite.material.SetColor("_EmissionColor",
                        ColorUtils.applyIntensity(originalColor, Mathf.Lerp(ConfigLoader.getFloat("SpriteFadeInOutMinIntensity"), originalIntensity, alpha)));
                }
            }
            if (text != null)
            {
                text.color = new Color(text.color.r, text.color.g, text.color.b, Mathf.Clamp(alpha, 0, 1));
            }
        }
    }
}
