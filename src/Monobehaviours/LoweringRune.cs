using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using HarmonyLib;
using ValheimMod.Setup;

namespace ValheimMod.Monobehaviours
{
    /* This rune will gradually lower the terrain over the region until it is the figure of a cone */
    class LoweringRune : MonoBehaviour, ZNetViewHook, ResizableRune
    {
        /// <summary>
        /// Radius for the terrain lowering; non-owners replace it with the value stored on the
        /// networked object.
        /// </summary>
        public float effectRadius = 0f; // Needs to be set before ZNetView Awake to take effect

        private const string BASE_RADIUS_KEY = "effectRadius";
        private Dictionary<TerrainComp, float[]> finalStates = new Dictionary<TerrainComp, float[]>();
        private Dictionary<TerrainComp, Mesh> collisionMeshes = new Dictionary<TerrainComp, Mesh>();
        private Dictionary<TerrainComp, Mesh> renderMeshes = new Dictionary<TerrainComp, Mesh>();
        private long framesSincePropagatingTerrain = 0;
        private TerrainHolder terrainHolder;
        private ZNetView nview;

        private ProgressiveAlteration alteration;

        void Awake()
        {
            // The building ghost preview must not alter terrain, so the component removes itself.
            if(PlayerPatch.PlayerCreatingGhost)
            {
                Destroy(this);
                return;
            }
            Debug.Log($"Starting Lowering with radius {this.effectRadius}");

            var blocker = gameObject.AddComponent<RuneProjectorBlocker>();
            // Removing the projector and blocking others within 128 keeps rune visuals out of the
            // affected area.
            blocker.radius = 128f;
            Destroy(GetComponent<RuneProjector>());
            this.nview = GetComponent<ZNetView>();
        }

        public void PostZNetViewAwake(ZNetView view)
        {
            if(PlayerPatch.PlayerCreatingGhost)
            {
                return;
            }
            this.alteration = new RadialProgressiveAlteration(transform.position, ConfigLoader.getFloat("loweringRune_waveSpeed"), ConfigLoader.getFloat("loweringRune_waveWidth"));
            // Only the owner publishes the radius and claims the terrain; other clients read the
            // radius and mirror the change locally.
            if (view.IsOwner())
            {
                view.GetZDO().Set(BASE_RADIUS_KEY, this.effectRadius);
                var affectedHeightMaps = new List<Heightmap>();
                // The extra unit of search radius catches heightmaps whose edges touch the circle.
                Heightmap.FindHeightmap(transform.position, this.effectRadius + 1, affectedHeightMaps);

                this.terrainHolder = new TerrainHolder(affectedHeightMaps);
                this.terrainHolder.claimOwnership();
                TerrainHolder.removeOldTerrainMods();
            }
            else
            {
                this.effectRadius = view.GetZDO().GetFloat(BASE_RADIUS_KEY);
                transform.localScale = new Vector3(effectRadius, 1, effectRadius);

                var affectedHeightMaps = new List<Heightmap>();
                Heightmap.FindHeightmap(transform.position, effectRadius + 1, affectedHeightMaps);
                this.terrainHolder = new TerrainHolder(affectedHeightMaps);
            }
            float heightLossDelta = ConfigLoader.getFloat("loweringRune_depthScaling");
            Profiler.start("calculateFinalState");
            // Final heights are computed once up front, so terrain changes made elsewhere later
            // are not reflected.
            foreach (TerrainComp terrain in terrainHolder.affectedTerrain) {
                finalStates[terrain] = this.calculateFinalState(terrain, heightLossDelta, ConfigLoader.getFloat("loweringRune_curvePower"));
                // The meshes are read from private heightmap fields and edited directly, bypassing
                // the normal rebuild.
                collisionMeshes[terrain] = Traverse.Create(terrainHolder.heightmaps[terrain]).Field("m_collisionMesh").GetValue() as Mesh;
                renderMeshes[terrain] = Traverse.Create(terrainHolder.heightmaps[terrain]).Field("m_renderMesh").GetValue() as Mesh;
            }
            Profiler.stop("calculateFinalState");
        }

        private void OnDestroy()
        {
            Profiler.print();
            Profiler.reset();
            TerrainHolder.resetGrass(transform.position, effectRadius);
        }

        private void Update()
        {
            Profiler.start("LoweringRuneUpdate");

            alteration.update(Time.deltaTime);
            framesSincePropagatingTerrain += 1;
            // A value of zero here would make the modulo divide by zero.
            int maxFramesElapsedBeforePokingTerrain = ConfigLoader.getInt("loweringRune_framesPerUpdate");
            bool allFinished = true;
            foreach (TerrainComp terrain in terrainHolder.affectedTerrain) {
                Profiler.start("adjustTerrain");
                bool changeMade = this.adjustTerrain(terrain);
                Profiler.stop("adjustTerrain");

                Profiler.start("propagateChanges");
                // For some reason, the game's collision updates are slow.  Extremely slow.  So clearly they're alterting the graphics 
                // terrain immediately but they're just gradually updating the collision terrain.  But if we, say, move a player in
                // the meantime, the collision terrain will decide to confine them inside its buffered collision space, which will move
                // them around massively because it's a massively different landscape.  We need to propagate the graphics change AND
                // to avoid annoying jitters, apply some smoothing over time.  But even then, this operation is slow.  Slow enough to
                // stall the game if we do it every frame.  So we only want to apply it once in a while, but frequently enough so that
                // the player can't get confused when they move fast.  TL;DR - do a low-frequency operation with a long smooth-in.
                if (this.framesSincePropagatingTerrain % maxFramesElapsedBeforePokingTerrain == 0)
                {
                    Profiler.start("pokeNow");
                    terrainHolder.heightmaps[terrain].Poke(false);
                    Profiler.stop("pokeNow");
                }
                else
                {
                    Profiler.start("pokeDelayed");
                    terrainHolder.heightmaps[terrain].Poke(true);
                    Profiler.stop("pokeDelayed");
                }
                Profiler.stop("propagateChanges");

                // If we didn't clean up grass around the edges, it would leave unmoving impassible patches that would confuse the player.
                // But we ALSO have to take into account the way the game re-creates clutter - if we clear it every frame, it will just
                // re-create it the next.  So we have to do it at the same slow rate.  Very complex.
                Profiler.start("resetGrass");
                // Clutter is cleared on the first frame and right after each full poke, matching
                // the slow update cadence.
                if(framesSincePropagatingTerrain == 1 || maxFramesElapsedBeforePokingTerrain == 1 || framesSincePropagatingTerrain % maxFramesElapsedBeforePokingTerrain == 1)
                {
                    TerrainHolder.clearClutter(pos => Utils.DistanceXZ(this.transform.position, pos) < this.effectRadius);
                }
                Profiler.stop("resetGrass");

                if (changeMade)
                {
                    allFinished = false;
                }
            }
            // Finishes only once the wave has passed fully beyond the radius and no vertex changed
            // this frame; only the owner commits and destroys.
            if(nview.IsOwner() && alteration.currentDistance >= effectRadius + alteration.effectWidth / 2 && allFinished)
            {
                foreach (TerrainComp terrain in terrainHolder.affectedTerrain) {
                    terrainHolder.propagateChanges(terrain);
                }
                // altering finished and too far away to come back into range, disappear and kill self
                Debug.Log("Cleaning up LoweringRune");
                ZNetScene.instance.Destroy(gameObject);
            }

            Profiler.stop("LoweringRuneUpdate");
        }

        /// <summary>
        /// Moves every vertex inside the radius toward its final height by how far the wave has
        /// passed it, editing the meshes in place. Returns whether any vertex moved.
        /// </summary>
        private bool adjustTerrain(TerrainComp comp)
        {
            var worldPos = transform.position;
            Heightmap targetHeightmap = terrainHolder.heightmaps[comp];
            targetHeightmap.WorldToVertex(worldPos, out int centerIndexOfHeightmapX, out int centerIndexOfHeightmapZ);
            float radiusInTerms = this.effectRadius / targetHeightmap.m_scale;
            // Vertices are checked in a square of this half-width around the center, clipped to
            // the heightmap, then culled to the circle.
            int ceilingRadius = Mathf.CeilToInt(radiusInTerms);
            // Vertices number one more than cells per side, so arrays are indexed with width plus
            // one.
            int indexWidth = targetHeightmap.m_width + 1;
            bool somethingChanged = false;

            float effectiveDelta = ConfigLoader.getFloat("loweringRune_adjustmentEpsilon");

            Vector3[] collisionVertices = collisionMeshes[comp].vertices;
            Vector3[] renderVertices = renderMeshes[comp].vertices;
            Vector2 centerXZ = new Vector2(centerIndexOfHeightmapX, centerIndexOfHeightmapZ);
            for (int zIndex = Mathf.Max(centerIndexOfHeightmapZ - ceilingRadius, 0); zIndex < Mathf.Min(centerIndexOfHeightmapZ + ceilingRadius + 1, indexWidth); zIndex++)
            {
                for (int xIndex = Mathf.Max(centerIndexOfHeightmapX - ceilingRadius, 0); xIndex < Mathf.Min(centerIndexOfHeightmapX + ceilingRadius + 1, indexWidth); xIndex++)
                {
                    if (Vector2.Distance(centerXZ, new Vector2(xIndex, zIndex)) <= radiusInTerms)
                    {
                        Vector3 position = TerrainHolder.calcVertex(targetHeightmap, xIndex, zIndex);
                        var terrainThresholdCrossedAt = alteration.getFractionOfWaveCrossed(position);
                        // Have we reached this terrain from the expanding wave?
                        if (terrainThresholdCrossedAt >= 0 && terrainThresholdCrossedAt <= 1.2f)
                        {
                            int vertIndex = zIndex * (indexWidth) + xIndex;
                            // Smooth delta fades from its original value back to 0 as the wave passes - mostly this smooths the edges.
                            float newSmoothDelta = Mathf.Lerp(terrainHolder.smoothDeltasOriginal[comp][vertIndex], 0, terrainThresholdCrossedAt);
                            // Level delta moves towards the final state.  Differences within the epsilon are applied immediately,
                            // larger ones are lerped along with the wave so the ground doesn't jump.
                            float originalEnvAmount = terrainHolder.levelDeltasOriginal[comp][vertIndex] - finalStates[comp][vertIndex];
                            float newLevelDelta = finalStates[comp][vertIndex];
                            if(Mathf.Abs(originalEnvAmount) > effectiveDelta)
                            {
                                // Adjustment is big enough that we're gonna need to lerp it
                                newLevelDelta = Mathf.Lerp(terrainHolder.levelDeltasOriginal[comp][vertIndex], finalStates[comp][vertIndex], terrainThresholdCrossedAt);
                            }

                            // Meshes hold absolute heights, so only the change since the last
                            // stored delta is added.
                            float smoothLevelDelta = newSmoothDelta - terrainHolder.smoothDeltas[comp][vertIndex];
                            float levelLevelDelta = newLevelDelta - terrainHolder.levelDeltas[comp][vertIndex];

                            // Only adjust it if it has changed
                            if(terrainHolder.smoothDeltas[comp][vertIndex] != newSmoothDelta || terrainHolder.levelDeltas[comp][vertIndex] != newLevelDelta)
                            {
                                somethingChanged = true;

                                // Apply the height change to the collision mesh
                                collisionVertices[vertIndex].y += smoothLevelDelta + levelLevelDelta;
                                // Apply the same change to the graphics too
                                renderVertices[vertIndex].y += smoothLevelDelta + levelLevelDelta;
                            }
                            // It's more important that the lerp + levels are kept in sync than the state - that the inputs and outputs are
                            // coherent is more important than if the output is correct or not.  So we set the smoothDeltas and levelDeltas
                            // to the exact value we place them in the system, even if they didn't happen to be adjusted here - they are
                            // the components for subsequent adjustments and the final state.
                            terrainHolder.smoothDeltas[comp][vertIndex] = newSmoothDelta;
                            terrainHolder.levelDeltas[comp][vertIndex] = newLevelDelta;

                            terrainHolder.modifiedHeights[comp][vertIndex] = true;
                        }
                    }
                }
            }
            if (somethingChanged)
            {
                Profiler.start("settingVertices");
                collisionMeshes[comp].SetVertices(collisionVertices);
                renderMeshes[comp].SetVertices(renderVertices);
                Profiler.stop("settingVertices");
                Profiler.start("RecalculateNormals");
                // Collision normals are not recalculated; only the render mesh needs them for
                // lighting.
                renderMeshes[comp].RecalculateNormals(); // This line is slowwww
                Profiler.stop("RecalculateNormals");
            }
            return somethingChanged;
        }

        /// <summary>
        /// Builds the target level deltas for one terrain: a cone of depth delta at the center,
        /// shaped by power, relative to the rune's height.
        /// </summary>
        private float[] calculateFinalState(TerrainComp comp, float delta, float power)
        {
            // Only doing a Level adjustment
            float[] final = (float[])terrainHolder.levelDeltas[comp].Clone();

            Heightmap targetHeightmap = terrainHolder.heightmaps[comp];
            targetHeightmap.WorldToVertex(transform.position, out int centerIndexOfHeightmapX, out int centerIndexOfHeightmapZ);
            Vector3 offset = transform.position - comp.transform.position;
            float radiusInTerms = this.effectRadius / targetHeightmap.m_scale;

            // heightmap vs vertex ... 129 is size of one, 128 is size of other
            int ceilingRadius = Mathf.CeilToInt(radiusInTerms);
            int indexWidth = targetHeightmap.m_width + 1;
            Vector2 centerXZ = new Vector2(centerIndexOfHeightmapX, centerIndexOfHeightmapZ);
            for (int z = centerIndexOfHeightmapZ - ceilingRadius; z <= centerIndexOfHeightmapZ + ceilingRadius; z++)
            {
                for (int x = centerIndexOfHeightmapX - ceilingRadius; x <= centerIndexOfHeightmapX + ceilingRadius; x++)
                {
                    if (x < 0 || z < 0 || x >= indexWidth || z >= indexWidth)
                    {
                        continue;
                    }

                    float proportion = 1.0f;
                    float distanceFromCenter = Vector2.Distance(centerXZ, new Vector2(x, z));
                    if (distanceFromCenter > radiusInTerms)
                    {
                        continue;
                    }
                    else
                    {
                        // With power zero or below every vertex in the circle gets the full delta,
                        // giving a flat floor; power 1 is a linear cone.
                        if (power > 0)
                        {
                            // E.g. at half the radius with power 2, proportion is (1 - 0.5)^2 =
                            // 0.25 of delta.
                            proportion = distanceFromCenter / radiusInTerms;
                            proportion = 1.0f - proportion;
                            if (power != 1)
                            {
                                proportion = Mathf.Pow(proportion, power);
                            }
                        }
                    }

                    float terrainHeight = targetHeightmap.GetHeight(x, z); // this is not TerrainData.GetHeight()!

                    float deltaThisVertex = delta * proportion;
                    // Target heights are measured from the rune's height relative to the terrain
                    // object, matching the heightmap's local heights.
                    float newHeightTarget = offset.y + deltaThisVertex;
                    if (delta < 0 && newHeightTarget > terrainHeight) // Lowering - the ground is already below the target, leave it
                    {
                        continue;
                    }
                    else if (delta > 0) // Raising - skip ground already above the target, and cap the rise at this vertex's delta
                    {
                        if (newHeightTarget < terrainHeight)
                        {
                            continue;
                        }
                        if (newHeightTarget > terrainHeight + deltaThisVertex)
                        {
                            newHeightTarget = terrainHeight + deltaThisVertex;
                        }
                    }

                    // Assume everyone else works with absolute values, but we just want to lower by the difference
                    // compared to the established terrain level delta, not just lower back down to zero after we've,
                    // say, lived on something possibly high up for a while
                    int indexInTerrainData = z * (indexWidth) + x;
                    // Smooth delta is just a rounded-off version of what we've set now
                    float smoothDelta = newHeightTarget - terrainHeight + terrainHolder.smoothDeltas[comp][indexInTerrainData];

                    // Level delta is the level at the start plus our aggregated change, clamped to the allowed range
                    final[indexInTerrainData] += smoothDelta;
                    // The result stays within plus or minus 8 of the base terrain, whatever the
                    // config asks for.
                    final[indexInTerrainData] = Mathf.Clamp(final[indexInTerrainData], -8, 8);
                }
            }
            return final;
        }

        public float getSize()
        {
            return this.effectRadius;
        }

        public void setSize(float size)
        {
            this.effectRadius = size;
        }
    }
}
