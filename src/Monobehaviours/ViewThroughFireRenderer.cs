/*
 * Just before the main camera draws, renders a second camera's view with a replacement shader into
 * a float render texture, then publishes that texture as a global shader texture. A static
 * SINGLETON holds the one live instance, and duplicate instances destroy their own game object.
 * The texture is sized from the main camera's pixel size times a config factor and rebuilt
 * whenever that size changes.
 */
using Microsoft.Win32.SafeHandles;
using UnityEngine;
using ValheimMod.Setup;

namespace ValheimMod.Monobehaviours
{
    public class ViewThroughFireRenderer : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared by destroySingleton.
        /// </summary>
        public static ViewThroughFireRenderer SINGLETON { get; private set; }

        public Shader particlesDepthShader;
        public Camera ventCam;
        private RenderTexture screenTex;
        private void Awake()
        {
            if (SINGLETON != null && SINGLETON != this)
            {
                Destroy(this.gameObject);
                return;
            }
            SINGLETON = this;
            // The subscription to the static event is removed in OnDestroy, so a destroyed
            // instance is no longer called.
            Camera.onPreRender += OnPreRenderCallback;
        }

        void OnDestroy()
        {
            destroyTex();
            Camera.onPreRender -= OnPreRenderCallback;
        }

        public static void destroySingleton()
        {
            
            if (SINGLETON != null)
            {
                Destroy(SINGLETON.gameObject);
                // Cleared at once because Unity's Destroy is deferred to frame end.
                SINGLETON = null;
            }
        }

        void setupTex()
        {
            // Example: a 1920×1080 camera with a factor of 0.5 gives a 960×540 texture.
            int width = (int)(ventCam.pixelWidth * ConfigLoader.getFloat("Ventilation_renderTexResolution"));
            int height = (int)(ventCam.pixelHeight * ConfigLoader.getFloat("Ventilation_renderTexResolution"));
            if (screenTex != null)
            {
                if (screenTex.width != width || screenTex.height != height)
                {
                    destroyTex();
                }
            }
            
            if (screenTex == null)
            {
                Debug.Log("Creating viewThroughFire tex");
                screenTex = new RenderTexture(width, height, 24, RenderTextureFormat.ARGBFloat);
            }
        }

        void destroyTex()
        {
            if (screenTex != null)
            {
                Debug.Log("Destroying viewThroughFire tex");
                Destroy(screenTex);
                screenTex = null;
            }
        }

        private void OnPreRenderCallback(Camera cam)
        {
            // The callback fires for every camera, including ventCam's own render, so only the
            // main camera goes on.
            if (cam != Utils.GetMainCamera())
            {
                return;
            }
            Profiler.start("ViewThroughFireRenderer-prerenderCallback");

            Profiler.start("ViewThroughFireRenderer-camSetup");
            //set up the camera
            ventCam.CopyFrom(cam);
            ventCam.clearFlags = CameraClearFlags.SolidColor;
            ventCam.backgroundColor = Color.black;
            ventCam.renderingPath = RenderingPath.Forward;
            ventCam.allowMSAA = false;
            ventCam.allowHDR = false;
            if (ConfigLoader.getBool("Ventilation_renderTexLayer"))
            {
                // Without this flag, ventCam keeps the culling mask copied from the main camera.
                ventCam.cullingMask = LayerMask.GetMask("Piece");
            }
            Profiler.stop("ViewThroughFireRenderer-camSetup");

            Profiler.start("ViewThroughFireRenderer-texSetup");
            setupTex();
            Profiler.stop("ViewThroughFireRenderer-texSetup");

            Profiler.start("ViewThroughFireRenderer-render");
            render();
            Profiler.stop("ViewThroughFireRenderer-render");
            Profiler.stop("ViewThroughFireRenderer-prerenderCallback");
        }

        void render()
        {
            float originalLodBias = QualitySettings.lodBias;
            // LOD bias is raised only for this render and restored afterward.
            QualitySettings.lodBias = 10;
            ventCam.targetTexture = screenTex;
            // With a replacement tag given, objects whose shaders lack that tag are not drawn into
            // the texture.
            ventCam.RenderWithShader(particlesDepthShader, "runemagicVentilationParticlesDisplay");
            QualitySettings.lodBias = originalLodBias;
            Shader.SetGlobalTexture(Shader.PropertyToID("runemagic_ventilationScreenTex"), screenTex);
        }
    }
}
