using System.Linq;
using UnityEngine;

namespace ValheimMod
{
    public class BurningEdgeSpawnEffect : MonoBehaviour
    {
        //start transparent, and fade into being solid by the time the timer expires
        public float spawnEffectTime = 3;
        public AnimationCurve fadeIn;
        //stay solid for this duration, then reset timer to 0
        public float pause = 2;

        float timer = 0;

        Renderer _renderer;
        int shaderProperty;
        // Start is called before the first frame update
        void Start()
        {
            // The property name is case-sensitive and must match the dissolve shader's cutoff
            // property exactly.
            shaderProperty = Shader.PropertyToID("_cutoff");

            Renderer[] renderers = gameObject.GetComponentsInChildren<Renderer>(true);
            foreach(Renderer r in renderers)
            {
                Debug.Log($"Shader name: {r.material.shader.name}");
            }
            // Single throws if the object has zero or more than one renderer using
            // Custom/Dissolve. Because of that, _renderer can never be null after Start.
            _renderer = renderers.Single(r => r.material.shader.name.Equals("Custom/Dissolve"));
            //Alpha from 1 (transparent) to 0 (solid)
            fadeIn = AnimationCurve.Linear(0, 1, 1, 0);
        }

        // Update is called once per frame
        void Update()
        {
            //Only say we are done if we are past fade in & pause
            if (timer < spawnEffectTime + pause)
            {
                timer += Time.deltaTime;
            }
            //Okay to be done if we're past pause time
            else
            {
                // With the defaults the cycle repeats every 5 s: 3 s of fading in, then 2 s solid,
                // then it snaps back to transparent.
                timer = 0;
            }
            if (_renderer != null)
            {
                // InverseLerp clamps to 1 once the timer passes spawnEffectTime, so the curve
                // stays at 0, fully solid, throughout the pause.
                _renderer.material.SetFloat(shaderProperty, fadeIn.Evaluate(Mathf.InverseLerp(0, spawnEffectTime, timer)));
            }
            return;
        }
    }
}
