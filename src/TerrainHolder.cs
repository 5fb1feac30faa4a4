/*
 * Wraps a set of heightmaps and their TerrainComp compilers, reading the comps' private delta and
 * flag arrays through Harmony Traverse so callers can edit them in place. A typical sequence is
 * construct, claimOwnership, modify the arrays, then repaint and propagateChanges per comp. Static
 * helpers hide or restore clutter in a region, find the heightmap under a world point and compute
 * vertex positions. They also clamp heights to bounds that determineTerrainHeightBounds probes
 * once at runtime, falling back to ±8 if the probe fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;
using static TerrainModifier;

namespace ValheimMod {

    // This class handles interactions with the terrain system
    internal class TerrainHolder
    {
        // the terrain objects that are affected by the raise area
        public List<TerrainComp> affectedTerrain = new List<TerrainComp>();

        // mapping from terrain comp to heightmap
        public Dictionary<TerrainComp, Heightmap> heightmaps = new Dictionary<TerrainComp, Heightmap>();
        /// <summary>
        /// Keyed by Heightmap rather than TerrainComp, so a lookup from a comp has to go through
        /// heightmaps first.
        /// </summary>
        public Dictionary<Heightmap, HeightmapBuilder.HMBuildData> heightmapBuildData = new Dictionary<Heightmap, HeightmapBuilder.HMBuildData>();

        // mapping of terrain comp to modified deltas and heights
        public Dictionary<TerrainComp, float[]> smoothDeltas = new Dictionary<TerrainComp, float[]>();
        /// <summary>
        /// These hold the comp's own array objects, not copies, so writing an element here changes
        /// the terrain comp directly.
        /// </summary>
        public Dictionary<TerrainComp, float[]> levelDeltas = new Dictionary<TerrainComp, float[]>();
        /// <summary>
        /// Array.Clone snapshots taken at construction, so the deltas can later be compared against
        /// or restored to their starting values.
        /// </summary>
        public Dictionary<TerrainComp, float[]> smoothDeltasOriginal = new Dictionary<TerrainComp, float[]>();
        public Dictionary<TerrainComp, float[]> levelDeltasOriginal = new Dictionary<TerrainComp, float[]>();
        /// <summary>
        /// Per-vertex flags with the same length as the delta arrays, shared with the comp like the
        /// live delta arrays.
        /// </summary>
        public Dictionary<TerrainComp, bool[]> modifiedHeights = new Dictionary<TerrainComp, bool[]>();

        /// <summary>
        /// Private TerrainComp methods resolved once by name in the constructor; if a lookup fails
        /// the field is null and the later Invoke throws.
        /// </summary>
        private MethodInfo saveMethod;
        private MethodInfo repaintMethod;

        // construct terrain holder from a list of heightmaps, identifying affected terrain
        public TerrainHolder(List<Heightmap> hmaps)
        {
            foreach (Heightmap hmap in hmaps)
            {
                TerrainComp comp = hmap.GetAndCreateTerrainCompiler();
                affectedTerrain.Add(comp);
                heightmaps[comp] = hmap;
                heightmapBuildData[hmap] = getHeightmapBuildData(hmap);

                // The "as" casts yield null when a field is absent or of another type, and Clone
                // below would then throw a NullReferenceException.
                modifiedHeights[comp] = Traverse.Create(comp).Field("m_modifiedHeight").GetValue() as bool[];
                smoothDeltas[comp] = Traverse.Create(comp).Field("m_smoothDelta").GetValue() as float[];
                levelDeltas[comp] = Traverse.Create(comp).Field("m_levelDelta").GetValue() as float[];

                smoothDeltasOriginal[comp] = (float[]) smoothDeltas[comp].Clone();
                levelDeltasOriginal[comp] = (float[]) levelDeltas[comp].Clone();
            }

            // Runs after the loop, so both lookups happen even when hmaps is empty.
            saveMethod = typeof(TerrainComp).GetMethod("Save", BindingFlags.NonPublic | BindingFlags.Instance);
            repaintMethod = typeof(TerrainComp).GetMethod("PaintCleared", BindingFlags.NonPublic | BindingFlags.Instance);
        }
        // Take ownership of all the terrain comps affected by a raise area
        public void claimOwnership()
        {
            foreach (TerrainComp comp in affectedTerrain)
            {
                ZNetView nview = comp.gameObject.GetComponent<ZNetView>();
                // Only comps not already owned are claimed; owned ones are left alone.
                if (!comp.IsOwner())
                {
                    nview.ClaimOwnership();
                }
            }
        }

        // repaint the terrain after deltas are modified
        // handles water depth, tar, clearing clutter
        public void repaint(TerrainComp comp, Vector3 center, float radius, TerrainModifier.PaintType type)
        {
            // The argument array must match PaintCleared's parameter count and order exactly, or
            // reflection throws.
            repaintMethod.Invoke(comp, new object[] { center, radius, type, false, true });
        }

        // apply the changes to the heightmap
        public void propagateChanges(TerrainComp comp)
        {
            Profiler.start("TerrainHolder-saveMethod");
            // Save runs before Poke so the heightmap is poked only after the comp has stored its
            // edited deltas; comp must be one registered in the constructor, or the heightmaps
            // lookup throws KeyNotFoundException.
            saveMethod.Invoke(comp, new object[] { });
            Profiler.stop("TerrainHolder-saveMethod");
            Profiler.start("TerrainHolder-pokeHeightmaps");
            heightmaps[comp].Poke(false);
            Profiler.stop("TerrainHolder-pokeHeightmaps");
        }

        // reset the grass local to this raised area
        public static void resetGrass(Vector3 position, float radius)
        {
            // Returns quietly when no ClutterSystem exists.
            if (!ClutterSystem.instance)
            {
                return;
            }
            ClutterSystem.instance.ResetGrass(position, radius);
        }

        // remove grass/rocks/sticks from affected area rather than having them snap back to the height of the heightmap
        public static void clearClutter(Func<Vector3, bool> clearedAreaFunction)
        {
            Profiler.start("TerrainHolder.clearClutter");
            // Unlike resetGrass, ClutterSystem.instance is not checked here.
            GameObject m_grassRoot = Traverse.Create(ClutterSystem.instance).Field("m_grassRoot").GetValue() as GameObject;
            if (m_grassRoot == null)
            {
                return;
            }

            foreach (Transform child in m_grassRoot.transform)
            {
                InstanceRenderer renderer = child.gameObject.GetComponent<InstanceRenderer>();
                if (renderer != null)
                {
                    // for instanced clutter, modify the transform to be below ground
                    Matrix4x4[] m_instances = Traverse.Create(renderer).Field("m_instances").GetValue() as Matrix4x4[];

                    // Only the first m_instanceCount matrices are live; the array may be longer.
                    int m_instanceCount = (int)Traverse.Create(renderer).Field("m_instanceCount").GetValue();

                    for (int i = 0; i < m_instanceCount; i++)
                    {
                        // Rows 0 to 2 of column 3 are the translation part of the instance matrix,
                        // giving its world position.
                        Vector3 pos = new Vector3(m_instances[i][0, 3], m_instances[i][1, 3], m_instances[i][2, 3]);
                        bool shouldClearObject = clearedAreaFunction(pos);
                        if (shouldClearObject)
                        {
                            // by subtracting 100000 the clutter gets skipped in the final render
                            if (m_instances[i][1, 3] > -1000)
                            {
                                // The -1000 guard keeps repeated calls from sinking clutter twice:
                                // y 30 becomes -99970, and a second pass leaves it, since -99970
                                // is not above -1000.
                                m_instances[i][1, 3] -= 100000;
                            }
                        }
                        else
                        {
                            // unpack grass from the ground, only happens if you raise it back up before it resets
                            if (m_instances[i][1, 3] < -1000)
                            {
                                // Undoes the sink: -99970 plus 100000 gives back 30.
                                m_instances[i][1, 3] += 100000;
                            }
                        }
                    }
                }
                else
                {
                    // for non instanced clutter, just hide it
                    child.gameObject.SetActive(!clearedAreaFunction(child.position));
                }
            }
            Profiler.stop("TerrainHolder.clearClutter");
        }

        // remove TerrainMods, old version of terrain mods are made of these instead
        public static void removeOldTerrainMods()
        {
            List<TerrainModifier> list = TerrainModifier.GetAllInstances();
            if (list.Count() > 0) {
                // Called only when at least one TerrainModifier instance exists.
                TerrainComp.UpgradeTerrain();
            }
        }

        public static Vector3 calcVertex(Heightmap hmap, int x, int y)
        {
            // The heightmap is centred on its transform, so vertex (0,0) sits half a width back on
            // x and z: width 64 and scale 1 give an offset of -32, -32.
            Vector3 v = new Vector3(hmap.m_width * hmap.m_scale * -0.5f, 0f, hmap.m_width * hmap.m_scale * -0.5f);
            v += hmap.transform.position; // offset from start of map
            return v + new Vector3(x * hmap.m_scale, hmap.GetHeight(x, y), y * hmap.m_scale);
        }

        public static Heightmap findHeightmap(Vector3 pos)
        {
            foreach (Heightmap hmap in Heightmap.GetAllHeightmaps())
            {
                hmap.WorldToVertex(pos, out int x, out int y);
                // Both axes are checked against m_width, and the first heightmap whose range
                // contains the point wins; null means no heightmap covers it.
                if ((x >= 0) && (x < hmap.m_width) && (y >= 0) && (y < hmap.m_width))
                {
                    return hmap;
                }
            }
            return null;
        }

        private static HeightmapBuilder.HMBuildData getHeightmapBuildData(Heightmap hmap)
        {
            return Traverse.Create(hmap).Field("m_buildData").GetValue() as HeightmapBuilder.HMBuildData;
        }

        /// <summary>
        /// These defaults apply until determineTerrainHeightBounds overwrites them.
        /// </summary>
        private static float maxTerrainHeight = 8.0f;
        private static float minTerrainHeight = -8.0f;

        public static float clampTerrainDelta(float delta)
        {
            return Mathf.Clamp(delta, getTerrainMinDelta(), getTerrainMaxDelta());
        }

        public static float clampTerrainHeight(float height, float baseHeight)
        {
            // With the default bounds, a base height of 20 clamps to the range 12 to 28.
            return Mathf.Clamp(height, baseHeight + getTerrainMinDelta(), baseHeight + getTerrainMaxDelta());
        }

        public static float getTerrainMinDelta()
        {
            return minTerrainHeight;
        }

        public static float getTerrainMaxDelta()
        {
            return maxTerrainHeight;
        }

        // attempt to determine what the max/min heights/deltas are dynamically
        public static void determineTerrainHeightBounds()
        {
            try
            {
                // Inactive so the probe object does nothing on its own while its fields are filled
                // by hand.
                GameObject childObject = new GameObject("TerrainHeightTester");
                childObject.SetActive(false);
                TerrainComp tc = childObject.AddComponent<TerrainComp>();
                Heightmap hmap = childObject.AddComponent<Heightmap>();

                hmap.m_width = 2;
                // Width 2 gives a 3 by 3 grid of 9 vertices.
                int totalNumPoints = (hmap.m_width + 1) * (hmap.m_width + 1);

                // hack the heightmap into thinking it was generated
                List<float> m_heights = Traverse.Create(hmap).Field("m_heights").GetValue() as List<float>;
                // Filling m_heights with zeros gives the heightmap the height data LevelTerrain
                // expects.
                for (int i = 0; i < totalNumPoints; i++)
                {
                    m_heights.Add(0);
                }

                float[] m_smoothDelta = new float[totalNumPoints];
                float[] m_levelDelta = new float[totalNumPoints];
                // The arrays created above are injected, so results written by LevelTerrain can be
                // read back from the local variables.
                Traverse.Create(tc).Field("m_hmap").SetValue(hmap);
                Traverse.Create(tc).Field("m_width").SetValue(hmap.m_width);
                Traverse.Create(tc).Field("m_modifiedHeight").SetValue(new bool[totalNumPoints]);
                Traverse.Create(tc).Field("m_smoothDelta").SetValue(m_smoothDelta);
                Traverse.Create(tc).Field("m_levelDelta").SetValue(m_levelDelta);

                MethodInfo levelTerrainMethod = typeof(TerrainComp).GetMethod("LevelTerrain", BindingFlags.NonPublic | BindingFlags.Instance);

                // test max height
                m_smoothDelta[0] = 10000;

                levelTerrainMethod.Invoke(tc, new object[] { childObject.transform.position, 1, true });
                // An extreme smooth delta forces LevelTerrain to its limit, and the level delta it
                // leaves at vertex 0 is taken as the maximum.
                maxTerrainHeight = m_levelDelta[0];

                // test min height
                m_smoothDelta[0] = -10000;

                // m_levelDelta is not reset between the two runs; the second result simply
                // overwrites index 0.
                levelTerrainMethod.Invoke(tc, new object[] { childObject.transform.position, 1, true });
                minTerrainHeight = m_levelDelta[0];
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Rune Magic] Unable to dynamically check min/max terrain height, using base game defaults");
                Debug.LogException(ex);
                // Any exception, even after the max has been set, restores both bounds together so
                // they stay a consistent pair.
                maxTerrainHeight = 8.0f;
                minTerrainHeight = -8.0f;
            }
        }
    }
}
