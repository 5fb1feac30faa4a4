using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ValheimMod.Setup;

namespace ValheimMod.Monobehaviours
{
    /// <summary>
    /// Fades tagged renderers by how close the object's screen position is to the left or right
    /// screen edge.
    /// </summary>
    class VisibleAtScreenEdge : MonoBehaviour
    {
        float maxVisibilityPixels = 10; //if edge of object is further than this from the screen edge, it will be completely invisible
        float visibilityMargin = 30; //object will have a windowed visibility effect between maxVisibilityPixels and maxVisibilityPixels+visibilityMargin
        private List<Renderer> renderers = new List<Renderer>();
        private MaterialPropertyBlock block = new MaterialPropertyBlock();
        private const string SHADER_PROPERTY = "_VisibleAtScreenEdgeFactor";

        private void Awake()
        {
            Renderer[] allChildren = GetComponentsInChildren<Renderer>();
            foreach (Renderer renderer in allChildren)
            {
                // Only materials exposing the fade property are kept, so others are never given a
                // property block.
                if (renderer.sharedMaterial.HasProperty(SHADER_PROPERTY))
                {
                    renderers.Add(renderer);
                }
            }
        }

        void Update()
        {
            float visibilityFactor = getVisibilityFactor();
            foreach (Renderer renderer in renderers)
            {
                // The existing block is read first so other properties already set on the renderer
                // are kept.
                renderer.GetPropertyBlock(block);
                block.SetFloat(SHADER_PROPERTY, visibilityFactor);
                renderer.SetPropertyBlock(block);
            }
        }

        public float getVisibilityFactor()
        {
            // Config is re-read every frame, so the field initial values only serve until the
            // first call.
            maxVisibilityPixels = ConfigLoader.getFloat("Ventilation_screenEdge");
            visibilityMargin = ConfigLoader.getFloat("Ventilation_screenEdgeMargin");
            Vector3 worldPos = transform.position;
            Camera cam = Utils.GetMainCamera();

            Vector3 viewPos = cam.WorldToScreenPoint(worldPos);

            float distanceFromLeft = viewPos.x; //distance from left edge is this x coord in pixels since it starts at bottom left
            float distanceFromRight = cam.pixelWidth - viewPos.x; //distance from right edge is the screen width minus the x coord
            float distanceFromHoriEdge = Mathf.Min(distanceFromLeft, distanceFromRight);

            // With edge 10 and margin 30: 10 px or less from an edge gives 1, 25 px gives 0.5, and
            // 40 px or more gives 0.
            return Mathf.Lerp(1, 0, Mathf.InverseLerp(maxVisibilityPixels, maxVisibilityPixels + visibilityMargin, distanceFromHoriEdge));
        }
    }
}
