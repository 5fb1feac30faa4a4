/*
 * Restores the ground around the rune in stages, on the client that owns the rune. First it grows
 * a repaint radius outward at a configured speed and clears terrain paint inside it. Next it eases
 * each owned terrain vertex's smooth and level deltas toward zero. Last it destroys the rune's
 * network object. PostZNetViewAwake sets up the owner: it claims the surrounding terrain
 * compilers, takes references to their private delta arrays by reflection, and removes nearby
 * terrain modifiers. The update stages then write into those arrays. Non-owners only read the
 * synced radii from the ZDO to drive the glow, and every client keeps the rune at ground height
 * each frame.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using ValheimMod.Setup;

namespace ValheimMod.Monobehaviours
{
    class StagedRestorationRune : MonoBehaviour, ZNetViewHook, ResizableRune
    {
        /// <summary>
        /// The owner writes both ZDO keys; non-owners read the base radius once at setup and the
        /// repaint radius every frame.
        /// </summary>
        private const string BASE_RADIUS_KEY = "radius";
        private const string REPAINT_RADIUS_KEY = "repaintRadius";

        /// <summary>
        /// Set through setSize. On non-owners it is overwritten from the ZDO in PostZNetViewAwake.
        /// </summary>
        public float effectRadius = 0;
        private float adjustmentSpeed;
        private float minAdjust;
        private float repaintSpeed;

        /// <summary>
        /// These dictionaries are filled only on the owner. The arrays are the compiler's own
        /// private field references, so writes here change the compiler's data directly. Vertices
        /// are indexed row-major as z * (m_width + 1) + x.
        /// </summary>
        private List<TerrainComp> affectedTerrain = new List<TerrainComp>();
        private Dictionary<TerrainComp, Heightmap> heightmaps = new Dictionary<TerrainComp, Heightmap>();
        private Dictionary<TerrainComp, float[]> smoothDeltas = new Dictionary<TerrainComp, float[]>();
        private Dictionary<TerrainComp, float[]> levelDeltas = new Dictionary<TerrainComp, float[]>();
        private Dictionary<TerrainComp, bool[]> modifiedHeights = new Dictionary<TerrainComp, bool[]>();

        /// <summary>
        /// Private TerrainComp methods, looked up by reflection once on the owner and invoked
        /// through propagateChanges and the repaint stage.
        /// </summary>
        private MethodInfo saveMethod;
        private MethodInfo repaintMethod;

        private ZNetView nview;
        private GameObject glowVFX;
        private MeshRenderer glowVFXRenderer;
        /// <summary>
        /// Starts in REPAINTING, so paint is cleared across the whole radius before any heights are
        /// eased.
        /// </summary>
        private Stage stage = Stage.REPAINTING;
        private float repaintRadius;

        private enum Stage
        {
            CHANGING_HEIGHTS, REPAINTING, FINISHED
        }

        /// <summary>
        /// While PlayerPatch.PlayerCreatingGhost is set, the component removes itself before doing
        /// any work. Otherwise it drops the RuneProjector on the same object.
        /// </summary>
        void Awake()
        {
            if (PlayerPatch.PlayerCreatingGhost)
            {
                Destroy(this);
                return;
            }
            Debug.Log($"Starting restoration with radius {effectRadius}");
            Destroy(this.GetComponent<RuneProjector>());
            nview = this.GetComponent<ZNetView>();
        }

        /// <summary>
        /// Unity's Destroy in Awake takes effect only at the end of the frame, so the ghost flag is
        /// checked again here.
        /// </summary>
        public void PostZNetViewAwake(ZNetView view)
        {
            if (PlayerPatch.PlayerCreatingGhost)
            {
                return;
            }
            ConfigLoader.cacheConfig();
            adjustmentSpeed = ConfigLoader.getFloat("RestorationRune_adjustmentSpeed");
            minAdjust = ConfigLoader.getFloat("RestorationRune_minAdjust");
            repaintSpeed = ConfigLoader.getFloat("RestorationRune_repaintSpeed");

            // Every client instantiates the glow. Only the owner also gathers terrain state.
            glowVFX = Instantiate(AssetLoader.GetPrefabFromAssetBundle("RuneProjector_RestorationRune"), this.transform);
            glowVFXRenderer = glowVFX.GetComponentInChildren<MeshRenderer>();
            float vfxScaleAdjust = ConfigLoader.getFloat("RestorationRune_vfxScaleAdjust");
            if (!view.IsOwner())
            {
                // Non-owners take the owner's published radius and scale the rune's own transform
                // by it on x and z.
                effectRadius = view.GetZDO().GetFloat(BASE_RADIUS_KEY, 0);
                glowVFX.transform.localScale = new Vector3(vfxScaleAdjust, 1, vfxScaleAdjust);
                this.transform.localScale = new Vector3(effectRadius,1,effectRadius);
            }
            else
            {
                //setup repaintRadius
                view.GetZDO().Set(BASE_RADIUS_KEY, effectRadius);
                // The owner publishes its base radius and resets the synced repaint radius to
                // zero, so every client's glow starts unpainted.
                view.GetZDO().Set(REPAINT_RADIUS_KEY, 0);
                glowVFX.transform.localScale = new Vector3(vfxScaleAdjust, 1, vfxScaleAdjust);
                setVFXInnerRadius(0);

                List<Heightmap> surroundingHeightmaps = new List<Heightmap>();
                Heightmap.FindHeightmap(this.transform.position, effectRadius, surroundingHeightmaps);
                foreach (var heightmap in surroundingHeightmaps)
                {
                    // Ownership of each compiler's view is claimed so this client can write and
                    // save its deltas. Compilers this client does not own are skipped in
                    // UpdateOwner.
                    TerrainComp comp = heightmap.GetAndCreateTerrainCompiler();
                    ZNetView terrainView = comp.gameObject.GetComponent<ZNetView>();
                    if (!comp.IsOwner())
                    {
                        terrainView.ClaimOwnership();
                    }
                    affectedTerrain.Add(comp);
                    heightmaps[comp] = heightmap;
                    // The `as` casts give null if a field holds a different type.
                    smoothDeltas[comp] = Traverse.Create(comp).Field("m_smoothDelta").GetValue() as float[];
                    levelDeltas[comp] = Traverse.Create(comp).Field("m_levelDelta").GetValue() as float[];
                    modifiedHeights[comp] = Traverse.Create(comp).Field("m_modifiedHeight").GetValue() as bool[];
                }

                saveMethod = typeof(TerrainComp).GetMethod("Save", BindingFlags.Instance | BindingFlags.NonPublic);
                repaintMethod = typeof(TerrainComp).GetMethod("PaintCleared", BindingFlags.Instance | BindingFlags.NonPublic);


                // Modifiers inside the radius are removed once, at setup, on the owner only.
                removeOldTerrainMods();
            }
        }

        /// <summary>
        /// Ownership is checked every frame, so the branch follows the ZNetView's current owner.
        /// </summary>
        void Update()
        {
            if (nview.IsOwner())
            {
                UpdateOwner();
            }
            else
            {
                setVFXInnerRadius(nview.GetZDO().GetFloat(REPAINT_RADIUS_KEY,0));
            }
            //set this gameobject to the height
            float height;
            // Snaps the rune to the terrain height every frame, so it follows the ground as that
            // ground is reshaped.
            Heightmap.GetHeight(this.transform.position, out height);
            Vector3 pos = this.transform.position;
            pos.y = height;
            this.transform.position = pos;
        }

        /// <summary>
        /// Runs one stage per frame. A stage change takes effect on the next frame, so FINISHED
        /// always gets one extra frame before destruction.
        /// </summary>
        private void UpdateOwner()
        {
            //first change all heights
            //then all repaints.
            //painting doesn't mess up the terrain-changing logic, which often
            //fails when mixed in with changing terrain
            if (stage == Stage.REPAINTING)
            {
                // Example: repaintSpeed 5 at 60 fps gives about 0.083 per frame, so a 10 m radius
                // takes 2 seconds. The Math.Min clamp makes the equality test below land exactly.
                repaintRadius += repaintSpeed*Time.deltaTime;
                repaintRadius = Math.Min(repaintRadius, effectRadius);

                nview.GetZDO().Set(REPAINT_RADIUS_KEY, repaintRadius);
                setVFXInnerRadius(repaintRadius);

                foreach (var comp in affectedTerrain)
                {
                    if (comp.IsOwner())
                    {
                        // Clears paint in a disk of repaintRadius around the rune, using the Hoe
                        // paint type.
                        repaintMethod.Invoke(comp, new object[] { this.transform.position, repaintRadius, TerrainModifier.PaintType.Hoe, false,true });
                        propagateChanges(comp);
                        //TerrianComp.Save->Heightmap.Poke(true) modifies the grass height instead of resetting it, so need to clear it each time
                    }
                }

                if (repaintRadius == effectRadius)
                {
                    Debug.Log("Moving to Changing Heights");
                    stage = Stage.CHANGING_HEIGHTS;
                }
            }
            else if (stage == Stage.CHANGING_HEIGHTS)
            {
                
                // Compilers this client no longer owns don't block finishing. If none are owned,
                // the stage ends at once.
                bool finished = true;
                foreach (var comp in affectedTerrain)
                {
                    if (comp.IsOwner())
                    {
                        bool adjusted = adjustTerrain(comp, Time.deltaTime);
                        propagateChanges(comp);
                        if (adjusted)
                        {
                            finished = false;
                        }
                    }
                }
                if (finished)
                {
                    Debug.Log("Moving to Finished");
                    stage = Stage.FINISHED;
                }

                
            }
            else
            {
                Debug.Log("Cleaning up RestorationRune");
                ZNetScene.instance.Destroy(gameObject); //we are done, bye bye!
            }
        }

        //returns false if no terrain has changed
        private bool adjustTerrain(TerrainComp comp, float deltaTime)
        {
            Vector3 runePos = this.transform.position;
            Heightmap heightmap = heightmaps[comp];
            heightmap.WorldToVertex(runePos, out int runeX, out int runeZ);
            // Converts the world radius into vertex units. Example: radius 10 and m_scale 1 give
            // vertDist 10, so a 21×21 square of vertices is scanned. Points outside the circle, or
            // outside the (m_width+1)² grid, are skipped.
            float vertDist = effectRadius / heightmap.m_scale;
            int ceilVertDist = Mathf.CeilToInt(vertDist);
            int indexWidth = heightmap.m_width + 1;
            Vector2 runeVertCoord = new Vector2(runeX, runeZ);

            bool valuesChanged = false;
            for(int i=runeZ - ceilVertDist; i<=runeZ + ceilVertDist; i++)
            {
                for(int j=runeX - ceilVertDist; j<=runeX + ceilVertDist; j++)
                {
                    if (Vector2.Distance(runeVertCoord, new Vector2(j, i)) > vertDist || 
                        j < 0 || 
                        i < 0 || 
                        j >= indexWidth || 
                        i >= indexWidth)
                    {
                        continue;
                    }
                    int ind = i * indexWidth + j;
                    // Each frame moves both deltas one adjustToward step closer to zero.
                    smoothDeltas[comp][ind] = adjustToward(smoothDeltas[comp][ind], 0, deltaTime);
                    levelDeltas[comp][ind] = adjustToward(levelDeltas[comp][ind], 0, deltaTime);
                    if (smoothDeltas[comp][ind] == 0 && levelDeltas[comp][ind] == 0)
                    {
                        // Once both deltas reach exactly zero, the vertex is marked unmodified.
                        modifiedHeights[comp][ind] = false;
                        continue;
                    }
                    // Any vertex still nonzero keeps the stage in CHANGING_HEIGHTS for another
                    // frame.
                    valuesChanged = true;
                }
            }
            return valuesChanged;
        }

        private void propagateChanges(TerrainComp comp)
        {
            // Calls the compiler's private Save, then pokes the heightmap, then resets grass
            // within the full effect radius if a ClutterSystem exists. This runs every frame in
            // both stages.
            saveMethod.Invoke(comp, new object[] { });
            heightmaps[comp].Poke(false);
            if (ClutterSystem.instance)
            {
                ClutterSystem.instance.ResetGrass(this.transform.position, effectRadius);
            }
            
        }
        

        /// <summary>
        /// The step is proportional to the remaining gap but at least minAdjust, and never larger
        /// than the gap, so it never overshoots. Example: original 2, speed 1, dt 0.1 gives a step
        /// of 0.2, so the result is 1.8. Original 0.01 with minAdjust 0.05 gives a step of 0.01,
        /// which lands exactly on 0.
        /// </summary>
        private float adjustToward(float original, float target, float deltaTime)
        {
            float difference = Math.Abs(target - original)*adjustmentSpeed*deltaTime;
            //clamp in [minAdjust, fullDiff]
            difference = Math.Max(difference, minAdjust);
            difference = Math.Min(difference, Math.Abs(target - original));
            if (target > original)
            {
                return original + difference;
            }
            else
            {
                return original - difference;
            }
        }

        //0 is completely repainted, edgeWidth completely unpainted
        private void setVFXInnerRadius(float radius)
        {
            // Read from config on every call, so edits take effect without restarting.
            float edgeWidth = ConfigLoader.getFloat("RestorationRune_edgeWidth");

            MaterialPropertyBlock block = new MaterialPropertyBlock();

            //fraction of radius that will start being colored
            float painting = radius / effectRadius;

            //HACK, don't know why, but the colors are inverted when I just use 1-(something), so just go from positive to negative to do it.
            //Maybe power of 2 error?

            //if it goes from pos to neg in the same amount of steps, color goes too fast
            //so go just past the edge of the screen
            float maxUpper = 1 + edgeWidth * 1.5f;

            //go to a bit before the end of the vfx first so the edge of the cutoff isn't a hard line
            float minUpper = -edgeWidth / 2;

            // Example with edgeWidth 0.2: painting 0 gives upper 1.3 and lower 1.1, painting 0.5
            // gives 0.6 and 0.4, and painting 1 gives upper -0.1 with lower clamped to 0.1.
            float upperCutoff = Mathf.Lerp(maxUpper, minUpper, painting);

            //lower cutoff will be edgeWidth below uppercutoff unless we would hit the bottom, in which case we'll delete it a little earlier
            //so that it doesn't look like it pushes away
            float lowerCutoff = Mathf.Max(upperCutoff - edgeWidth, edgeWidth / 2);

            // A MaterialPropertyBlock sets these values on this renderer alone, leaving the shared
            // material unchanged.
            block.SetFloat("_upperCutoff", upperCutoff);
            block.SetFloat("_lowerCutoff", lowerCutoff);
            block.SetFloat("_edge", edgeWidth);

            glowVFXRenderer.SetPropertyBlock(block);
        }

        /// <summary>
        /// Only updates the local field. The ZDO copy is written once, in PostZNetViewAwake, on the
        /// owner.
        /// </summary>
        public void setSize(float size)
        {
            this.effectRadius = size;
        }

        public float getSize()
        {
            return this.effectRadius;
        }

        private void removeOldTerrainMods()
        {
            // Any modifier whose horizontal (XZ) distance is strictly less than effectRadius is
            // claimed and then destroyed through its network view.
            List<TerrainModifier> terrainMods = TerrainModifier.GetAllInstances();
            foreach (var mod in terrainMods)
            {
                if (Utils.DistanceXZ(this.transform.position, mod.transform.position) < effectRadius)
                {
                    ZNetView targetView = mod.GetComponent<ZNetView>();
                    targetView.ClaimOwnership();
                    targetView.Destroy();
                }
            }
        }
    }
}
