/*
 * Drives a canopy forcefield effect on the parent object. Start hides the parent's renderers
 * through _VisibilityOverride, scales the parent by the configured radius and sizes the attached
 * camera. Once a second, render draws the scene from that camera into a float texture while the
 * rain blocker is switched on, then blurs the result in two passes. It then pushes both textures
 * and several config values to every renderer under the parent. If child surfaces named innerAdj-
 * or outerAdj- exist, a pre-cull hook shifts them along the direction to each camera before that
 * camera renders. OnDestroy removes the hook and destroys the textures.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using ValheimMod.Setup;

namespace ValheimMod.Monobehaviours
{
    public class CanopyForcefieldVFXHandler : MonoBehaviour
    {
        List<GameObject> innerAdjustingSurfaces = new List<GameObject>();
        List<GameObject> outerAdjustingSurfaces = new List<GameObject>();

        private MeshRenderer[] rends;
        private float radius;
        public Shader m_canopyShader;
        public Material blurMaterialHorizontal;
        public Material blurMaterialVertical;
        private RenderTexture canopyRenderTexture;
        private RenderTexture intermediateTexture;
        private RenderTexture blurredCanopyRenderTexture;
        public Camera camera;
        public MeshRenderer rainBlockerRenderer;
        private float randomFactor;

        void Start()
        {
            Debug.Log("CanopyForcefieldVFXHandler Starting");

            // Every started handler joins the static set and leaves it again in OnDestroy.
            allInstances.Add(this);

            GameObject fieldVis = transform.parent.gameObject;
            MaterialPropertyBlock props = new MaterialPropertyBlock();
            props.SetFloat("_VisibilityOverride", 0.0f);
            rends = fieldVis.GetComponentsInChildren<MeshRenderer>(true);
            foreach (MeshRenderer rend in rends)
            {
                rend.SetPropertyBlock(props);
            }

            randomFactor = UnityEngine.Random.Range(0.0f, 1.0f);
            radius = ConfigLoader.getFloat("canopyRuneEffectRadius");
            fieldVis.transform.localScale = new Vector3(radius, radius, radius);
            // Sets the orthographic half-height one unit larger than the configured radius.
            camera.orthographicSize = radius + 1.0f;

            findAdjustingSurfaces();

            // The hook is added only when adjusting surfaces exist. OnDestroy checks the same
            // condition to remove it, so the lists must not change in between.
            if (innerAdjustingSurfaces.Count != 0 || outerAdjustingSurfaces.Count != 0)
            {
                Camera.onPreCull += OnPreCullCallback;
            }

            // Calls render by name, first after one second and then every second.
            InvokeRepeating("render", 1, 1);
        }

        void OnDestroy()
        {
            if (innerAdjustingSurfaces.Count != 0 || outerAdjustingSurfaces.Count != 0)
            {
                Camera.onPreCull -= OnPreCullCallback;
            }
            //cleanup
            if (canopyRenderTexture != null)
            {
                Object.Destroy(canopyRenderTexture);
            }
            if (intermediateTexture != null)
            {
                Object.Destroy(intermediateTexture);
            }
            if (blurredCanopyRenderTexture != null)
            {
                Object.Destroy(blurredCanopyRenderTexture);
            }

            allInstances.Remove(this);
        }

        // Update is called once per frame
        void Update()
        {

        }

        void OnPreCullCallback(Camera cam)
        {
            // This is the unit direction from the field's center toward the camera that is about
            // to cull.
            Vector3 toCam = (cam.gameObject.transform.position - transform.parent.position).normalized;

            float visOffset = ConfigLoader.getFloat("canopyRune_visOffset");

            for (int i = 0; i < innerAdjustingSurfaces.Count; i++)
            {
                // Each successive surface is moved a further step: with visOffset 0.1, the first
                // inner surface goes to -0.1 along toCam and the second to -0.2. Inner surfaces
                // move away from the camera and outer surfaces move toward it.
                innerAdjustingSurfaces[i].transform.localPosition = toCam * (i + 1) * -visOffset;
            }
            for (int i = 0; i < outerAdjustingSurfaces.Count; i++)
            {
                outerAdjustingSurfaces[i].transform.localPosition = toCam * (i + 1) * visOffset;
            }
        }

        /// <summary>
        /// A breadth-first walk that starts at the parent itself. A transform whose name matches is
        /// collected, and its children are not searched.
        /// </summary>
        void findAdjustingSurfaces()
        {
            Queue<Transform> queue = new Queue<Transform>();
            queue.Enqueue(transform.parent);
            while (queue.Count > 0)
            {
                Transform t = queue.Dequeue();
                if (t.name.StartsWith("innerAdj-"))
                {
                    innerAdjustingSurfaces.Add(t.gameObject);
                }
                else if (t.name.StartsWith("outerAdj-"))
                {
                    outerAdjustingSurfaces.Add(t.gameObject);
                }
                else
                {
                    foreach (Transform child in t)
                    {
                        queue.Enqueue(child);
                    }
                }
            }
        }

        void createTextures()
        {
            // The resolution is read on every call but is only used for textures that do not exist
            // yet, so later config changes do not resize them.
            int resolution = ConfigLoader.getInt("canopyRune_rainshadowTexSize");
            if (canopyRenderTexture == null)
            {
                // Two float channels with a 24-bit depth buffer.
                canopyRenderTexture = new RenderTexture(resolution, resolution, 24, RenderTextureFormat.RGFloat);
            }

            if (intermediateTexture == null)
            {
                // Built from the first texture, so both blur targets share its size and format.
                intermediateTexture = new RenderTexture(canopyRenderTexture);
            }

            if (blurredCanopyRenderTexture == null)
            {
                blurredCanopyRenderTexture = new RenderTexture(canopyRenderTexture);
            }
        }

        void setRainBlock(bool active)
        {
            MaterialPropertyBlock props = new MaterialPropertyBlock();
            props.SetFloat("_ActiveRainBlocker", active ? 1.0f : 0.0f);
            // The block replaces whatever block the rain blocker renderer had before.
            rainBlockerRenderer.SetPropertyBlock(props);
        }

        void render()
        {
            createTextures();

            float currentLODBias = QualitySettings.lodBias;
            // A high LOD bias keeps more detailed LOD levels in use for distant objects during
            // this render. The previous value is restored right after.
            QualitySettings.lodBias = 10;

            camera.targetTexture = canopyRenderTexture;
            setRainBlock(true);
            // The empty replacement tag makes the camera draw every object with m_canopyShader.
            camera.RenderWithShader(m_canopyShader, "");
            // The blocker is switched off again so it is active only during the canopy render.
            setRainBlock(false);

            QualitySettings.lodBias = currentLODBias;

            //horizontal blur
            Graphics.Blit(canopyRenderTexture, intermediateTexture, blurMaterialHorizontal);
            //vertical blur + blend with intermediate
            Graphics.Blit(intermediateTexture, blurredCanopyRenderTexture, blurMaterialVertical);

            //push to shaders
            setShaderOverrides();
        }

        void setShaderOverrides()
        {
            MaterialPropertyBlock props = new MaterialPropertyBlock();
            // A fresh block replaces each renderer's whole block, so the visibility override has
            // to be set again here, as it was in Start.
            props.SetFloat("_VisibilityOverride", 0.0f);

            // Shaders receive both the sharp render and its blurred version.
            props.SetTexture("_RuneMagicSkyCanopiesTexture", canopyRenderTexture);
            props.SetTexture("_RuneMagicSkyCanopiesTextureLowRes", blurredCanopyRenderTexture);
            // The camera size and position are sent with the textures, giving shaders the area the
            // textures were rendered over.
            props.SetFloat("_RuneMagicSkyCameraOrthoSize", camera.orthographicSize);
            props.SetVector("_RuneMagicSkyCameraPos", camera.transform.position);
            // randomFactor is fixed per instance in Start, so each field gets its own stable
            // value.
            props.SetFloat("_RandomFactor", randomFactor);
            props.SetFloat("_ActiveRangeLow", ConfigLoader.getFloat("canopyRune_activeLow"));
            props.SetFloat("_ActiveRangeHigh", ConfigLoader.getFloat("canopyRune_activeHigh"));
            props.SetFloat("_NoiseSharpness", ConfigLoader.getFloat("canopyRune_noiseSharpness"));
            props.SetFloat("_VerticalFadeScale", ConfigLoader.getFloat("canopyRune_bottomFade"));

            foreach (MeshRenderer rend in rends)
            {
                rend.SetPropertyBlock(props);
            }
        }

        private static HashSet<CanopyForcefieldVFXHandler> allInstances = new HashSet<CanopyForcefieldVFXHandler>();
    }
}
