/*
 * Terrain tests for the Restore Terrain and Level Terrain runes, the restoration op and terrain
 * modifiers. Test ground is built with TerrainOp objects placed as a hoe would. Current heights
 * and paint are then compared against the world generator's untouched height. Rune tests spawn a
 * rune and step frames until it destroys itself, checking the ground inside and outside its
 * radius. The last test toggles TerrainModifier's private m_triggerOnPlaced, so a spawn acts as a
 * player placement and the radius is saved in the ZDO.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using ValheimMod.Setup;
using Xunit;

namespace ValheimMod.Tests
{
    [Collection("Game")]
    public class TerrainTest
    {
        public TerrainTest(GameFixture game)
        {
        }

        private static float Height(float x, float z)
        {
            // Reads the current, modified terrain height, whereas Untouched asks the generator for
            // the unmodified height.
            Heightmap.GetHeight(new Vector3(x, 0, z), out float h);
            return h;
        }

        private static float Untouched(float x, float z) => WorldGenerator.GetHeight(x, z);

        private static Color Paint(float x, float z)
        {
            Heightmap hmap = Heightmap.FindHeightmap(new Vector3(x, 0, z));
            // Converts the world point to the heightmap vertex whose paint the terrain compiler
            // holds.
            hmap.WorldToVertex(new Vector3(x, 0, z), out int vx, out int vy);
            return hmap.GetAndCreateTerrainCompiler().GetPaint(vx, vy);
        }

        /// <summary>A terrain operation placed on the ground, as a hoe or pickaxe places one.</summary>
        private static void Op(float x, float z, TerrainOp.Settings settings)
        {
            var go = new GameObject("op");
            // The object stays inactive until the settings are assigned, so TerrainOp's Awake sees
            // them rather than defaults.
            go.SetActive(false);
            go.transform.position = Game.Ground(x, z);
            go.AddComponent<TerrainOp>().m_settings = settings;
            go.SetActive(true);
            Frame.Step();
        }

        /// <summary>
        /// A square raise of 2 m over the radius, painted dirt, which Paint reads as (1, 0, 0, 1).
        /// </summary>
        private static TerrainOp.Settings Raise(float radius) => new TerrainOp.Settings { m_raise = true, m_raiseRadius = radius, m_raiseDelta = 2, m_square = true, m_paintCleared = true, m_paintType = TerrainModifier.PaintType.Dirt, m_paintRadius = radius };

        private static void RunUntilGone(GameObject rune, float seconds)
        {
            // Steps 0.1 s at a time until the rune destroys itself or the time runs out. The
            // assert fails if it outlived the budget.
            for (float t = 0; t < seconds && rune; t += 0.1f) Frame.Step(0.1f);
            Assert.False(rune);
        }

        [Fact]
        public void RestoreTerrainReturnsTheGroundWithinItsRadiusAsAWaveAndIsGone()
        {
            Op(-20, 20, Raise(3));
            // A second patch 12 m away checks that the rune's reach is bounded.
            Op(-20, 32, Raise(2));
            Assert.Equal(Untouched(-20, 20) + 2, Height(-20, 20), 3);
            Assert.Equal(new Color(1, 0, 0, 1), Paint(-20, 20));

            GameObject rune = Game.Spawn("runemagic_RestoreTerrain", Game.Ground(-20, 20));
            Frame.Step(0.1f);
            // 0.1 s in, a point 2 m from the centre is still raised, so the restoration spreads
            // outward over time.
            Assert.Equal(Untouched(-20, 22) + 2, Height(-20, 22), 3);
            RunUntilGone(rune, 30);

            Assert.Equal(Untouched(-20, 20), Height(-20, 20), 3);
            Assert.Equal(Untouched(-21, 22), Height(-21, 22), 3);
            Assert.NotEqual(new Color(1, 0, 0, 1), Paint(-20, 20));
            // The patch 12 m away keeps its extra 2 m.
            Assert.Equal(Untouched(-20, 32) + 2, Height(-20, 32), 3);

            // A rune that another client placed goes on when this one takes it over.
            Op(-20, -20, Raise(2));
            ZDO placed = ZDOMan.instance.CreateNewZDO(Game.Ground(-20, -20), "runemagic_RestoreTerrain".GetStableHashCode());
            placed.Set("effectRadius", 8f);
            // 12345 stands for another peer's id, so this client sees the rune as remote until
            // ClaimOwnership.
            placed.SetOwner(12345);
            // One frame lets ZNetScene instantiate an object for the new ZDO.
            Frame.Step();
            ZNetView view = ZNetScene.instance.FindInstance(placed).GetComponent<ZNetView>();
            view.ClaimOwnership();
            RunUntilGone(view.gameObject, 30);
            Assert.Equal(Untouched(-20, -20), Height(-20, -20), 3);
        }

        [Fact]
        public void ARestorationOpResetsHeightAndPaintAndRemovesTheModifiersInItsRadius()
        {
            Op(-40, -40, Raise(2));
            GameObject inside = Game.Spawn("runemagic_flatten", Game.Ground(-41, -40));
            GameObject outside = Game.Spawn("runemagic_flatten", Game.Ground(-40, -52));
            // The hand-built op does the restoring. Its radii and paintCleared off are the only
            // settings given.
            Op(-40, -40, new TerrainOp.Settings { m_paintCleared = false, m_levelRadius = 1, m_paintRadius = 4, m_raiseRadius = 2, m_smoothRadius = 3 });

            Assert.Equal(Untouched(-40, -40), Height(-40, -40), 3);
            Assert.Equal(Color.clear, Paint(-40, -40));
            // The flatten modifier 1 m from the op is destroyed, and the one 12 m away stays.
            Assert.False(inside);
            Assert.True(outside);
            ZNetScene.instance.Destroy(outside);
        }

        [Fact]
        public void LevelTerrainBringsTheGroundLevelWithTheRuneAsAWaveWithinTheHeightBounds()
        {
            // On the mountain's slope: everything within 6 m comes to the rune's height.
            Vector3 at = Game.Ground(0, 56);
            GameObject rune = Game.Spawn("runemagic_LevelTerrain", at);
            Frame.Step(0.5f);
            // After 0.5 s a point 5 m up the slope is not yet level with the rune.
            Assert.NotEqual(at.y, Height(0, 61), 2);
            RunUntilGone(rune, 30);
            Assert.Equal(at.y, Height(0, 51), 3);
            Assert.Equal(at.y, Height(3, 60), 3);
            // The point 10 m away keeps its generated height.
            Assert.Equal(Untouched(0, 66), Height(0, 66), 3);

            // A rune ten metres up lifts the ground only as far as the terrain allows.
            Assert.Equal(8f, TerrainHolder.getTerrainMaxDelta());
            rune = Game.Spawn("runemagic_LevelTerrain", Game.Ground(-20, -60) + Vector3.up * 10);
            RunUntilGone(rune, 30);
            Assert.Equal(Untouched(-20, -60) + 8, Height(-20, -60), 3);
        }

        [Fact]
        public void AModifierSavesItsRadiusWhenPlacedAndTakesItBackWhenLoadedAndAResetPieceClearsOthers()
        {
            var trigger = Traverse.Create(typeof(TerrainModifier)).Field("m_triggerOnPlaced");
            GameObject PlaceModifier(string name, float x, float z)
            {
                // Set only around the spawn and cleared in finally, so other spawns in the test
                // load rather than place.
                trigger.SetValue(true);
                try { return Game.Spawn(name, Game.Ground(x, z)); }
                finally { trigger.SetValue(false); }
            }

            GameObject raise = PlaceModifier("runemagic_raise", 40, -40);
            // Placing saves the raise piece's radius of 3 into its ZDO under RADIUS_KEY.
            Assert.Equal(3f, raise.GetComponent<ZNetView>().GetZDO().GetFloat(TerrainModifierPatch.RADIUS_KEY));

            // A ZDO carrying a saved radius of 5 mimics a modifier loaded from the world.
            ZDO saved = ZDOMan.instance.CreateNewZDO(Game.Ground(45, -40), "runemagic_lower".GetStableHashCode());
            saved.Set(TerrainModifierPatch.RADIUS_KEY, 5f);
            Frame.Step();
            TerrainModifier loaded = ZNetScene.instance.FindInstance(saved).GetComponent<TerrainModifier>();
            // On load the saved radius is copied into both the level and paint radius.
            Assert.Equal(5f, loaded.m_levelRadius);
            Assert.Equal(5f, loaded.m_paintRadius);

            GameObject far = PlaceModifier("runemagic_flatten", 40, -60);
            GameObject reset = PlaceModifier("runemagic_reset", 41, -41);
            Frame.Step();
            // The reset piece saves its own radius and removes the raise and the loaded lower near
            // it. The flatten 20 m away stays.
            Assert.Equal(3f, reset.GetComponent<ZNetView>().GetZDO().GetFloat(TerrainModifierPatch.RADIUS_KEY));
            Assert.False(raise);
            Assert.False(loaded);
            Assert.True(far);
            ZNetScene.instance.Destroy(far);
            ZNetScene.instance.Destroy(reset);
        }
    }
}
