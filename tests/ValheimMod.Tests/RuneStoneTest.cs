/*
 * Tests for runestones in a booted game. They check that stones store runic energy that refills
 * over time, that the Rune Focus draws that energy once and teaches a rune, and which rune a stone
 * chooses to teach. Stones come either from the world or from a zone-content prefab instantiated
 * near the origin. Each test inspects and sets the stone's ZDO keys directly. Each test undoes
 * what it learned or spawned in a finally block, so the tests in the shared "Game" collection stay
 * independent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using ValheimMod.Setup;
using Xunit;

namespace ValheimMod.Tests
{
    [Collection("Game")]
    public class RuneStoneTest
    {
        private readonly GameFixture game;

        /// <summary>
        /// Runs before every test, so each starts with an empty inventory in the shared game.
        /// </summary>
        public RuneStoneTest(GameFixture game)
        {
            this.game = game;
            Game.ClearInventory();
        }

        /// <summary>
        /// Reads the player's private m_knownMaterial set through Harmony's Traverse. Adding to or
        /// removing from this set changes what the player knows in the running game.
        /// </summary>
        private HashSet<string> Known => Traverse.Create(game.Player).Field("m_knownMaterial").GetValue<HashSet<string>>();

        /// <summary>A new runestone location, woken as a zone spawns it.</summary>
        private static RuneStone NewStone(string location, Vector3 position)
        {
            // Looks the location up by prefab name in the zone system's content list, so First
            // throws if the name is not listed there.
            GameObject prefab = ZoneSystem.instance.m_zoneContent.First(c => c.prefab.name == location).prefab;
            RuneStone stone = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity).GetComponentInChildren<RuneStone>();
            // One frame lets the new location's components wake and create their ZDO values before
            // the caller reads them.
            Frame.Step();
            return stone;
        }

        private static ZDO Zdo(RuneStone stone) => stone.GetComponent<ZNetView>().GetZDO();

        private void ForgetAll()
        {
            // Removes only the known entries that are names of the mod's runemagic pieces, then
            // wipes all player custom data, including the failed-unlock counter.
            Known.RemoveWhere(k => global::ValheimMod.ValheimMod.runemagicPieceConfigs.Any(c => c.pieceName == k));
            game.Player.m_customData.Clear();
        }

        [Fact]
        public void RunestonesButBossStonesStoreEnergyThatRefillsOverTimeEvenUnloaded()
        {
            // A world Meadows runestone carries the accumulator and the Eikthyr boss stone does
            // not, which is how boss stones are excluded.
            Assert.NotNull(Game.WorldStone("Runestone_Meadows").GetComponent<RunicEnergyAccumulator>());
            Assert.Null(Game.WorldStone("BossStone_Eikthyr").GetComponent<RunicEnergyAccumulator>());

            RuneStone stone = NewStone("Runestone_Meadows", Game.Ground(30, -30));
            Assert.NotNull(stone.GetComponent<RunicEnergyAccumulator>());
            // A freshly spawned stone starts at 50, the cap reached again below.
            Assert.Equal(50, Zdo(stone).GetInt("runic_energyLevel"));

            // Empty, and last counted six minutes ago: 36 s a point, so ten points are due, and one
            // more by the time the next count comes.
            Zdo(stone).Set("runic_energyLevel", 0);
            Zdo(stone).Set("runic_lastUpdateTime", ZNet.instance.GetTime().AddSeconds(-360).Ticks);
            // 37 frames of 0.5 s is 18.5 s of game time.
            Frame.Run(37, 0.5f);
            Assert.Equal(11, Zdo(stone).GetInt("runic_energyLevel"));

            // 36000 s at 36 s a point would be 1000 points, and the level stops at 50.
            Zdo(stone).Set("runic_lastUpdateTime", ZNet.instance.GetTime().AddSeconds(-36000).Ticks);
            Frame.Run(37, 0.5f);
            Assert.Equal(50, Zdo(stone).GetInt("runic_energyLevel"));
            // The RuneStone sits under the location object, so destroying the parent removes the
            // whole location.
            ZNetScene.instance.Destroy(stone.transform.parent.gameObject);
        }

        [Fact]
        public void UsingTheFocusOnARunestoneTeachesARuneAndMovesItsEnergyIntoTheFocusOnce()
        {
            RuneStone stone = NewStone("Runestone_Meadows", Game.Ground(-30, -30));
            ItemDrop.ItemData focus = Game.GiveFocus(0);
            ItemDrop.ItemData hammer = game.Player.GetInventory().AddItem("Hammer", 1, 1, 0, 0, "");
            try
            {
                // Any item other than the focus is refused and the stone keeps its energy.
                Assert.False(stone.UseItem(game.Player, hammer));
                Assert.Equal(50, Zdo(stone).GetInt("runic_energyLevel"));

                Assert.True(stone.UseItem(game.Player, focus));
                // The focus was given at durability 0 and receives all 50 points. Its durability
                // holds the stored energy.
                Assert.Equal(50, focus.m_durability);
                Assert.Equal(0, Zdo(stone).GetInt("runic_energyLevel"));
                Assert.Equal("Center: You drew 50 runic energy from the runestone", MessageHud.instance.m_shown.Last());
                string taught = Zdo(stone).GetString("runic_unlock");
                // The rune taught is recorded on the stone under runic_unlock and must be one of
                // the four Meadows unlocks.
                Assert.Contains(taught, new[] { "runemagic_RestoreTerrain", "runemagic_passive_Alertness", "MountainGraveStone01", "Rock_3" });
                Assert.Contains(taught, Known);

                stone.UseItem(game.Player, focus);
                Assert.Equal("Center: This runestone has no energy left", MessageHud.instance.m_shown.Last());

                Zdo(stone).Set("runic_energyLevel", 50);
                focus.m_durability = 100;
                // With the focus at 100 nothing moves, so the stone keeps its 50.
                stone.UseItem(game.Player, focus);
                Assert.Equal("Center: Your Rune Focus is full of energy", MessageHud.instance.m_shown.Last());
                Assert.Equal(50, Zdo(stone).GetInt("runic_energyLevel"));
            }
            finally
            {
                ForgetAll();
                ZNetScene.instance.Destroy(stone.transform.parent.gameObject);
            }
        }

        [Fact]
        public void AStoneTeachesItsOwnLandsRunesFirstThenEarlierLandsThenAKnownOne()
        {
            string serverFile = ConfigLoader.ConfigPath + ConfigLoader.ServerConfigName;
            // Writes a server config file that sets the chance of a new rune to 1. cacheConfig
            // reloads it, so the rolls below take the new-rune branch.
            File.WriteAllText(serverFile, "runestoneUnlockNewRuneChance=1\n");
            ConfigLoader.cacheConfig();
            var accumulator = NewStone("Runestone_BlackForest", Game.Ground(-60, 0)).GetComponent<RunicEnergyAccumulator>();
            string[] blackForest = { "runemagic_LevelTerrain", "runemagic_CanopyRune", "Rock_7", "widestone", "runemagic_passive_BoatPropulsion", "runemagic_ShatteringRune" };
            string[] meadows = { "runemagic_RestoreTerrain", "runemagic_passive_Alertness", "MountainGraveStone01", "Rock_3" };
            try
            {
                // Nothing is known yet, so the first pick comes from the Black Forest stone's own
                // list.
                Assert.Contains(UnlockManager.getNewRuneUnlock(game.Player, accumulator), blackForest);

                Known.UnionWith(blackForest);
                // With every Black Forest rune known, the pick falls back to the earlier Meadows
                // list.
                Assert.Contains(UnlockManager.getNewRuneUnlock(game.Player, accumulator), meadows);

                Known.UnionWith(meadows);
                // With both lists known, a Black Forest rune is handed out again. The
                // failed-attempt counter is stored as the string "0" in custom data.
                Assert.Contains(UnlockManager.getNewRuneUnlock(game.Player, accumulator), blackForest);
                Assert.Equal("0", game.Player.m_customData["runemagic_numFailedUnlockAttempts"]);

                // A failed roll hands out a known rune and counts; at twice the expected tries the
                // next roll cannot fail.
                Assert.Equal(7, UnlockManager.getMaxFailedUnlocks(0.25f));
                // With chance 0.25 the expected number of tries is 4. Seven failures plus this
                // roll makes 8, so it must unlock.
                Assert.True(UnlockManager.shouldUnlockNewRune(0.25f, 7));
                // A chance of 0 never unlocks, even after 100 failures.
                Assert.False(UnlockManager.shouldUnlockNewRune(0f, 100));
            }
            finally
            {
                ForgetAll();
                Game.ResetConfig();
                ZNetScene.instance.Destroy(accumulator.transform.parent.gameObject);
            }
        }
    }
}
