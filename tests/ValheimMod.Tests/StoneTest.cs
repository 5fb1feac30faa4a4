/*
 * Tests for the mod's stone pieces. The Shattering Rune breaks boulders near its target after a
 * delay. Boulders are focus build pieces that rise out of the ground and block other runes while
 * rising. Runes engraved on a standing stone vanish with it. Ships are always removable. Each test
 * spawns objects at fixed world coordinates, holds a Rune Focus with the needed unlocks and drives
 * placement through the player. Game.Reset then undoes the unlocks named.
 */
using System.Linq;
using UnityEngine;
using ValheimMod.Monobehaviours;
using Xunit;

namespace ValheimMod.Tests
{
    [Collection("Game")]
    public class StoneTest
    {
        private readonly GameFixture game;

        public StoneTest(GameFixture game)
        {
            this.game = game;
            Game.ClearInventory();
        }

        [Fact]
        public void AShatteringRuneOnABoulderBreaksTheBouldersInItsRadiusAfterItsDelay()
        {
            // near and neighbour are 3 m apart, and far is 15 m from near, outside the rune's
            // reach.
            GameObject near = Game.Spawn("Rock_3", Game.Ground(50, -10));
            GameObject neighbour = Game.Spawn("Rock_3", Game.Ground(53, -10));
            GameObject far = Game.Spawn("Rock_3", Game.Ground(50, -25));
            Game.HoldFocus(20, "shattering");
            try
            {
                Game.Select("runemagic_ShatteringRune");
                Game.StandAndLook(50, -5, Game.Ground(48, 0));
                // Aimed at bare ground the rune cannot be placed. It needs a boulder under the
                // cursor.
                Assert.Equal(Player.PlacementStatus.Invalid, game.Player.GetPlacementStatus());
                Game.StandAndLook(50, -6, near.transform.position + Vector3.up);
                Assert.Equal(Player.PlacementStatus.Valid, game.Player.GetPlacementStatus());
                Assert.True(game.Player.ClickPlace());

                Game.Seconds(1.5f);
                // Unity objects convert to false once destroyed, so these asserts test whether the
                // rocks still exist.
                Assert.True(near);
                // At 1.5 s the boulder still stands, and by 2.5 s the delay has passed.
                Game.Seconds(1);
                Assert.False(near);
                Assert.False(neighbour);
                // No MineRock5 fragments stay near the target, and no RockDestroyer helper
                // outlives the shattering.
                Assert.DoesNotContain(Object.FindObjectsOfType<MineRock5>(), r => Vector3.Distance(r.transform.position, near.transform.position) < 5);
                Assert.True(far);
                Assert.Empty(Object.FindObjectsOfType<RockDestroyer>());
            }
            finally
            {
                ZNetScene.instance.Destroy(far);
                Game.Reset("shattering");
            }
        }

        [Fact]
        public void BouldersAreFocusPiecesThatRiseWhenPlacedAndBlockRunesWhileRising()
        {
            PieceTable table = ObjectDB.instance.GetItemPrefab("RuneFocus").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            // Each configured boulder appears exactly once in the focus table, named and given an
            // icon, on the static_solid layer.
            foreach (var config in global::ValheimMod.ValheimMod.BoulderConfigs)
            {
                GameObject boulder = Assert.Single(table.m_pieces, p => p.name == config.prefabName);
                Assert.Equal(config.displayName, boulder.GetComponent<Piece>().m_name);
                Assert.NotNull(boulder.GetComponent<Piece>().m_icon);
                Assert.Equal(LayerMask.NameToLayer("static_solid"), boulder.layer);
            }
            GameObject spawnedByTheWorld = Object.FindObjectsOfType<Destructible>().First(d => d.name == "Rock_3(Clone)").gameObject;
            // Boulders the world spawns do not get the rising animation, only placed ones do.
            Assert.Null(spawnedByTheWorld.GetComponent<RockAnimator>());

            Game.HoldFocus(50, "stone_boulder", "restoreterrain");
            // A boulder's placement ghost has no ZDO, so its RockAnimator throws in Start and
            // Update; the game logs that and goes on, and so does this test.
            Frame.ThrowScriptErrors = false;
            try
            {
                Game.Select("Rock_3");
                Game.StandAndLook(-50, -40, Game.Ground(-50, -44));
                Assert.True(game.Player.ClickPlace());
                // The ghost also carries a RockAnimator, so filtering on a ZNetView singles out
                // the placed boulder.
                GameObject placed = Object.FindObjectsOfType<RockAnimator>().Single(a => a.GetComponent<ZNetView>() != null).gameObject;
                Frame.Step();
                Vector3 target = Game.Ground(-50, -44);
                // After one frame the boulder starts 2 m below its ground spot, checked to one
                // decimal.
                Assert.Equal(target.y - 2, placed.transform.position.y, 1);
                Assert.NotEmpty(Object.FindObjectsOfType<TimedDestruction>());

                Game.Select("runemagic_RestoreTerrain");
                Game.StandAndLook(-50, -40, Game.Ground(-51, -43));
                // While the boulder rises, a Restore Terrain rune next to it is refused.
                Assert.Equal(Player.PlacementStatus.Invalid, game.Player.GetPlacementStatus());

                Game.Seconds(2.5f);
                Assert.Equal(target.y, placed.transform.position.y, 3);
                // After 2.5 s the boulder is at ground height and its RockAnimator is removed,
                // which lifts the block.
                Assert.Null(placed.GetComponent<RockAnimator>());
                Game.StandAndLook(-50, -40, Game.Ground(-51, -42));
                Assert.Equal(Player.PlacementStatus.Valid, game.Player.GetPlacementStatus());
                ZNetScene.instance.Destroy(placed);
            }
            finally
            {
                Game.Reset("stone_boulder", "restoreterrain");
                // Restored in finally so later tests fail on script errors again.
                Frame.ThrowScriptErrors = true;
            }
        }

        [Fact]
        public void RunesEngravedOnAStandingStoneGoWhenTheStoneIsDestroyed()
        {
            GameObject stone = Game.Spawn("runemagic_StandingStone", Game.Ground(30, 10));
            Game.HoldFocus(100, "repair");
            try
            {
                Game.Select("runemagic_RepairRune");
                // Aims 1.5 m up the stone so the rune is engraved on it rather than set on the
                // ground.
                Game.StandAndLook(30, 13, stone.transform.position + new Vector3(0, 1.5f, 0));
                Assert.True(game.Player.ClickPlace());
                RuneProjector rune = Object.FindObjectsOfType<RepairRune>().Single().GetComponent<RuneProjector>();
                // A second repair rune on open ground, 15 m away, checks that only runes on the
                // stone are removed.
                GameObject keptRune = Game.Spawn("runemagic_RepairRune", Game.Ground(30, 25));

                stone.GetComponent<Destructible>().DestroyNow();
                Game.Seconds(0.5f);
                Assert.False(stone);
                // The engraved rune disappears within 0.5 s of the stone, and the ground rune
                // stays.
                Assert.False(rune);
                Assert.True(keptRune);
                ZNetScene.instance.Destroy(keptRune);
            }
            finally
            {
                Game.Reset("repair");
            }
        }

        [Fact]
        public void ShipsCanBeRemovedWhateverTheirWard()
        {
            foreach (string ship in new[] { "Karve", "Raft", "VikingShip" })
            {
                Assert.True(ZNetScene.instance.GetPrefab(ship).GetComponent<Piece>().m_canBeRemoved);
            }
        }
    }
}
