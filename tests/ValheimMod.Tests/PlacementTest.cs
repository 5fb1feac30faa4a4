/*
 * Checks how runes are placed with the Rune Focus. It covers surface and spacing rules with the
 * ghost's colour, the energy a placement costs and gives back on removal, the runes the build menu
 * offers, and the tutorial shown on the first equip. The constructor finds the world's Rock_7
 * instance, whose face the tests engrave on. LookAtRock and LookAtGround stand the player 3 m
 * further along z and aim at a point, stepping a frame so placement status is current. Cleanup
 * destroys every RuneProjector, then empties the hands and forgets the listed runes.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using ValheimMod.Monobehaviours;
using ValheimMod.Setup;
using Xunit;

namespace ValheimMod.Tests
{
    [Collection("Game")]
    public class PlacementTest
    {
        private readonly GameFixture game;
        private readonly GameObject rock;

        public PlacementTest(GameFixture game)
        {
            this.game = game;
            Game.ClearInventory();
            // The first Rock_7 clone in the loaded scene; First throws if there is none.
            rock = Object.FindObjectsOfType<Destructible>().First(d => d.name == "Rock_7(Clone)").gameObject;
        }

        /// <summary>
        /// A point 1.6 m up and 1 m along z from the rock's origin.
        /// </summary>
        private Vector3 RockFace => rock.transform.position + new Vector3(0, 1.6f, 1);

        /// <summary>Stands two metres from the standing stone's face, looking at it.</summary>
        private void LookAtRock() => Game.StandAndLook(rock.transform.position.x, rock.transform.position.z + 3, RockFace);

        private void LookAtGround(float x, float z) => Game.StandAndLook(x, z + 3, Game.Ground(x, z));

        private void Cleanup(params string[] runes)
        {
            foreach (RuneProjector rune in Object.FindObjectsOfType<RuneProjector>()) ZNetScene.instance.Destroy(rune.gameObject);
            Game.Reset(runes);
        }

        [Fact]
        public void TheRunesSurfaceRulesAndSpacingDecideWhetherTheGhostIsValid()
        {
            Game.HoldFocus(100, "canopy", "restoreterrain");
            try
            {
                // The canopy rune is valid on the rock with a white ghost. On open ground it is
                // invalid, with a half-strength red ghost and a top-left message.
                Game.Select("runemagic_CanopyRune");
                LookAtRock();
                Assert.Equal(Player.PlacementStatus.Valid, game.Player.GetPlacementStatus());
                Assert.Equal(Color.white, game.Player.GetPlacementGhost().GetComponent<MeshRenderer>().material.GetColor("_Color"));

                LookAtGround(20, 20);
                Assert.Equal(Player.PlacementStatus.Invalid, game.Player.GetPlacementStatus());
                Assert.Equal(Color.red * 0.5f, game.Player.GetPlacementGhost().GetComponent<MeshRenderer>().material.GetColor("_Color"));
                Assert.Equal("TopLeft: This rune can only be engraved on a standing stone", MessageHud.instance.m_shown.Last());

                // The restore-terrain rune is the reverse: valid on ground, and invalid on the
                // rock with its ghost hidden.
                Game.Select("runemagic_RestoreTerrain");
                LookAtGround(20, 20);
                Assert.Equal(Player.PlacementStatus.Valid, game.Player.GetPlacementStatus());
                LookAtRock();
                Assert.Equal(Player.PlacementStatus.Invalid, game.Player.GetPlacementStatus());
                Assert.False(game.Player.GetPlacementGhost().activeSelf);

                // Another rune about 1.41 m away (√2 from (20, 20)) gives MoreSpace, and
                // ClickPlace fails.
                GameObject other = Game.Spawn("runemagic_CanopyRune", Game.Ground(21, 21));
                LookAtGround(20, 20);
                Assert.Equal(Player.PlacementStatus.MoreSpace, game.Player.GetPlacementStatus());
                Assert.False(game.Player.ClickPlace());
            }
            finally
            {
                Cleanup("canopy", "restoreterrain");
            }
        }

        [Fact]
        public void PlacingARuneCostsItsEnergyAndRemovingItGivesItBack()
        {
            ItemDrop.ItemData focus = Game.HoldFocus(30, "canopy");
            try
            {
                Game.Select("runemagic_CanopyRune");
                LookAtRock();
                // Placing costs 20, taking the focus from 30 to 10. Only the placed rune has a
                // ZNetView, which tells it apart from the ghost.
                Assert.True(game.Player.ClickPlace());
                Assert.Equal(10, focus.m_durability);
                RuneProjector placed = Assert.Single(Object.FindObjectsOfType<RuneProjector>(), r => r.GetComponent<ZNetView>() != null);

                // Aiming 3 m higher on the rock is a valid spot, but 10 energy cannot pay another
                // 20, so the missing-requirement message shows.
                Game.StandAndLook(rock.transform.position.x, rock.transform.position.z + 3, RockFace + Vector3.up * 3);
                Assert.Equal(Player.PlacementStatus.Valid, game.Player.GetPlacementStatus());
                Assert.False(game.Player.ClickPlace());
                Assert.Equal("Center: $msg_missingrequirement", MessageHud.instance.m_shown.Last());

                LookAtRock();
                // Removing the rune gives its 20 back, and the focus returns to 30.
                Assert.True(game.Player.ClickRemove());
                Frame.Step();
                Assert.False(placed);
                Assert.Equal(30, focus.m_durability);
            }
            finally
            {
                Cleanup("canopy");
            }
        }

        [Fact]
        public void TheFocusOffersOnlyDiscoveredAndEnabledRunesAndADisabledOneRemovesItself()
        {
            // A focus with 100 energy and no runes discovered.
            Game.HoldFocus(100);
            string serverFile = ConfigLoader.ConfigPath + ConfigLoader.ServerConfigName;
            List<string> Offered() => game.Player.GetBuildPieces().GetAvailablePieces().Select(p => p.name).ToList();
            try
            {
                Assert.DoesNotContain("runemagic_RepairRune", Offered());
                Game.Run("discoverRune repair");
                Assert.Contains("runemagic_RepairRune", Offered());

                // A server file holding only this line disables the repair rune. Discovering it
                // again then leaves it out of the menu, and a spawned repair rune is gone one
                // frame later.
                File.WriteAllText(serverFile, "enableRune_runemagic_RepairRune=false\n");
                ConfigLoader.cacheConfig();
                Game.Run("discoverRune repair");
                Assert.DoesNotContain("runemagic_RepairRune", Offered());
                GameObject rune = Game.Spawn("runemagic_RepairRune", Game.Ground(25, -25));
                Frame.Step();
                Assert.False(rune);
            }
            finally
            {
                // Rewrites both config files from their templates before the rune is forgotten.
                Game.ResetConfig();
                Cleanup("repair");
            }
        }

        [Fact]
        public void TheFirstTimeTheFocusIsTakenInHandTheRavenExplainsIt()
        {
            // Removing the key from the player's shown tutorials makes the next equip count as the
            // first.
            Traverse.Create(game.Player).Field("m_shownTutorials").GetValue<HashSet<string>>().Remove("runeFocusTutorial");
            int shown = Tutorial.instance.m_shown.Count;
            try
            {
                ItemDrop.ItemData focus = Game.HoldFocus(10);
                Assert.Equal("The Rune Focus: Use your Rune Focus on a runestone to draw its energy. Then choose a rune you know and engrave it.", Tutorial.instance.m_shown.Last());
                // Equipping a second time shows nothing new, so the count rises by exactly one.
                game.Player.UnequipItem(focus);
                game.Player.EquipItem(focus);
                Assert.Equal(shown + 1, Tutorial.instance.m_shown.Count);
            }
            finally
            {
                Cleanup();
            }
        }
    }
}
