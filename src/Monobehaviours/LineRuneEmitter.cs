/*
 * Spawns homing rune spawners along a line at a configured rate, each one crossing a local box
 * from its back edge to its front edge. Update turns elapsed time into a count of whole emissions.
 * For each emission it places a spawner at a random point across the line's length and gives it a
 * temporary target straight ahead. Spawner speed comes from the networked object's stored data,
 * and the other rune settings are read from config again on every emission.
 */
using System;
using UnityEngine;
using ValheimMod.Setup;

namespace ValheimMod.Monobehaviours
{
    class LineRuneEmitter : MonoBehaviour
    {
        /// <summary>
        /// Key under which the networked object stores the spawner speed; Update falls back to 7
        /// when nothing is stored under it.
        /// </summary>
        public static readonly string SPEED_KEY = "emittedRuneSpeed";
        public float length = 1f;
        public float emittedRuneSpeed = 0;
        public float emissionRate = 1;
        public float distance = 1;
        public GameObject spawnerPrefab;

        private float countSinceLastEmission = 0;

        void Awake()
        {
            this.emissionRate = ConfigLoader.getFloat("oceanCurrentRuneEmission");
            var scale = ConfigLoader.getFloat("oceanCurrentRuneScale");
            // TransformPoint in Update includes this scale, so length and distance are scaled
            // local units, not world units.
            this.transform.localScale = new Vector3(scale, scale, scale);
        }

        void Update() {
            // Fractional emissions carry over between frames: at rate 3 with a 0.5 s frame the
            // count rises by 1.5 from 0, one spawner is made and 0.5 remains.
            countSinceLastEmission += emissionRate * Time.deltaTime;
            // The test is strictly greater than one, so a count of exactly 1.0 waits for the next
            // frame.
            while(countSinceLastEmission > 1)
            {
                countSinceLastEmission -= 1;
                // Spans half the length on each side of the origin along the local x axis.
                var diffusionOffset = UnityEngine.Random.Range(-0.5f, 0.5f) * length * Vector3.left;
                var instance = Instantiate(spawnerPrefab, this.transform.TransformPoint(diffusionOffset - distance*Vector3.forward/2), Quaternion.identity);
                var runeSpawner = instance.GetComponent<HomingSpawner>();
                var target = new GameObject("targetOffset");
                target.transform.position = transform.TransformPoint(diffusionOffset + distance*Vector3.forward/2);
                runeSpawner.target = target.transform;
                runeSpawner.startDelay = 0;
                runeSpawner.speed = GetComponent<ZNetView>().GetZDO().GetFloat(LineRuneEmitter.SPEED_KEY, 7);
                // The target goes a second after the spawner reaches it, and the spawner with it.
                Destroy(target, Vector3.Distance(instance.transform.position, target.transform.position) / runeSpawner.speed + 1f);
                runeSpawner.emissionDistance = ConfigLoader.getFloat("emissionDistance");
                runeSpawner.activeRunes = ConfigLoader.getInt("oceanCurrentActiveRunes");
                var color = ColorUtils.applyIntensity(new Color(0, 130f/255, 1), ConfigLoader.getFloat("oceanCurrentRuneIntensity"));
                // The colour and size are set on the rune prefab the spawner uses, so config
                // changes take effect from the next emission.
                runeSpawner.runePrefab.GetComponent<SpriteRenderer>().material.SetColor("_EmissionColor", color);
                runeSpawner.runePrefab.transform.localScale = new Vector3(1, 1, 1) * ConfigLoader.getFloat("oceanCurrentRuneSize");
            }
        }

        void OnDrawGizmos() {
            Gizmos.matrix = transform.localToWorldMatrix;
            Gizmos.color = Color.blue;
            // Blue box is the travel region around the origin, white is the emission line.
            Gizmos.DrawWireCube(Vector3.zero, new Vector3(length,0.1f,distance));
            Gizmos.color = Color.white;
            Gizmos.DrawWireCube(Vector3.zero, new Vector3(length, 0.1f, 0.1f));
        }
    }
}
