/*
 * Start-up tests. They check that the plugin loads alone as a BepInEx plugin, that every Harmony
 * patch class of the mod hooked into the game, and that the world boots with the local player, the
 * two config files, the localized focus name and the focus prefab in place. A second test switches
 * the mod off and on again. It checks that the focus build table, the focus recipe and the
 * runestone accumulators go away and come back, with the same table object restored.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ValheimMod.Tests
{
    [Collection("Game")]
    public class StartTest
    {
        private readonly GameFixture game;

        public StartTest(GameFixture game)
        {
            this.game = game;
        }

        [Fact]
        public void ThePluginLoadsAsBepInExLoadsItAndTheWorldBoots()
        {
            // The fixture loaded exactly one plugin, and it is the mod's main class.
            Assert.IsType<global::ValheimMod.ValheimMod>(Assert.Single(game.Plugins));

            // Every patch class of the mod found its target in the game.
            var applied = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
                .SelectMany(info => info.Prefixes.Concat(info.Postfixes).Concat(info.Finalizers))
                .Where(patch => patch.owner == global::ValheimMod.ValheimMod.GUID).Select(patch => patch.PatchMethod.DeclaringType).ToHashSet();
            var patchClasses = typeof(global::ValheimMod.ValheimMod).Assembly.GetTypes().Where(t => t.GetCustomAttributes<HarmonyPatch>().Any()).ToList();
            // The count pins the number of [HarmonyPatch] classes, so adding or removing one means
            // updating 54.
            Assert.Equal(54, patchClasses.Count);
            Assert.All(patchClasses, c => Assert.Contains(c, applied));

            Assert.Same(game.Player, Player.m_localPlayer);
            Assert.True(File.Exists(Path.Combine(GameFixture.GameFolder, "BepInEx", "config", "runemagic_player_config.cfg")));
            Assert.True(File.Exists(Path.Combine(GameFixture.GameFolder, "BepInEx", "config", "runemagic_server_config.cfg")));
            Assert.Equal("Rune Focus", Localization.instance.Localize("$item_runemagic_runefocus"));
            Assert.NotNull(ObjectDB.instance.GetItemPrefab("RuneFocus"));
        }

        [Fact]
        public void DisablingTheModTakesItsPartsAwayAndEnablingPutsThemBack()
        {
            // The focus is given so its shared data, and with it the build table, can be watched
            // across the toggle.
            ItemDrop.ItemData focus = Game.GiveFocus(10);
            PieceTable table = focus.m_shared.m_buildPieces;
            RuneStone stone = Game.WorldStone("Runestone_Meadows");
            try
            {
                global::ValheimMod.ValheimMod.disableMod();
                // The removal takes effect after a frame, so the asserts come after Frame.Step.
                Frame.Step();
                Assert.Null(focus.m_shared.m_buildPieces);
                Assert.DoesNotContain(ObjectDB.instance.m_recipes, r => r.name == "Recipe_RuneFocus");
                Assert.Null(stone.GetComponent<RunicEnergyAccumulator>());
            }
            finally
            {
                // Re-enabling sits in finally so a failed assert does not leave the mod off for
                // later tests.
                global::ValheimMod.ValheimMod.enableMod();
                Frame.Step();
                Game.ClearInventory();
            }
            // The same PieceTable instance returns, not a rebuilt copy.
            Assert.Same(table, focus.m_shared.m_buildPieces);
            Assert.Contains(ObjectDB.instance.m_recipes, r => r.name == "Recipe_RuneFocus");
            Assert.NotNull(stone.GetComponent<RunicEnergyAccumulator>());
        }
    }
}
