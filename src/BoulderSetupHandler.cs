using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using ValheimMod.Setup;

namespace ValheimMod
{
    class BoulderSetupHandler
    {
        /// <summary>
        /// Skips work until ObjectDB and ZNetScene exist. Each configured boulder prefab then gets
        /// a Piece and a RockAnimator, and is added to the RuneFocus build table.
        /// </summary>
        public static void SetUpCustomBoulderFeatures()
        {
            if (!CustomContentSetupHandler.IsObjectDBReady() || ZNetScene.instance == null)
            {
                return;
            }
            GameObject runeFocusPrefab = ObjectDB.instance.GetItemPrefab("RuneFocus");
            ItemDrop runeFocusItem = runeFocusPrefab.GetComponent<ItemDrop>();

            PieceTable runeFocusTable = runeFocusItem.m_itemData.m_shared.m_buildPieces;

            
            foreach (PlaceableBoulderConfig boulderConfig in ValheimMod.BoulderConfigs)
            {
                GameObject boulderObj = ZNetScene.instance.GetPrefab(boulderConfig.prefabName);
                // Uses the same layer as a regular StandingStoneLarge so physics and placement
                // treat the boulders alike.
                boulderObj.layer = LayerMask.NameToLayer("static_solid"); // These need to match what a regular StandingStoneLarge uses
                // The Piece check keeps repeat calls from adding the piece twice or doubling the
                // mesh triangles twice.
                if (boulderObj.GetComponent<Piece>() == null)
                {
                    boulderObj.AddComponent<Piece>();
                    setupPieceBehavior(boulderConfig, boulderObj, runeFocusTable);
                    makeDoubleSided(boulderObj);
                }

                if (boulderObj.GetComponent<RockAnimator>() == null)
                {
                    boulderObj.AddComponent<RockAnimator>();
                }
            }
        }

        private static void setupPieceBehavior(PlaceableBoulderConfig config, GameObject obj, PieceTable runeFocusTable)
        {
            Piece piece = obj.GetComponent<Piece>();
            piece.m_icon = AssetLoader.GetSpriteFromAssetBundle("BoulderSprites/" + config.prefabName + "-PieceSprite.png");
            piece.m_name = config.displayName;
            piece.m_description = "";
            piece.m_enabled = true;
            piece.m_category = Piece.PieceCategory.BuildingStonecutter;
            piece.m_groundPiece = true;
            piece.m_clipEverything = true;
            piece.m_onlyInBiome = Heightmap.Biome.None;
            piece.m_comfortGroup = Piece.ComfortGroup.None;

            piece.m_placeEffect = new EffectList();
            // With an empty requirement array the boulder costs nothing to build.
            piece.m_resources = new Piece.Requirement[0];
            piece.m_canBeRemoved = false;

            // The Contains check keeps the table free of duplicates when setup runs more than
            // once.
            if (!runeFocusTable.m_pieces.Contains(obj))
            {
                runeFocusTable.m_pieces.Add(obj);
            }
        }

        private static void makeDoubleSided(GameObject obj)
        {
            MeshFilter[] meshFilters = obj.GetComponentsInChildren<MeshFilter>(true);
            foreach (MeshFilter f in meshFilters)
            {
                Mesh m = f.mesh;
                // Appends each triangle's indices in reverse order, which flips the winding, so
                // the faces render from both sides. This doubles the triangle count.
                m.triangles = m.triangles.Concat(m.triangles.Reverse()).ToArray();
            }
        }

        /// <summary>
        /// Builds a grid of rune-circle segments under the boulder, sized to the smallest circle
        /// around all its vertices on the X/Z plane.
        /// </summary>
        public static void addRuneCircle(GameObject obj)
        {
            // Zero out parent object's rotation so we can get real world coords of the boulder's bounding circle
            obj.transform.rotation = Quaternion.identity;

            // Get the gameobject's bounds (assume the root's bounding box has the bounds of its children)
            MeshFilter[] allMeshes = obj.GetComponentsInChildren<MeshFilter>(true);
            List<Vector2> allPositions = new List<Vector2>();
            foreach (MeshFilter f in allMeshes)
            {
                foreach (Vector3 vertex in f.sharedMesh.vertices)
                {
                    Vector3 pos = f.transform.TransformPoint(vertex);
                    allPositions.Add(new Vector2(pos.x, pos.z));
                }
            }
            // The circle is fitted to the XZ projection of every vertex in world space. Rotation
            // was reset first, so the circle matches an unrotated boulder.
            BoundingCircle circle = BoundingCircle.minimumCircle(allPositions);

            // Spawn a grid of StandingStoneBaseRune meshes around the circle center
            int gridSquaresPerSide = ConfigLoader.getInt("BoulderSummonCircleSegments", true);
            for (int gridZ = 0; gridZ < gridSquaresPerSide; gridZ++)
            {
                for (int gridX = 0; gridX < gridSquaresPerSide; gridX++)
                {
                    // Set the parent object and scale it to match the radius of the original circle
                    GameObject segment = BoulderSetupHandler.generateRuneCircleSegment(obj, gridX, gridZ, gridSquaresPerSide);
                    // Rune circle meshes are 1 unit on the X/Z plane (scaled by parent transform, which is parent has uniform scale)
                    // but are capped at origin +/-2 meters in Y direction (center also at height origin)
                    // So we scale by the desired radius, and then position by the min circle center
                    float RUNE_CIRCLE_DEFAULT_RADIUS = ConfigLoader.getFloat("BoulderSummonCircleRadius");
                    // For example, a fitted radius of 4 with a configured default of 2 gives a
                    // factor of 2.
                    float radiusScaledFactor = circle.radius / RUNE_CIRCLE_DEFAULT_RADIUS;
                    // Dividing by the parent's scale cancels it, so the world size depends only on
                    // the fitted circle. Y ends up at world scale 1.
                    segment.transform.localScale = new Vector3(radiusScaledFactor / obj.transform.localScale.x, 1 / obj.transform.localScale.y, radiusScaledFactor / obj.transform.localScale.z);
                    segment.transform.position = new Vector3(circle.center.x, obj.transform.position.y + ConfigLoader.getFloat("BoulderSummonCircleHeightOffset"), circle.center.y);
                }
            }
        }

        /// <summary>
        /// Each segment is a copy of the rune mesh, shrunk to one cell of a segments×segments grid
        /// and shifted to that cell's center inside the unit square.
        /// </summary>
        private static GameObject generateRuneCircleSegment(GameObject parent, int x, int z, int segments)
        {
            GameObject segment = GameObject.Instantiate(AssetLoader.GetPrefabFromAssetBundle("StandingStoneBaseRune"),
                                                    parent.transform,
                                                    false);

            // Grab mesh and shift its vertices
            MeshFilter meshFilter = segment.GetComponentInChildren<MeshFilter>();
            Mesh mesh = meshFilter.mesh;
            Vector3[] vertices = mesh.vertices;

            // Compensate for parent object's scale
            float parentScaleFactor = 1.0f / segments;
            // Move the piece by half of grid square width, so that it ranges from -0.5 to 0.5
            Vector2 centerOffset = new Vector2((parentScaleFactor * (x + 0.5f)) - 0.5f, (parentScaleFactor * (z + 0.5f)) - 0.5f);
            // Additional scale factor to be able to control overlap of  circle segments and not have rune lines cut off at corners
            parentScaleFactor = parentScaleFactor * (1 + ConfigLoader.getFloat("BoulderSummonCircleOverlapFactor"));

            for (int i = 0; i < vertices.Length; i++)
            {
                // Apply all scale factors
                vertices[i].x *= parentScaleFactor; // parent object scale
                vertices[i].z *= parentScaleFactor; // parent object scale
            
                // Apply rune segment offset changes
                vertices[i].x += centerOffset.x; // Shift long
                vertices[i].z += centerOffset.y; // Shift lat
            }
            // Changes go to the per-instance mesh from .mesh, not the shared asset.
            mesh.vertices = vertices;

            return segment;
        }
    }
}
