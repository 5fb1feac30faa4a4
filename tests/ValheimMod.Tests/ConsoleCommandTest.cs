/*
 * Tests the mod's console commands for learning and forgetting runes and for clearing placed runes
 * near the player. Known reads the player's private set of known materials through Harmony's
 * Traverse. This lets the tests see what discoverRune and forgetRune changed. Each test puts back
 * the player's position and any object it spawned, because the world is shared with the rest of
 * the Game collection.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ValheimMod.Tests
{
    [Collection("Game")]
    public class ConsoleCommandTest
    {
        private readonly GameFixture game;

        public ConsoleCommandTest(GameFixture game)
        {
            this.game = game;
        }

        private HashSet<string> Known => Traverse.Create(game.Player).Field("m_knownMaterial").GetValue<HashSet<string>>();

        [Fact]
        public void DiscoverAndForgetRuneTakeAShortOrPrefabName()
        {
            // Missing arguments print the usage text, and an unknown name prints the error. No
            // rune is learned in either case.
            Assert.Equal(new[] { "Usage: discoverRune [rune name]" }, Game.Run("discoverRune"));
            Assert.Equal(new[] { "Usage: forgetRune [rune name]" }, Game.Run("forgetRune"));
            Assert.Equal(new[] { "Error: Rune name is invalid or the rune is currently disabled" }, Game.Run("discoverRune nothing"));

            // The tutorial is marked as unseen again, so this discovery can show it and the
            // Tutorial assertion has a fresh entry to read.
            Traverse.Create(game.Player).Field("m_shownTutorials").GetValue<HashSet<string>>().Remove("runeDiscoveredTutorial");
            // The short name calmwaters maps to the prefab runemagic_CalmWatersRune. forgetRune
            // below shows the full prefab name is accepted as well.
            Game.Run("discoverRune calmwaters");
            Assert.Contains("runemagic_CalmWatersRune", Known);
            Assert.Equal("Biome: You discovered the Rune of Calm Waters", MessageHud.instance.m_shown.Last());
            Assert.StartsWith("Runic Magic: ", Tutorial.instance.m_shown.Last());

            Game.Run("forgetRune runemagic_CalmWatersRune");
            Assert.DoesNotContain("runemagic_CalmWatersRune", Known);

            // The command table is keyed by the lower-case command name. Its tab options are
            // expected to list 22 names, including short ones such as calmwaters and
            // stone_waystone.
            List<string> options = global::Terminal.commands["discoverrune"].GetTabOptions();
            Assert.Contains("calmwaters", options);
            Assert.Contains("stone_waystone", options);
            Assert.Equal(22, options.Count);
        }

        [Fact]
        public void CleanupNearbyRunesRemovesTheEngravedRunesWithinSevenMetres()
        {
            Vector3 at = Game.Ground(-20, -20);
            game.Player.transform.position = at;
            // Four runes sit 5 m from the player at 0, 90, 180 and 270 degrees, and one sits 9 m
            // away. A seven-metre radius must take the first four and spare the last.
            var near = new[] { "runemagic_CanopyRune", "runemagic_RepairRune", "runemagic_DryLandRune", "runemagic_CalmWatersRune" }
                .Select((name, i) => Game.Spawn(name, at + Quaternion.Euler(0, i * 90, 0) * Vector3.forward * 5)).ToList();
            GameObject far = Game.Spawn("runemagic_RepairRune", at + Vector3.right * 9);
            try
            {
                // An extra argument only prints the usage. After a frame step, all four near runes
                // must still exist.
                Assert.Equal(new[] { "Usage: cleanupNearbyRunes" }, Game.Run("cleanupNearbyRunes now"));
                Frame.Step();
                Assert.All(near, rune => Assert.True(rune));

                Game.Run("cleanupNearbyRunes");
                // The assertions follow a frame step, by which time removed objects compare as
                // false.
                Frame.Step();
                Assert.All(near, rune => Assert.False(rune));
                Assert.True(far);
            }
            finally
            {
                // The far rune is destroyed and the player moved back to the origin, so later
                // tests start from the usual spot.
                Object.Destroy(far);
                game.Player.transform.position = Game.Ground(0, 0);
                Frame.Step();
            }
        }
    }
}
