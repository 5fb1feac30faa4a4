/*
 * Checks passive runes. These are picked from the Rune Focus build menu rather than placed, and
 * act through status effects on the player while selected. Select discovers the rune, equips a
 * focus with energy and picks its piece. Cleanup empties the hands, forgets the rune and lets
 * three seconds pass, then asserts that no status effect remains. A leftover effect therefore
 * fails the test that left it. The last test checks the energy drain that all passive runes share.
 */
using System.Linq;
using UnityEngine;
using ValheimMod.Monobehaviours;
using ValheimMod.ScriptableObjects;
using Xunit;

namespace ValheimMod.Tests
{
    [Collection("Game")]
    public class PassiveRuneTest
    {
        private readonly GameFixture game;

        public PassiveRuneTest(GameFixture game)
        {
            this.game = game;
            // xUnit makes a new instance for each test, so every test starts with empty hands.
            Game.ClearInventory();
        }

        private ItemDrop.ItemData Select(string rune, string shortName, float energy = 100)
        {
            ItemDrop.ItemData focus = Game.HoldFocus(energy, shortName);
            Game.Select(rune);
            return focus;
        }

        /// <summary>
        /// Whether the fixture's player currently carries the named status effect.
        /// </summary>
        private bool Has(string effect) => game.Player.GetSEMan().HaveStatusEffect(effect);

        private void Cleanup(string shortName)
        {
            Game.Reset(shortName);
            Game.Seconds(3);
            // Three seconds give ended effects time to go; anything left fails here.
            Assert.Empty(game.Player.GetSEMan().GetStatusEffects());
        }

        [Fact]
        public void AlertnessShowsEachNearCreaturesTrophyWithItsAlertAndTarget()
        {
            // The player stands at (-10, 40) and the greyling spawns 10 m further along z.
            game.Player.transform.position = Game.Ground(-10, 40);
            Select("runemagic_passive_Alertness", "alertness");
            GameObject greyling = Game.Spawn("Greyling", Game.Ground(-10, 50));
            try
            {
                Assert.True(Has("SE_Alertness"));
                Frame.Step();
                // The trophy is found through its one "attach(Clone)" mesh. It hovers 0.6 to 1.2 m
                // from the eye point, with its indicator hidden at first.
                GameObject trophy = Object.FindObjectsOfType<MeshFilter>().Single(f => f.name == "attach(Clone)").transform.parent.gameObject;
                GameObject indicator = trophy.transform.Find("vfx_AlertnessIndicator(Clone)").gameObject;
                Assert.InRange(Vector3.Distance(trophy.transform.position, game.Player.GetEyePoint()), 0.6f, 1.2f);
                Assert.False(indicator.activeSelf);

                BaseAI ai = greyling.GetComponent<BaseAI>();
                // An alerted creature shows the indicator with yellow emission at intensity 2.
                // Once the creature targets the player, the emission turns red.
                ai.SetAlerted(true);
                Frame.Step();
                Assert.True(indicator.activeSelf);
                Assert.Equal(ColorUtils.applyIntensity(Color.yellow, 2), Emission(indicator));

                ai.SetTarget(game.Player);
                Frame.Step();
                Assert.Equal(ColorUtils.applyIntensity(Color.red, 2), Emission(indicator));

                // Selecting another passive rune and running build ends the effect and destroys
                // the trophy, which Unity's bool conversion then reports as false.
                Game.Select("runemagic_passive_BoatPropulsion");
                Game.Run("build");
                Frame.Step();
                Assert.False(Has("SE_Alertness"));
                Assert.False(trophy);
            }
            finally
            {
                ZNetScene.instance.Destroy(greyling);
                Cleanup("alertness");
            }
        }

        /// <summary>
        /// Reads the emission colour from the renderer's property block rather than from its
        /// material.
        /// </summary>
        private static Color Emission(GameObject indicator)
        {
            var block = new MaterialPropertyBlock();
            indicator.GetComponentInChildren<MeshRenderer>().GetPropertyBlock(block);
            return block.GetColor("_EmissionColor");
        }

        [Fact]
        public void OceanCurrentsPushTheSteeredShipWhereTheCameraLooks()
        {
            // A Karve at water height 30, with the player half a metre above it taking the helm.
            Ship ship = Game.Spawn("Karve", new Vector3(70, 30, -30)).GetComponent<Ship>();
            game.Player.transform.position = new Vector3(70, 30.5f, -30);
            game.Player.StartShipControl(ship);
            try
            {
                Select("runemagic_passive_BoatPropulsion", "oceancurrents");
                // Looking along +x for one second gives the ship at least 3 m/s along x and none
                // along z, to three decimals.
                game.Player.SetLookDir(Vector3.right);
                GameCamera.instance.Follow();
                Game.Seconds(1);
                Rigidbody body = ship.GetComponent<Rigidbody>();
                Assert.True(body.velocity.x >= 3f);
                Assert.Equal(0, body.velocity.z, 3);
                // Exactly one current emitter exists, half a metre below the ship's spawn height.
                GameObject current = Object.FindObjectsOfType<LineRuneEmitter>().Single().gameObject;
                Assert.Equal(new Vector3(70, 29.5f, -30), current.transform.position);
                Game.Seconds(3);
                // After three more seconds there are between 1 and 20 root objects named
                // targetOffset.
                Assert.InRange(Object.FindObjectsOfType<Transform>().Count(t => t.name == "targetOffset" && t.parent == null), 1, 20);

                // Leaving the helm destroys the emitter, and the ship's sail force factor is 0.1.
                game.Player.StartShipControl(null);
                Frame.Step();
                Assert.False(current);
                Assert.Equal(0.1f, ship.m_sailForceFactor);
            }
            finally
            {
                game.Player.StartShipControl(null);
                ZNetScene.instance.Destroy(ship.gameObject);
                Cleanup("oceancurrents");
            }
        }

        [Fact]
        public void DecumberanceLetsThePlayerCarryAnyLoadForEnergyByTheOverweight()
        {
            // Seven stacks of 50 stones make the player encumbered before the rune is chosen.
            for (int i = 0; i < 7; i++) game.Player.GetInventory().AddItem("Stone", 50, 1, 0, 0, "");
            Assert.True(game.Player.IsEncumbered());
            try
            {
                Select("runemagic_passive_Decumberance", "decumberance");
                // The ground in view is a valid spot, yet ClickPlace returns false for the passive
                // rune.
                Game.StandAndLook(0, 3, Game.Ground(0, 0));
                Assert.Equal(Player.PlacementStatus.Valid, game.Player.GetPlacementStatus());
                Assert.False(game.Player.ClickPlace());
                Assert.False(game.Player.IsEncumbered());
                // Cost per second is 0.01 times the weight above 300: an overweight of 50 costs
                // 0.5 per second. The test expects 50 more stones to add 50 to that overweight.
                float overweight = game.Player.GetInventory().GetTotalWeight() - 300;
                Assert.Equal(overweight * 0.01f, SE_Decumberance.getCostPerSecond(game.Player), 3);
                game.Player.GetInventory().AddItem("Stone", 50, 1, 0, 0, "");
                Assert.Equal((overweight + 50) * 0.01f, SE_Decumberance.getCostPerSecond(game.Player), 3);
            }
            finally
            {
                Cleanup("decumberance");
            }
        }

        [Fact]
        public void PathOfIceFreezesTheWaterAroundThePlayerAndTheIceDecaysWhenLeft()
        {
            // One metre into a cell of the ice grid, so that its near side lies in the next cell.
            Vector3 swimming = new Vector3(61, 27.5f, 1);
            // The player is placed at the swimming point before selecting, and again afterwards
            // because Select steps frames.
            game.Player.transform.position = swimming;
            Select("runemagic_passive_WaterWalking", "pathofice");
            try
            {
                game.Player.transform.position = swimming;
                Game.Seconds(2);
                // Only ice with a ZNetView is counted. Some must lie more than 3 m to each side in
                // x, none beyond 12 m, and some must have grown past zero scale.
                var ice = Object.FindObjectsOfType<IceTimedDestruction>().Where(i => i.GetComponent<ZNetView>() != null).ToList();
                Assert.Contains(ice, i => i.transform.position.x < swimming.x - 3);
                Assert.Contains(ice, i => i.transform.position.x > swimming.x + 3);
                Assert.All(ice, i => Assert.InRange(Utils.DistanceXZ(i.transform.position, swimming), 0, 12));
                Assert.Contains(ice, i => i.transform.localScale.x > 0);

                // Ice taken out of the world counts for nothing, even before it is gone, and
                // freezes again.
                foreach (var i in ice) ZNetScene.instance.Destroy(i.gameObject);
                Assert.False(IceTimedDestruction.anyInstancesActiveForPlayer(game.Player));
                Game.Seconds(2);
                ice = Object.FindObjectsOfType<IceTimedDestruction>().Where(i => i.GetComponent<ZNetView>() != null).ToList();
                Assert.Contains(ice, i => i.transform.localScale.x > 0);

                // Putting the focus away lets the ice decay; four seconds later every instance in
                // the last list is destroyed.
                Game.ClearInventory();
                Game.Seconds(4);
                Assert.All(ice, i => Assert.False(i));
            }
            finally
            {
                Cleanup("pathofice");
            }
        }

        [Fact]
        public void PassiveRunesDrainTheFocusAfterTheSharedGracePeriodUntilItIsPutAway()
        {
            ItemDrop.ItemData focus = Select("runemagic_passive_Alertness", "alertness", 10);
            try
            {
                // Nothing is drained in the first 1.5 s; by 5 s the focus of 10 is down to 9.7, to
                // one decimal.
                Game.Seconds(1.5f);
                Assert.Equal(10, focus.m_durability);
                Game.Seconds(3.5f);
                Assert.Equal(9.7f, focus.m_durability, 1);

                // Switching to another passive rune for 2.5 s and back for 1.5 s leaves the level
                // at 9.7.
                Game.Select("runemagic_passive_BoatPropulsion");
                Game.Seconds(2.5f);
                Game.Select("runemagic_passive_Alertness");
                Game.Seconds(1.5f);
                Assert.Equal(9.7f, focus.m_durability, 1);

                // An almost empty focus is taken out of hand within three seconds, and the effect
                // ends with it.
                focus.m_durability = 0.05f;
                Game.Seconds(3);
                Assert.Null(PlayerPatch.getPlayerRightItem(game.Player));
                Assert.False(Has("SE_Alertness"));
            }
            finally
            {
                Cleanup("alertness");
            }
        }
    }
}
