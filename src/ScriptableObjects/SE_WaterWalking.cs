/*
 * A status effect that freezes water around the player by spawning iceberg prefabs on a fixed
 * world grid, charging energy while this player's ice is active. The XZ plane is split into
 * 15-unit cells, and each cell has one slot per iceberg shape, placed at the cell corner plus that
 * shape's mesh center times the cell size. Each update, unless the player stands on a ship, it
 * drains grace time and charges energy once grace is over and IceTimedDestruction reports active
 * ice for this player. It then checks every slot in the 3×3 cells around the player and spawns an
 * iceberg where the slot is within the freeze radius, holds no iceberg yet, and the water is
 * deeper than the spawn depth. SetupIcebergs has to run first: it loads iceberg0, iceberg1 and so
 * on until one is missing, records each mesh center, recenters and scales the prefab, and
 * registers it.
 */
using ValheimMod.Monobehaviours;
using ValheimMod.Setup;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimMod.ScriptableObjects
{
    [CreateAssetMenu(fileName = "SE_WaterWalking", menuName = "ScriptableObjects/SE_WaterWalking", order = 1)]
    internal class SE_WaterWalking : StatusEffect
    {
        /// <summary>
        /// Cell edge length in world units; it also turns the recorded mesh centers into world
        /// offsets.
        /// </summary>
        private const int iceCellScale = 15;
        /// <summary>
        /// Horizontal scale is 15 × 1.04 = 15.6, slightly wider than a cell, and thickness is
        /// doubled.
        /// </summary>
        private const float iceBorderScale = 1.04f;
        private const float iceThicknessScale = 2f;

        /// <summary>
        /// Entry i belongs to prefab "iceberg" + i. It stays empty until SetupIcebergs runs, and
        /// while empty nothing spawns.
        /// </summary>
        private static List<Vector3> icebergCenters = new List<Vector3>();

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            // Standing on a ship skips both the energy charge and ice spawning.
            if (m_character.GetStandingOnShip() != null) return;

            GracePeriodManager.drainGracePeriod(this, dt);

            int cellSize = iceCellScale;
            if (!GracePeriodManager.inGracePeriod()
                && IceTimedDestruction.anyInstancesActiveForPlayer((Player) m_character)) {
                float costPerSecond = ConfigLoader.getFloat("energyCost_runemagic_passive_WaterWalking");
                PlayerPatch.ExpendEnergy((Player) m_character, dt * costPerSecond);
            }

            // The player's cell corner is a multiple of 15 on X and Z, so neighbours are found by
            // adding ±15.
            var thisCell = getCell(m_character.GetCenterPoint());
            for (int dx = -1; dx <= 1; ++dx)
            {
                for (int dz = -1; dz <= 1; ++dz)
                {
                    // Scans the 3x3 block of cells around the player's cell.
                    var cell = thisCell + new Vector2Int(dx, dz) * cellSize;

                    // The freeze radius is compared with the XZ distance from each slot to the
                    // player's position.
                    float freezeRadius = ConfigLoader.getFloat("pathOfIceFreezeRadius");
                    for(int i = 0; i < icebergCenters.Count; ++i) {
                        var iceCellCenter = new Vector3(cell.x, m_character.GetCenterPoint().y, cell.y) ;
                        // With corner (30, -15) and a mesh center of (0.5, 0, 0.5), the slot lies
                        // at (37.5, -7.5) in XZ.
                        var icebergCenter = iceCellCenter + cellSize * icebergCenters[i];

                        float dist = Utils.DistanceXZ(icebergCenter, m_character.transform.position);
                        if (dist > freezeRadius) continue;

                        float waterHeight;
                        float landHeight;
                        // Skips slots that already have an iceberg or where there is no water
                        // above the terrain.
                        if (!hitUnfrozenWater(icebergCenter, i, out waterHeight, out landHeight)) continue;

                        float icebergHeight = ConfigLoader.getFloat("iceSpawnDepth");
                        // Skips water too shallow for the spawn depth. With water at 30, a depth
                        // of 1 and land at 29.5, 29 ≤ 29.5 and no ice is made.
                        if((waterHeight - icebergHeight) <= landHeight) continue;

                        // Uses the lower of the water surface and the player's feet, so a player
                        // below the surface still gets ice beneath them. With water at 30, the
                        // player at 29 and a depth of 1, the ice spawns at 28.
                        float heightForSpawningCloser = Math.Min(waterHeight, m_character.transform.position.y) - ConfigLoader.getFloat("iceSpawnDepth");
                        var spawnPosition = new Vector3(icebergCenter.x, heightForSpawningCloser, icebergCenter.z);

                        // Looked up by the name registered in SetupIcebergs, using the same index
                        // as its recorded center.
                        var iceberg = ZNetScene.instance.GetPrefab("iceberg" + i);
                        GameObject.Instantiate(
                            iceberg,
                            spawnPosition,
                            Quaternion.identity
                        );
                    }
                }
            }
        }

        /// <summary>
        /// Returns true and the heights only for a free slot over water. The outputs are zeroed
        /// first because out parameters must be set on every path.
        /// </summary>
        private bool hitUnfrozenWater(Vector3 point, int icebergIndex, out float waterHeight, out float landHeight) {
            waterHeight = 0;
            landHeight = 0;

            var cell = getCell(point);
            // The cell is computed from the slot point itself and, with the index, identifies one
            // iceberg slot in IceTimedDestruction's records.
            if (IceTimedDestruction.doesIcebergExist(cell.x, cell.y, icebergIndex)) return false;

            var hit = Heightmap.GetHeight(point, out landHeight);
            var liquidLevel = Floating.GetLiquidLevel(point, 1.0f);

            // Counts as water only when the terrain height was found and the liquid level is above
            // it.
            if(hit && liquidLevel > landHeight) {
                waterHeight = liquidLevel;
                return true;
            }
            return false;
        }

        public static Vector2Int getCell(Vector3 position) {
            int cellSize = iceCellScale;
            // Math.Floor rounds toward negative infinity, so x = 16 maps to 15 and x = -1 maps to
            // -15, not 0.
            int cellX = (int) (Math.Floor(position[0] / cellSize) * cellSize);
            int cellZ = (int) (Math.Floor(position[2] / cellSize) * cellSize);

            return new Vector2Int(cellX, cellZ);
        }

        public static void SetupIcebergs() {
            // Loads iceberg0, iceberg1 and so on until the lookup returns null; i ends as the
            // number loaded.
            int i = 0;
            var container = AssetLoader.GetPrefabFromAssetBundle("Icebergs/iceberg"+i);
            while(container != null) {
                // The center is the mean of all vertices of the first MeshFilter found in the
                // children, not the bounds center, and stays in unscaled mesh units.
                var mesh = container.GetComponentInChildren<MeshFilter>().sharedMesh;
                var vertices = mesh.vertices;
                var center = new Vector3();
                foreach(var vertex in vertices) {
                    center += vertex;
                }
                center /= mesh.vertexCount;

                icebergCenters.Add(center);
                // Putting the mesh child at minus the mean places its average vertex at the
                // container's origin, so a spawn position marks the iceberg's middle.
                container.GetComponentInChildren<MeshFilter>().transform.position = -center;

                float cellSize = iceCellScale;
                float borderXZ = cellSize * iceBorderScale;
                // Multiplies the existing scale, 15.6 on X and Z and 2 on Y, matching the 15×
                // factor later applied to the recorded center.
                container.transform.localScale = Vector3.Scale(container.transform.localScale, 
                    new Vector3(borderXZ, iceThicknessScale, borderXZ));

                // Registration is what lets UpdateStatusEffect fetch the prefab by name from
                // ZNetScene.
                CustomContentSetupHandler.RegisterPrefab(container);

                ++i;
                container = AssetLoader.GetPrefabFromAssetBundle("Icebergs/iceberg"+i);
            }
            Debug.Log($"Calculated centers for {i} icebergs");
        }
    }
}
