/*
 * Flattens the ground around the rune to the rune's own height as a wave spreads outward, and
 * moves stone columns up and down as the wave passes. PostZNetViewAwake builds a radial or linear
 * ProgressiveAlteration, collects the heightmaps in range into a TerrainHolder and spawns the
 * columns; the owner writes radius, direction and wave distance to the ZDO and other clients read
 * them back. Each frame the owner advances the wave, levels owned terrain the wave has reached,
 * then repaints and propagates it, while every client moves the columns along precomputed arcs.
 * The owner destroys the rune once the wave passes the fade-out ring.
 */
using ValheimMod.Setup;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimMod.Monobehaviours
{
    class FoundationRune : MonoBehaviour, ZNetViewHook, ResizableRune
    {
        /// <summary>
        /// World-space radius of the levelled area; set through setSize, published to the ZDO by
        /// the owner and read back from it by other clients in PostZNetViewAwake.
        /// </summary>
        public float effectRadius;

        private TerrainHolder terrainHolder;
        private ProgressiveAlteration alteration;
        private ZNetView nview;
        private GameObject vfxPrefab;
        /// <summary>
        /// Loaded from config in setupVFX: clearanceAtMin is subtracted from each arc's start and
        /// end, clearanceAtMax plus up to clearanceRandomness is added to its peak, and
        /// fadeOutPercent sizes the ring beyond effectRadius as a fraction of it.
        /// </summary>
        private float columnWidth;
        private float clearanceAtMax;
        private float clearanceRandomness;
        private float clearanceAtMin;
        private float fadeOutPercent;

        /// <summary>
        /// Columns are instantiated as separate scene objects, so OnDestroy destroys them
        /// explicitly; both dictionaries are keyed by these same column objects.
        /// </summary>
        private List<GameObject> columns = new List<GameObject>();
        private Dictionary<GameObject, ColumnArc> columnArcs = new Dictionary<GameObject, ColumnArc>();
        private Dictionary<GameObject, TerrainComp> columnToTerrainMap = new Dictionary<GameObject, TerrainComp>();
        /// <summary>
        /// Height path of one column over wave progress t: a parabola from start at t = 0 up to max
        /// at t = 0.5, then a second parabola down to end at t = 1.
        /// </summary>
        private class ColumnArc
        {
            public float start, max, end;

            public ColumnArc(float start, float max, float end)
            {
                this.start = start;
                this.max = max;
                this.end = end;
            }

            /// <summary>
            /// Each half is max minus its rise times (2t - 1)^2, so the halves meet at max when t
            /// is 0.5. With start -2, max 5 and end 1, t = 0.25 gives 5 - 7 * 0.25 = 3.25, and t =
            /// 1 gives 5 - 4 = 1.
            /// </summary>
            public float getHeight(float t)
            {
                if (t < 0.5)
                {
                    return -(max - start) * Mathf.Pow(2 * t - 1, 2) + max;
                }
                else
                {
                    return -(max - end) * Mathf.Pow(2 * t - 1, 2) + max;
                }
            }
        }

        /// <summary>
        /// Heights at the four vertices (x, y) to (x + 1, y + 1) of one heightmap cell, indexed [x
        /// offset, y offset]: base heights from the build data, current heights from the heightmap,
        /// and adjusted heights that start as current and change where the rune levels a corner.
        /// </summary>
        public class TerrainQuad
        {
            public float[,] baseHeights = new float[2, 2];
            public float[,] currentHeights = new float[2, 2];
            public float[,] adjustedHeights = new float[2, 2];

            public TerrainQuad(FoundationRune parent, Heightmap hmap, int x, int y)
            {
                for (int i = 0; i < 2; i++)
                {
                    for (int j = 0; j < 2; j++)
                    {
                        baseHeights[j, i] = parent.GetBaseHeight(hmap, x + j, y + i);
                        currentHeights[j, i] = hmap.GetHeight(x + j, y + i);
                        adjustedHeights[j, i] = currentHeights[j, i];
                    }
                }
            }

            /// <summary>
            /// Sets one corner's adjusted height to the requested height as limited by
            /// TerrainHolder.clampTerrainHeight relative to that corner's base height; i is the x
            /// offset and j the y offset.
            /// </summary>
            public void adjustHeight(float height, int i, int j)
            {
                adjustedHeights[i, j] = TerrainHolder.clampTerrainHeight(height, baseHeights[i, j]);
            }

            /// <summary>
            /// The MaxValue and MinValue seeds are always replaced, since all four corners are
            /// scanned.
            /// </summary>
            public void getExtrema(out float minCurrentHeight, out float maxCurrentHeight, out float minAdjustedHeight, out float maxAdjustedHeight)
            {
                minCurrentHeight = float.MaxValue;
                maxCurrentHeight = float.MinValue;
                minAdjustedHeight = float.MaxValue;
                maxAdjustedHeight = float.MinValue;
                for (int i = 0; i < 2; i++)
                {
                    for (int j = 0; j < 2; j++)
                    {
                        minCurrentHeight = Math.Min(minCurrentHeight, currentHeights[j, i]);
                        maxCurrentHeight = Math.Max(maxCurrentHeight, currentHeights[j, i]);
                        minAdjustedHeight = Math.Min(minAdjustedHeight, adjustedHeights[j, i]);
                        maxAdjustedHeight = Math.Max(maxAdjustedHeight, adjustedHeights[j, i]);

                    }
                }
            }
        }

        /// <summary>
        /// ZDO keys written by the owner and read by other clients to rebuild the same alteration
        /// and radius.
        /// </summary>
        private const string BASE_RADIUS_KEY = "effectRadius";
        private const string EFFECT_DISTANCE_KEY = "currentRadius";
        private const string EFFECT_DIR_KEY = "effectDirection";

        /// <summary>
        /// Ghost previews made while the player places the piece lose only this component, so no
        /// blocker, terrain, ZDO or column work happens for them; placed runes get a
        /// RuneProjectorBlocker and lose their RuneProjector.
        /// </summary>
        private void Awake()
        {
            if (PlayerPatch.PlayerCreatingGhost)
            {
                Destroy(this);
                return;
            }
            Debug.Log($"Starting foundation with radius {effectRadius}");
            RuneProjectorBlocker blocker = gameObject.AddComponent<RuneProjectorBlocker>();
            //This blocks any projectors from placing within the foundation area

            blocker.radius = 128f;

            Destroy(this.GetComponent<RuneProjector>());


            nview = this.GetComponent<ZNetView>();
        }

        /// <summary>
        /// Builds this client's state from the given view. The alteration must exist before the
        /// heightmap search, which adds its effectWidth to the radius, and the TerrainHolder must
        /// exist before setupVFX, whose column arcs look up its heightmaps.
        /// </summary>
        public void PostZNetViewAwake(ZNetView view)
        {
            if (PlayerPatch.PlayerCreatingGhost)
            {
                return;
            }

            if (ConfigLoader.getBool("foundationRune_isRadial"))
            {
                alteration = new RadialProgressiveAlteration(transform.position,
                                                             ConfigLoader.getFloat("foundationRune_waveSpeed"),
                                                             ConfigLoader.getFloat("foundationRune_waveWidth"));
            }
            else if (view.IsOwner())
            {
                //If this is the owner, grab the direction they were facing and store it in ZDO
                Vector3 directionFacing = Utils.DirectionXZ(transform.position - Player.m_localPlayer.transform.position);
                // The direction comes from the vector from the local player to the rune, taken in
                // XZ; the full Vector3 is stored so non-owners can rebuild the same 2D direction.
                Vector2 effectDir = new Vector2(directionFacing.x, directionFacing.z);
                view.GetZDO().Set(EFFECT_DIR_KEY, directionFacing);

                //Then create the alteration
                alteration = new LinearProgressiveAlteration(transform.position,
                                                             ConfigLoader.getFloat("foundationRune_waveSpeed"),
                                                             ConfigLoader.getFloat("foundationRune_waveWidth"),
                                                             effectDir);

            }
            else
            {
                //Otherwise grab the direction previously stored in ZDO, create the alteration
                Vector3 dirVec = view.GetZDO().GetVec3(EFFECT_DIR_KEY, Vector3.forward);
                // Vector3.forward is the fallback when no direction was stored, giving a wave
                // along +Z.
                Vector2 effectDir = new Vector2(dirVec.x, dirVec.z);

                alteration = new LinearProgressiveAlteration(transform.position,
                                                             ConfigLoader.getFloat("foundationRune_waveSpeed"),
                                                             ConfigLoader.getFloat("foundationRune_waveWidth"),
                                                             effectDir);
            }

            List<Heightmap> hmaps;
            if (view.IsOwner())
            {
                view.GetZDO().Set(BASE_RADIUS_KEY, effectRadius);
                view.GetZDO().Set(EFFECT_DISTANCE_KEY, alteration.currentDistance);

                // Optionally moves the rune to the ground height under the player: a downward
                // raycast of up to 200 units on the terrain layer, falling back to
                // Heightmap.GetHeight when nothing is hit. Only y changes, and that y is the
                // height all levelled terrain is set to.
                if (ConfigLoader.getBool("foundationRune_useHeightAtPlayerLocation"))
                {
                    float y = 0;
                    if (Physics.Raycast(Player.m_localPlayer.GetCenterPoint(), Vector3.down, out RaycastHit hitInfo, 200f, LayerMask.GetMask("terrain")))
                    {
                        y = hitInfo.point.y;
                    }
                    else
                    {
                        Heightmap.GetHeight(Player.m_localPlayer.GetCenterPoint(), out y);
                    }

                    Vector3 v = transform.position;
                    v.y = y;
                    transform.position = v;
                }

                hmaps = new List<Heightmap>();
                // Heightmaps within the radius plus the alteration's effectWidth are gathered into
                // the holder.
                Heightmap.FindHeightmap(transform.position, effectRadius + alteration.effectWidth, hmaps);

                terrainHolder = new TerrainHolder(hmaps);
                setupVFX();



                //grab all terrain in range and claim ownership, on all clients
                terrainHolder.claimOwnership();

                //Remove old terrain modifiers
                TerrainHolder.removeOldTerrainMods();
            }
            else
            {
                //Non owners communicate via ZDO, just load the terrain and orient the runes
                effectRadius = view.GetZDO().GetFloat(BASE_RADIUS_KEY, 0);
                // Together with the radius read above, this must come before FindHeightmap and
                // setupVFX, which size their work from effectRadius; missing keys give 0.
                alteration.currentDistance = view.GetZDO().GetFloat(EFFECT_DISTANCE_KEY, 0);

                hmaps = new List<Heightmap>();
                Heightmap.FindHeightmap(transform.position, effectRadius + alteration.effectWidth, hmaps);
                
                terrainHolder = new TerrainHolder(hmaps);
                setupVFX();

                transform.localScale = new Vector3(effectRadius, 1, effectRadius);
            }
        }

        /// <summary>
        /// Columns were instantiated without a parent, so they have to be destroyed here along with
        /// the rune.
        /// </summary>
        private void OnDestroy()
        {
            foreach (GameObject column in columns)
            {
                Destroy(column);
            }
        }

        /// <summary>
        /// Relies on PostZNetViewAwake having set alteration and the columns. Non-owners only
        /// mirror the wave distance from the ZDO; every client then places each column at its arc
        /// height for how far the wave has crossed it.
        /// </summary>
        private void Update()
        {
            if (nview.IsOwner())
            {
                updateOwner(Time.deltaTime);
            }
            else
            {
                alteration.currentDistance = nview.GetZDO().GetFloat(EFFECT_DISTANCE_KEY, 0);
            }

            //Update columns
            foreach (GameObject column in columns)
            {
                Vector3 pos = column.transform.position;
                float t = alteration.getFractionOfWaveCrossed(pos);
                pos.y = columnArcs[column].getHeight(t);
                column.transform.position = pos;
            }

            //Reset grass every frame
            TerrainHolder.resetGrass(transform.position, effectRadius);

        }

        /// <summary>
        /// Advances the wave by dt, publishes the new distance for other clients, and levels every
        /// TerrainComp this client owns.
        /// </summary>
        private void updateOwner(float dt)
        {

            alteration.update(dt);

            //Store the current distance in ZDO for secondary clients
            nview.GetZDO().Set(EFFECT_DISTANCE_KEY, alteration.currentDistance);

            foreach (TerrainComp terr in terrainHolder.affectedTerrain)
            {
                //Only the owner can write to terrain
                if (!terr.IsOwner())
                {
                    continue;
                }

                // The repaint circle grows with the wave and stops at effectRadius; a wave at 4
                // with radius 10 paints a 4-unit circle.
                float radius = Mathf.Min(alteration.currentDistance, effectRadius);

                //Adjust heights of terrain to match height of rune
                bool modified = adjustTerrain(terr);

                // Repaint and propagation run only when adjustTerrain changed a stored delta.
                if (modified)
                {
                    terrainHolder.repaint(terr, transform.position, radius, TerrainModifier.PaintType.Dirt);

                    terrainHolder.propagateChanges(terr);
                }
            }

            // The rune is destroyed over the network once the wave is past the fade-out ring plus
            // one wave width; radius 10, fadeOutPercent 0.2 and effectWidth 4 give 10 * 1.2 + 4 =
            // 16.
            if (alteration.currentDistance > (effectRadius * (1 + fadeOutPercent) + alteration.effectWidth))
            {
                ZNetScene.instance.Destroy(gameObject);
            }


        }
        /// <summary>
        /// Levels the vertices of one TerrainComp that lie within effectRadius of the rune and that
        /// the wave has reached, returning whether any stored delta changed. It works in vertex
        /// units: the centre goes through WorldToVertex, the radius is divided by the heightmap
        /// scale, and a square of half-size ceil(radius) is clipped to m_width + 1 vertices per
        /// row.
        /// </summary>
        private bool adjustTerrain(TerrainComp comp)
        {
            Vector3 pos = transform.position;
            Heightmap hmap = terrainHolder.heightmaps[comp];

            hmap.WorldToVertex(pos, out int cx, out int cy);

            float radius = effectRadius / hmap.m_scale;
            // For example, effectRadius 8 with m_scale 1 and centre column cx = 3 scans x from
            // max(3 - 8, 0) = 0 to min(12, width) - 1; the distance test below trims the square to
            // the circle.
            int radiusModified = Mathf.CeilToInt(radius);

            int width = hmap.m_width + 1;

            bool modifiedAny = false;

            //From Heightmap.PaintCircle()
            Vector2 circleCenter = new Vector2(cx, cy);
            for (int y = Mathf.Max(cy - radiusModified, 0); y < Mathf.Min(cy + radiusModified + 1, width); y++)
            {
                for (int x = Mathf.Max(cx - radiusModified, 0); x < Mathf.Min(cx + radiusModified + 1, width); x++)
                {
                    if (Vector2.Distance(circleCenter, new Vector2(x, y)) > radius)
                        continue;

                    Vector3 vertex = TerrainHolder.calcVertex(hmap, x, y);
                    if (!alteration.isPointInsideCenterEdge(vertex))
                    {
                        continue;
                    }

                    int k = y * width + x;

                    float baseHeight = GetBaseHeight(hmap, x, y);

                    
                    // The level delta moves the base height to the rune's y, limited by
                    // TerrainHolder.clampTerrainDelta; the smooth delta is cleared so only the
                    // level applies.
                    float newLevelDelta = TerrainHolder.clampTerrainDelta(transform.position.y - baseHeight);

                    // A change is counted only when a stored value differs, so vertices levelled
                    // in earlier frames do not trigger another repaint.
                    if (terrainHolder.smoothDeltas[comp][k] != 0 || terrainHolder.levelDeltas[comp][k] != newLevelDelta)
                    {
                        modifiedAny = true;
                    }
                    terrainHolder.smoothDeltas[comp][k] = 0;
                    terrainHolder.levelDeltas[comp][k] = newLevelDelta;
                    terrainHolder.modifiedHeights[comp][k] = true;
                }
            }

            return modifiedAny;
        }

        private bool adjustTerrainRadial(TerrainComp comp, float radius)
        {
            Vector3 pos = transform.position;
            Heightmap hmap = terrainHolder.heightmaps[comp];

            hmap.WorldToVertex(pos, out int cx, out int cy);

            float fRadius = radius / hmap.m_scale;
            int radiusModified = Mathf.CeilToInt(fRadius);

            int width = hmap.m_width + 1;

            bool modifiedAny = false;

            //From Heightmap.PaintCircle()
            Vector2 circleCenter = new Vector2(cx, cy);
            for (int y = Mathf.Max(cy - radiusModified, 0); y < Mathf.Min(cy + radiusModified + 1, width); y++)
            {
                for (int x = Mathf.Max(cx - radiusModified, 0); x < Mathf.Min(cx + radiusModified + 1, width); x++)
                {
                    if (Vector2.Distance(circleCenter, new Vector2(x, y)) > fRadius)
                        continue;

                    int k = y * width + x;

                    float baseHeight = GetBaseHeight(hmap, x, y);
                    
                    float newLevelDelta = TerrainHolder.clampTerrainDelta(transform.position.y - baseHeight);

                    if (terrainHolder.smoothDeltas[comp][k] != 0 || terrainHolder.levelDeltas[comp][k] != newLevelDelta)
                    {
                        modifiedAny = true;
                    }
                    terrainHolder.smoothDeltas[comp][k] = 0;
                    terrainHolder.levelDeltas[comp][k] = newLevelDelta;
                    terrainHolder.modifiedHeights[comp][k] = true;
                }
            }

            return modifiedAny;
        }

        /// <summary>
        /// Reads a vertex's unmodified height from the heightmap's build data, row-major with
        /// m_width + 1 vertices per row; vertices outside the grid return 0, which is what
        /// TerrainQuad gets for corners past the edge.
        /// </summary>
        private float GetBaseHeight(Heightmap hmap, int x, int y)
        {
            int width = hmap.m_width + 1;
            if (x < 0 || y < 0 || x >= width || y >= width)
            {
                return 0;
            }

            return terrainHolder.heightmapBuildData[hmap].m_baseHeights[y * width + x];
        }

        /// <summary>
        /// Only changes the local field; effectRadius reaches other clients solely through
        /// PostZNetViewAwake, so a change made later is not shared.
        /// </summary>
        public void setSize(float size)
        {
            this.effectRadius = size;
        }

        public float getSize()
        {
            return effectRadius;
        }


        /// <summary>
        /// Spawns one column per heightmap cell whose centre lies within the clearance ring,
        /// rotates and tints it randomly, computes its arc and stretches its pillar when the arc
        /// rises more than the configured pillar height.
        /// </summary>
        private void setupVFX()
        {
            Debug.Log("Setting up VFX");
            columnWidth = ConfigLoader.getFloat("foundationRune_columnWidth");
            clearanceAtMax = ConfigLoader.getFloat("foundationRune_clearanceAtMax");
            clearanceAtMin = ConfigLoader.getFloat("foundationRune_clearanceAtMin");
            clearanceRandomness = ConfigLoader.getFloat("foundationRune_clearanceRandomness");

            vfxPrefab = AssetLoader.GetPrefabFromAssetBundle("vfx_FoundationColumn");
            vfxPrefab.transform.localScale = new Vector3(columnWidth, 1, columnWidth);
            float rangeMin = ConfigLoader.getFloat("foundationRune_colorRangeMin");
            float rangeMax = ConfigLoader.getFloat("foundationRune_colorRangeMax");
            fadeOutPercent = ConfigLoader.getFloat("foundationRune_fadeOutPercent");

            // Cell size comes from the first heightmap in the list and every column uses that
            // spacing; the list must not be empty.
            Heightmap anyHeightmap = Heightmap.GetAllHeightmaps()[0];
            float heightmapWidth = anyHeightmap.m_scale;

            // With effectRadius 10, fadeOutPercent 0.2 and cell size 1, clearance is 13 and n is
            // 13, a 27 by 27 grid of candidates of which those closer than 13 horizontally are
            // kept.
            float clearance = effectRadius * (1 + fadeOutPercent) + heightmapWidth;

            //Precalculate the heights of the (2n+1)x(2n+1) square the circle blits over
            int n = Mathf.CeilToInt(clearance / heightmapWidth);


            Heightmap actualHmap = TerrainHolder.findHeightmap(transform.position);
            // Stepping back half a cell before WorldToVertex and forward again from that vertex
            // puts the grid origin at a cell centre; the 0.001 keeps it just inside that cell.
            actualHmap.WorldToVertex(transform.position - new Vector3(heightmapWidth / 2, 0, heightmapWidth / 2), out int cx, out int cy);
            Vector3 vertPos = TerrainHolder.calcVertex(actualHmap, cx, cy) + new Vector3(heightmapWidth / 2 - .001f, 0, heightmapWidth / 2 - .001f);

            for (int row = -n; row <= n; row++)
            {
                for (int col = -n; col <= n; col++)
                {
                    Vector3 center = vertPos + new Vector3(heightmapWidth * col, -100, heightmapWidth * row);
                    if (Utils.DistanceXZ(center, transform.position) < clearance)
                    {
                        Heightmap hmap = TerrainHolder.findHeightmap(center);
                        // Integer Random.Range excludes 4, so the yaw is 0, 90, 180 or 270
                        // degrees.
                        GameObject column = GameObject.Instantiate(vfxPrefab, center, Quaternion.Euler(0, 90 * UnityEngine.Random.Range(0, 4), 0));

                        columns.Add(column);
                        columnToTerrainMap[column] = hmap.GetAndCreateTerrainCompiler();

                        MeshRenderer renderer = column.GetComponentInChildren<MeshRenderer>();

                        MaterialPropertyBlock block = new MaterialPropertyBlock();
                        // A per-renderer property block gives each column its own grey level
                        // between the two config values without altering the shared material.
                        block.SetColor("_Color", new Color(1, 1, 1) * UnityEngine.Random.Range(rangeMin, rangeMax));

                        renderer.SetPropertyBlock(block);

                        columnArcs[column] = this.GetColumnArcAligned(column);

                        Transform child = column.transform.Find("HeathRockPillarInverted");
                        float defaultPillarHeight = ConfigLoader.getFloat("foundationRune_PillarHeight");
                        // The larger rise, from start or end up to max, sets the pillar stretch; a
                        // rise of 6 with pillar height 4 scales the child 1.5 on Y.
                        float maxRequiredHeight = Math.Max(columnArcs[column].max - columnArcs[column].start, columnArcs[column].max - columnArcs[column].end);
                        if (maxRequiredHeight > defaultPillarHeight)
                        {
                            child.localScale = new Vector3(1, maxRequiredHeight / defaultPillarHeight, 1);
                        }
                    }
                }
            }

        }


        /// <summary>
        /// Builds a column's arc from the quad of vertices at its position: corners within
        /// effectRadius of the rune centre, in vertex units, get the levelled height. The arc
        /// starts below the lowest current corner, peaks above the highest current or levelled
        /// corner plus random clearance, and ends below the lowest levelled corner; terrain the
        /// holder lacks yields a flat arc at 0.
        /// </summary>
        private ColumnArc GetColumnArcAligned(GameObject column)
        {
            Vector3 pos = column.transform.position;
            //Register departure points

            if (!terrainHolder.heightmaps.ContainsKey(columnToTerrainMap[column]))
            {
                Debug.Log("TerrainHolder missing heightmap for terrain");
                return new ColumnArc(0, 0, 0);
            }

            Heightmap hmap = terrainHolder.heightmaps[columnToTerrainMap[column]];

            hmap.WorldToVertex(pos, out int cx, out int cy);
            hmap.WorldToVertex(transform.position, out int centerX, out int centerY);

            //From Heightmap.PaintCircle()
            float fRadius = effectRadius / hmap.m_scale;
            Vector2 circleCenter = new Vector2(centerX, centerY);
            TerrainQuad quad = new TerrainQuad(this, hmap, cx, cy);
            for (int y = 0; y <= 1; y++)
            {
                for (int x = 0; x <= 1; x++)
                {
                    if ( Vector2.Distance(circleCenter, new Vector2(cx + x, cy + y)) <= fRadius)
                    {
                        quad.adjustHeight(transform.position.y, x, y);
                    }
                }
            }

            float currentHeightMin, currentHeightMax, adjustedHeightMin, adjustedHeightMax;

            quad.getExtrema(out currentHeightMin, out currentHeightMax, out adjustedHeightMin, out adjustedHeightMax);

            float max = Mathf.Max(currentHeightMax, adjustedHeightMax) + clearanceAtMax + UnityEngine.Random.Range(0, clearanceRandomness);
            
            //Fade out columns near the edges
            if (fadeOutPercent > 0)
            {
                // Mathf.Lerp clamps its factor to 0..1, so columns inside effectRadius keep the
                // full peak and those past effectRadius * (1 + fadeOutPercent) peak at their end
                // height; radius 10, fadeOutPercent 0.2 and distance 11 give a factor of 0.5.
                max = Mathf.Lerp(max, adjustedHeightMin - clearanceAtMin, (Utils.DistanceXZ(transform.position, pos) - effectRadius) / (effectRadius * fadeOutPercent));
            }

            return new ColumnArc(currentHeightMin - clearanceAtMin, max, adjustedHeightMin - clearanceAtMin);

        }

        private ColumnArc getColumnArc(GameObject column)
        {
            Vector3 pos = column.transform.position;
            //Register departure points

            if (!terrainHolder.heightmaps.ContainsKey(columnToTerrainMap[column]))
            {
                Debug.Log("TerrainHolder missing heightmap for terrain");
                return new ColumnArc(0, 0, 0);
            }

            Heightmap hmap = terrainHolder.heightmaps[columnToTerrainMap[column]];

            hmap.WorldToVertex(pos, out int cx, out int cy);

            float currentHeight, baseHeight;
            this.getHeight(hmap, cx, cy, pos, out currentHeight, out baseHeight);

            //If inside primary area
            float targetHeight = currentHeight;
            float dist = Utils.DistanceXZ(transform.position, pos);
            if (dist <= effectRadius)
            {
                targetHeight = TerrainHolder.clampTerrainHeight(transform.position.y, baseHeight);
            }

            float max = clearanceAtMax + UnityEngine.Random.Range(0, clearanceRandomness);
            max = Mathf.Lerp(max, -clearanceAtMin, (dist - effectRadius) / (effectRadius * fadeOutPercent));

            return new ColumnArc(start: currentHeight - clearanceAtMin, max: Mathf.Max(currentHeight, targetHeight) + max, end: targetHeight - clearanceAtMin);
        }

        private void getHeight(Heightmap hmap, int x, int y, Vector3 pos, out float currentHeight, out float baseHeight)
        {
            Vector3 relPos = pos - hmap.transform.position;

            //Handles terrain that doesn't have evenly spaced vertices
            float fx = relPos.x / hmap.m_scale + .5f + hmap.m_width / 2 - x;
            float fy = relPos.z / hmap.m_scale + .5f + hmap.m_width / 2 - y;

            Debug.Log($"x1y {hmap.GetHeight(x + 1, y)}, xy1 {hmap.GetHeight(x, y + 1)}, x1y1 {hmap.GetHeight(x + 1, y + 1)}");


            currentHeight = MathUtils.quadLerp(hmap.GetHeight(x, y), hmap.GetHeight(x + 1, y),
                                                hmap.GetHeight(x, y + 1), hmap.GetHeight(x + 1, y + 1),
                                                fx, fy);

            baseHeight = MathUtils.quadLerp(GetBaseHeight(hmap, x, y), GetBaseHeight(hmap, x + 1, y),
                                            GetBaseHeight(hmap, x, y + 1), GetBaseHeight(hmap, x + 1, y + 1),
                                            fx, fy);
        }
    }
}
