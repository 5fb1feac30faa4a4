/*
 * Moves toward target at speed and leaves a trail of short-lived rune particles, one every
 * emissionDistance travelled, destroying itself when the target is gone or within 0.1 units. Until
 * startDelay runs out it stays in place and emits every frame. Every particle of one spawner shows
 * the same rune, chosen on the first emission: a letter on a TextMesh when the prefab root has no
 * SpriteRenderer, otherwise a sprite from the rune sheet.
 */
using System;
using UnityEngine;
using ValheimMod.Setup;

namespace ValheimMod.Monobehaviours
{
    class HomingSpawner : MonoBehaviour
    {
        public Transform target;
        public float startDelay = 0f;
        public float speed = 7f;
        public float emissionDistance = 1f;
        public int activeRunes = 4;
        public bool lockToHorizontal = false;
        public GameObject runePrefab;

        private float distanceSinceLastEmission = 0;
        private string rune = null;

        private void Update()
        {
            float dt = Time.deltaTime;

            if (target == null)
            {
                UnityEngine.Object.Destroy(gameObject);
                return;
            }

            startDelay -= dt;

            if (startDelay > 0)
            {
                emitParticle();
                return;
            }

            Vector3 targetPos = target.position;
            Vector3 diff = targetPos - gameObject.transform.position;
            // The step is capped by the remaining distance, so it never overshoots. With
            // emissionDistance 1, 0.7 already travelled and a 0.5 step, it moves 0.3, emits, then
            // moves the last 0.2 and carries that into distanceSinceLastEmission.
            float dist = Math.Min(diff.magnitude, dt * speed);
            if (distanceSinceLastEmission + dist > emissionDistance)
            {
                move(emissionDistance - distanceSinceLastEmission);
                emitParticle();
                dist -= emissionDistance - distanceSinceLastEmission;
                distanceSinceLastEmission = 0;
            }

            while (dist > emissionDistance)
            {
                move(emissionDistance);
                emitParticle();
                dist -= emissionDistance;
            }

            move(dist);

            distanceSinceLastEmission += dist;

            if ((targetPos - gameObject.transform.position).magnitude < .1)
            {
                UnityEngine.Object.Destroy(gameObject);
            }
        }

        private void move(float distance)
        {
            Vector3 targetPos = target.position;
            Vector3 diff = targetPos - gameObject.transform.position;
            transform.position += diff.normalized * distance;
        }

        /// <summary>
        /// Sprite runes get two particles facing opposite ways along the travel direction; text
        /// runes get one.
        /// </summary>
        private void emitParticle()
        {
            emitParticle(true);
            if (!isText())
            {
                emitParticle(false);
            }
        }

        private void emitParticle(bool facing)
        {
            if (rune == null)
            {
                if (isText())
                {
                    rune = getRandomRune();
                }
                else
                {
                    // Integer Random.Range excludes its upper bound, giving sprite indices 0 to
                    // 18.
                    rune = "RunesSheet_" + UnityEngine.Random.Range(0, 19).ToString();
                }
            }

            Vector3 dir = target.position - gameObject.transform.position;
            if (lockToHorizontal)
            {
                dir.y = 0;
            }

            if (!facing)
            {
                dir *= -1;
            }

            Quaternion orientation = Quaternion.LookRotation(dir, Vector3.up);
            GameObject particle = UnityEngine.Object.Instantiate<GameObject>(runePrefab, transform.position, orientation);

            SpriteFadeInOut fade = particle.AddComponent<SpriteFadeInOut>();
            // Lifetime equals the time to travel activeRunes emission spacings, for example 4 * 1
            // / 7 ≈ 0.57 s, so about activeRunes particles are visible at once; half of it fades
            // in and half fades out.
            fade.lifeTime = activeRunes * emissionDistance / speed;
            fade.fadeInTime = fade.lifeTime * .5f;
            fade.fadeOutTime = fade.lifeTime * .5f;

            if (isText())
            {
                TextMesh text = particle.getComponentInChildrenAll<TextMesh>();
                text.text = rune;
                text.characterSize = ConfigLoader.getFloat("floatingTextRuneSize");
            }
            else
            {
                SpriteRenderer renderer = particle.getComponentInChildrenAll<SpriteRenderer>();
                renderer.sprite = AssetLoader.GetSpriteFromAssetBundle("RunesSheet.png", rune);
            }
        }

        private string getRandomRune()
        {
            char[] allRunes = "abdfghjklmnpsxyz".ToCharArray();
            return allRunes[UnityEngine.Random.Range(0, allRunes.Length)].ToString();
        }

        private bool isText()
        {
            return runePrefab.GetComponent<SpriteRenderer>() == null;
        }
    }
}
