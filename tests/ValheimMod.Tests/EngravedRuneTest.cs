/*
 * Checks what engraved runes do to the world around them, using the booted game shared by the
 * "Game" collection. The canopy rune roofs an area and reacts to the weather, the repair rune
 * mends nearby pieces, and the dry-land and calm-waters runes change the water level. Each test
 * spawns its rune and any workbenches at its own spot and asserts inside try. In finally it
 * destroys every spawned object and steps a frame, so later tests in the collection don't see
 * them. Forced weather is also released there.
 */
using System.Linq;
using UnityEngine;
using ValheimMod.Monobehaviours;
using ValheimMod.Patches;
using Xunit;

namespace ValheimMod.Tests
{
    [Collection("Game")]
    public class EngravedRuneTest
    {
        /// <summary>
        /// The fixture parameter is only taken so xUnit boots the shared world before these tests
        /// run.
        /// </summary>
        public EngravedRuneTest(GameFixture game)
        {
        }

        /// <summary>
        /// A workbench on the terrain at (x, z); its WearNTear lets weather damage and repairs be
        /// read as a health fraction.
        /// </summary>
        private static WearNTear Piece(float x, float z) => Game.Spawn("piece_workbench", Game.Ground(x, z)).GetComponent<WearNTear>();

        /// <summary>
        /// Forces the named environment and lets that much game time pass so its effects apply;
        /// callers release it again with an empty name.
        /// </summary>
        private static void Weather(string env, float seconds)
        {
            EnvMan.instance.SetForceEnvironment(env);
            Game.Seconds(seconds);
        }

        [Fact]
        public void TheCanopyRoofsWhatIsWithinItsRadiusAndWakesWithTheWeather()
        {
            Vector3 at = Game.Ground(-40, 30);
            GameObject rune = Game.Spawn("runemagic_CanopyRune", at);
            WearNTear under = Piece(-36, 30), open = Piece(-40, 50);
            try
            {
                // The roof reaches 6 m from the rune but not 12 m, so the piece 4 m away is
                // covered and the one 20 m away is not.
                Assert.True(Cover.IsUnderRoof(at + new Vector3(6, 1, 0)));
                Assert.False(Cover.IsUnderRoof(at + new Vector3(12, 1, 0)));

                // After three seconds of rain the canopy factor is fully on, the covered workbench
                // keeps full health and the open one has taken damage.
                Weather("Rain", 3);
                Assert.Equal(1f, EnvManPatch.canopyActiveFactor);
                Assert.Equal(1f, under.GetHealthPercentage());
                Assert.True(open.GetHealthPercentage() < 1f);
                // Rain outside the dome is left alone, however heavy.
                ParticleSystem rain = EnvMan.instance.GetCurrentEnvironment().m_psystems[0].GetComponentInChildren<ParticleSystem>();
                // The cap is raised first so 3500 particles can be emitted; all of them are still
                // there a frame later.
                rain.settings.maxParticles = 4000;
                rain.Emit(3500);
                Frame.Step();
                Assert.Equal(3500, rain.particleCount);

                // Clear weather turns the canopy factor back to 0.
                Weather("Clear", 3);
                Assert.Equal(0f, EnvManPatch.canopyActiveFactor);
            }
            finally
            {
                // An empty name releases the forced environment.
                EnvMan.instance.SetForceEnvironment("");
                // The rune's transform lets it share one Component array with the two pieces; each
                // is destroyed through its gameObject.
                foreach (var o in new Component[] { rune.transform, under, open }) ZNetScene.instance.Destroy(o.gameObject);
                Frame.Step();
            }
        }

        [Fact]
        public void TheRepairRuneMendsDamagedPiecesWithinItsRadius()
        {
            // The near piece is 4 m from the rune and the far one 20 m.
            GameObject rune = Game.Spawn("runemagic_RepairRune", Game.Ground(-60, -20));
            WearNTear near = Piece(-56, -20), far = Piece(-60, 0);
            try
            {
                // Both pieces drop to half health, which the far piece still shows after four
                // seconds.
                near.ApplyDamage(50);
                far.ApplyDamage(50);
                Game.Seconds(4);
                // The near piece gains roughly 10 to 20 points in four seconds, and twenty more
                // seconds bring it to full.
                Assert.InRange(near.GetHealthPercentage(), 0.6f, 0.7f);
                Assert.Equal(0.5f, far.GetHealthPercentage());
                Game.Seconds(20);
                Assert.Equal(1f, near.GetHealthPercentage());
            }
            finally
            {
                foreach (var o in new Component[] { rune.transform, near, far }) ZNetScene.instance.Destroy(o.gameObject);
                Frame.Step();
            }
        }

        [Fact]
        public void DryLandKeepsTheWaterOutAndCalmWatersStillTheWavesWithinTheirRadius()
        {
            // Every water volume, loaded or not, must carry a WaterSurfaceManager.
            Assert.All(Resources.FindObjectsOfTypeAll<WaterVolume>(), v => Assert.NotNull(v.GetComponent<WaterSurfaceManager>()));
            // A ray cast down against the Water layer finds the surface at height 30, to one
            // decimal.
            Assert.True(Physics.Raycast(new Vector3(70, 50, 5), Vector3.down, out RaycastHit hit, 100, LayerMask.GetMask("Water")));
            Assert.Equal(30f, hit.point.y, 1);

            // The shore point lies on ground below the water line. The calm rune goes at sea, and
            // open is 24 m further along z, outside its reach.
            Vector3 shore = Game.Ground(60, -20), sea = new Vector3(70, 30, 17.3f), open = new Vector3(70, 30, 41.3f);
            // Steps up to 100 frames until waves move the level at sea 0.1 or more off 30. The
            // later reading of exactly 30 then comes from the rune, not a still moment.
            for (int i = 0; i < 100 && Mathf.Abs(Floating.GetLiquidLevel(sea) - 30) < 0.1f; i++) Frame.Step();
            Assert.NotEqual(30f, Floating.GetLiquidLevel(sea), 1);
            // No frame passes between this reading and the asserts below, so open water should
            // read the same once the runes are spawned.
            float waveInOpen = Floating.GetLiquidLevel(open);
            // Water stands above the shore ground before the dry-land rune is placed.
            Assert.True(Floating.GetLiquidLevel(shore) > shore.y);

            GameObject dry = Game.Spawn("runemagic_DryLandRune", shore);
            GameObject calm = Game.Spawn("runemagic_CalmWatersRune", sea);
            try
            {
                // With the runes placed, the shore water sits half a metre below the ground and
                // the sea reads exactly 30. Open water keeps its wave, each to three decimals.
                Assert.Equal(shore.y - 0.5f, Floating.GetLiquidLevel(shore), 3);
                Assert.Equal(30f, Floating.GetLiquidLevel(sea), 3);
                Assert.Equal(waveInOpen, Floating.GetLiquidLevel(open), 3);
            }
            finally
            {
                // The runes are destroyed and a frame is stepped so the water returns to normal
                // for later tests.
                ZNetScene.instance.Destroy(dry);
                ZNetScene.instance.Destroy(calm);
                Frame.Step();
            }
        }
    }
}
