using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ValheimMod.Setup;

namespace ValheimMod.Monobehaviours
{
    /// <summary>
    /// Over time, pulls smoothing and levelling deltas inside a growing radius back to zero and
    /// repaints the ground, then removes itself.
    /// </summary>
    class RestorationRune : MonoBehaviour, ZNetViewHook, ResizableRune
    {
        private const string BASE_RADIUS_KEY = "effectRadius";
        private const string CURRENT_RADIUS_KEY = "currentRadius";

        public float effectRadius = 0;
        private float adjustmentSpeed;
        private float minAdjust;
        private float repaintSpeed;

        private List<MeshRenderer> glowVFXRenderers = new List<MeshRenderer>();
        private TerrainHolder terrainHolder;

        private ZNetView nview;
        private GameObject glowVFX;
        private float currentRadius;
        private long framesSincePropagatingTerrain = 0;

        void Awake()
        {
            // Placement ghosts get no restoring behaviour at all.
            if (PlayerPatch.PlayerCreatingGhost)
            {
                Destroy(this);
                return;
            }
            Debug.Log($"Starting restoration with radius {effectRadius}");
            var blocker = this.gameObject.AddComponent<RuneProjectorBlocker>();
            // A large blocker radius keeps other rune projectors away while this one works.
            blocker.radius = 128;
            Destroy(this.GetComponent<RuneProjector>());
            nview = this.GetComponent<ZNetView>();
        }

        public void PostZNetViewAwake(ZNetView view)
        {
            if (PlayerPatch.PlayerCreatingGhost)
            {
                return;
            }
            adjustmentSpeed = ConfigLoader.getFloat("RestorationRune_adjustmentSpeed");
            minAdjust = ConfigLoader.getFloat("RestorationRune_minAdjust");
            repaintSpeed = ConfigLoader.getFloat("RestorationRune_repaintSpeed");

            float spacing = 2.0f;

            glowVFX = new GameObject();
            glowVFX.transform.parent = this.transform;
            glowVFX.transform.localPosition = new Vector3();

            // Ten glow copies are stacked vertically, from -10 to +8 at a spacing of 2.
            for (int i=-5; i<5; i++)
            {
                GameObject curVFX = Instantiate(AssetLoader.GetPrefabFromAssetBundle("RuneProjector_RestorationRune"), glowVFX.transform);
                curVFX.transform.localPosition = new Vector3(0,i*spacing,0);
                glowVFXRenderers.Add(curVFX.GetComponentInChildren<MeshRenderer>());
            }
            float vfxScaleAdjust = ConfigLoader.getFloat("RestorationRune_vfxScaleAdjust");
            if (view.IsOwner())
            {
                //setup repaintRadius
                view.GetZDO().Set(BASE_RADIUS_KEY, effectRadius);
                view.GetZDO().Set(CURRENT_RADIUS_KEY, 0);
                glowVFX.transform.localScale = new Vector3(vfxScaleAdjust, 1, vfxScaleAdjust);
                setVFXInnerRadius(0);

                List<Heightmap> surroundingHeightmaps = new List<Heightmap>();
                // The lookup radius is one unit larger than the effect so that edge vertices in
                // neighbouring heightmaps are included.
                Heightmap.FindHeightmap(this.transform.position, effectRadius + 1, surroundingHeightmaps); //+1 because vertex grid is distorted
                terrainHolder = new TerrainHolder(surroundingHeightmaps);
                terrainHolder.claimOwnership();
                TerrainHolder.removeOldTerrainMods();

            }
            else
            {
                // Non-owners have no TerrainHolder until they take the rune over, and only mirror
                // the glow from the synced radius.
                effectRadius = view.GetZDO().GetFloat(BASE_RADIUS_KEY, 0);
                glowVFX.transform.localScale = new Vector3(vfxScaleAdjust, 1, vfxScaleAdjust);
                setVFXInnerRadius(0);
                this.transform.localScale = new Vector3(effectRadius,1,effectRadius);
            }
        }

        void OnDestroy()
        {
            Profiler.print();
            Profiler.reset();
        }

        void Update()
        {
            if (nview.IsOwner())
            {
                Profiler.start("UpdateOwner");
                UpdateOwner();
                Profiler.stop("UpdateOwner");
            }
            else
            {
                // Non-owners follow the owner's progress through the synced current radius.
                setVFXInnerRadius(nview.GetZDO().GetFloat(CURRENT_RADIUS_KEY,0));
            }

            Profiler.start("SetGameobjectHeight");
            float height;
            // The rune follows the ground each frame, because the terrain under it is being
            // reshaped.
            Heightmap.GetHeight(this.transform.position, out height);
            Vector3 pos = this.transform.position;
            pos.y = height;
            this.transform.position = pos;
            Profiler.stop("SetGameobjectHeight");

            Profiler.start("resetGrass");
            TerrainHolder.resetGrass(this.transform.position, effectRadius);
            Profiler.stop("resetGrass");
        }

        private void UpdateOwner()
        {
            // A client that takes the rune over from its first owner builds its own holder.
            if (terrainHolder == null)
            {
                List<Heightmap> surroundingHeightmaps = new List<Heightmap>();
                Heightmap.FindHeightmap(this.transform.position, effectRadius + 1, surroundingHeightmaps);
                terrainHolder = new TerrainHolder(surroundingHeightmaps);
                terrainHolder.claimOwnership();
            }
            //propagate repainting outward progressively
            currentRadius += repaintSpeed * Time.deltaTime;
            // The radius stops at effectRadius; the equality check in the cleanup below relies on
            // this clamp.
            currentRadius = Math.Min(currentRadius, effectRadius);
            nview.GetZDO().Set(CURRENT_RADIUS_KEY, currentRadius);

            Profiler.start("setVFXInnerRadius");
            setVFXInnerRadius(currentRadius);
            Profiler.stop("setVFXInnerRadius");

            //propagateChanges is somehow way fucking slower than everything else
            //this is a hack to alleviate that slowness. Allow for 10 hz updates, good enough for lazy tree growing
            framesSincePropagatingTerrain++;
            bool propagateThisFrame = false;
            // Saving and sending the terrain is done only every N frames; adjusting and repainting
            // still run every frame.
            if (framesSincePropagatingTerrain >= ConfigLoader.getInt("RestorationRune_framesPerUpdate"))
            {
                propagateThisFrame = true;
                framesSincePropagatingTerrain = 0;
            }

            bool finished = true;
            foreach (var comp in terrainHolder.affectedTerrain)
            {
                // Terrain this client no longer owns is skipped and does not hold up cleanup.
                if (comp.IsOwner())
                {
                    Profiler.start("adjustTerrain");
                    // Heights are restored a little ahead of the visible repaint edge by the
                    // configured lead.
                    bool adjusted = adjustTerrain(comp, Time.deltaTime, currentRadius + ConfigLoader.getFloat("RestorationRune_leadingEdgeFactor"));
                    Profiler.stop("adjustTerrain");

                    Profiler.start("repaintTerrain");
                    terrainHolder.repaint(comp, this.transform.position, currentRadius, TerrainModifier.PaintType.Hoe); //clear the paint, making it grassy again
                    Profiler.stop("repaintTerrain");

                    Profiler.start("propagateChanges");
                    if (propagateThisFrame)
                    {
                        terrainHolder.propagateChanges(comp);
                    }
                    Profiler.stop("propagateChanges");

                    //even if it hasn't finished adjusting the terrain, it may be done repainting it and can be cleaned up. So wait for repaint to finish.
                    if (adjusted)
                    {
                        finished = false;
                    }
                }
            }
            // The rune is removed only once the repaint has reached full radius and no owned
            // vertex changed this frame.
            if (currentRadius == effectRadius && finished)
            {
                Debug.Log("Cleaning up RestorationRune");
                ZNetScene.instance.Destroy(gameObject); //we are done, bye bye!
            }
        }

        //returns false if no terrain has changed
        private bool adjustTerrain(TerrainComp comp, float deltaTime, float radius)
        {
            Vector3 runePos = this.transform.position;
            Heightmap heightmap = terrainHolder.heightmaps[comp];
            int runeX, runeZ;
            heightmap.WorldToVertex(runePos, out runeX, out runeZ);
            // The world radius is turned into vertex units; the loop bounds are clamped to the
            // grid of (m_width + 1) squared vertices.
            float vertDist = radius / heightmap.m_scale;
            int ceilVertDist = Mathf.CeilToInt(vertDist);
            int indexWidth = heightmap.m_width + 1;
            Vector2 runeVertCoord = new Vector2(runeX, runeZ);

            bool valuesChanged = false;
            for(int i=Math.Max(runeZ - ceilVertDist,0); i<Math.Min(runeZ + (ceilVertDist + 1),indexWidth); i++)
            {
                for(int j=Math.Max(runeX - ceilVertDist,0); j<Math.Min(runeX + (ceilVertDist + 1),indexWidth); j++)
                {
                    if (Vector2.Distance(runeVertCoord, new Vector2(j, i)) <= vertDist)
                    {
                        int ind = i * indexWidth + j;
                        terrainHolder.smoothDeltas[comp][ind] = adjustToward(terrainHolder.smoothDeltas[comp][ind], 0, deltaTime);
                        terrainHolder.levelDeltas[comp][ind] = adjustToward(terrainHolder.levelDeltas[comp][ind], 0, deltaTime);
                        // A vertex counts as unmodified only when both deltas are exactly zero,
                        // which adjustToward eventually reaches exactly.
                        if (terrainHolder.smoothDeltas[comp][ind] == 0 && terrainHolder.levelDeltas[comp][ind] == 0)
                        {
                            terrainHolder.modifiedHeights[comp][ind] = false;
                        }
                        else
                        {
                            valuesChanged = true; 
                        }
                    }
                }
            }
            return valuesChanged;
        }

        private float adjustToward(float original, float target, float deltaTime)
        {
            // The step is proportional to the distance left, at least minAdjust, and never
            // overshoots; e.g. diff 2, speed 0.5, dt 0.1 gives 0.1.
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

            // painting 0 gives 1 + 1.5*edge, and painting 1 gives -edge/2.
            float upperCutoff = Mathf.Lerp(maxUpper, minUpper, painting);

            //lower cutoff will be edgeWidth below uppercutoff unless we would hit the bottom, in which case we'll delete it a little earlier
            //so that it doesn't look like it pushes away
            float lowerCutoff = Mathf.Max(upperCutoff - edgeWidth, edgeWidth / 2);

            block.SetFloat("_upperCutoff", upperCutoff);
            block.SetFloat("_lowerCutoff", lowerCutoff);
            block.SetFloat("_edge", edgeWidth);

            foreach (var renderer in glowVFXRenderers)
            {
                renderer.SetPropertyBlock(block);
            }
        }

        public void setSize(float size)
        {
            this.effectRadius = size;
        }

        public float getSize()
        {
            return this.effectRadius;
        }
    }
}
