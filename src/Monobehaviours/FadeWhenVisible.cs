using System.Collections.Generic;
using UnityEngine;

namespace ValheimMod.Monobehaviours
{
    //causes a renderer to fade when visible to the player. Requires fading shaders.
    class FadeWhenVisible : MonoBehaviour
    {
        private const string SHADER_PROPERTY = "_FadeWhenVisibleFactor";

        //duration the player has to be very close before this begins to fade out.
        public float timeUntilFade = 0.5f;

        //duration for the fade to complete, once it has started to happen.
        public float fadeAwayTime = 2.0f;

        //time the player has to go without looking at the thing, before it fades back in.
        public float invisibleTime = 5.0f;

        private List<Renderer> renderers = new List<Renderer>();

        //fade factor, between 0 and 1.
        private float currentVisibility;
        private float timeOnscreen;
        private float timeOffscreen;

        MaterialPropertyBlock block = new MaterialPropertyBlock();

        void Awake()
        {
            Renderer[] childs = GetComponentsInChildren<Renderer>();
            foreach (Renderer rend in childs) {
                // Only renderers whose shared material has the fade property are kept; a renderer
                // without a material throws here.
                if(rend.sharedMaterial.HasProperty(SHADER_PROPERTY))
                {
                    renderers.Add(rend);
                }
            }

            currentVisibility = 1.0f;

            timeOnscreen = 0.0f;
            timeOffscreen = 0.0f;
        }

        // Update is called once per frame
        void Update()
        {
            // The inspector values are overwritten from the config each frame.
            timeUntilFade = global::ValheimMod.Setup.ConfigLoader.getFloat("Ventilation_edgeFade_timeUntilFade");
            fadeAwayTime = global::ValheimMod.Setup.ConfigLoader.getFloat("Ventilation_edgeFade_fadeAwayTime");
            invisibleTime = global::ValheimMod.Setup.ConfigLoader.getFloat("Ventilation_edgeFade_invisibleTime");

            Camera cam = Utils.GetMainCamera();
            bool visible = isVisible(cam);
            if (!visible)
            {
                timeOffscreen += Time.deltaTime;
                if(timeOnscreen > 0.0f)
                {
                    // On leaving the screen after being seen, the object drops straight to fully
                    // faded until invisibleTime has passed.
                    currentVisibility = 0.0f;
                }
                timeOnscreen = 0.0f;
                if(timeOffscreen >= invisibleTime)
                {
                    // The object comes back all at once, not as a fade.
                    currentVisibility = 1.0f;
                }
            }
            else
            {
                timeOnscreen += Time.deltaTime;
                timeOffscreen = 0.0f;

                if(timeOnscreen > timeUntilFade)
                {
                    // The fade starts after timeUntilFade seconds on screen and goes from 1 to 0
                    // in fadeAwayTime seconds.
                    currentVisibility = Mathf.MoveTowards(currentVisibility, 0.0f, Time.deltaTime / fadeAwayTime);
                }
            }        

            foreach(Renderer rend in renderers)
            {
                // Reads the existing block first so other properties on the renderer are kept.
                rend.GetPropertyBlock(block);
                block.SetFloat(SHADER_PROPERTY, currentVisibility);
                rend.SetPropertyBlock(block);
            }
        }

        bool isVisible(Camera cam)
        {
            var screenPoint = cam.WorldToViewportPoint(transform.position);

            // A point behind the camera can still project into the viewport range, so it is ruled
            // out first.
            if (screenPoint.z <= 0.0f)
            {
                return false;
            }
            
            // Tests only the object's pivot, not its bounds.
            return screenPoint.x >= 0.0f && screenPoint.x <= 1.0f && screenPoint.y >= 0.0f && screenPoint.y <= 1.0f;
        }
    }
}
