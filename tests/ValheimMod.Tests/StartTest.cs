using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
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
            Assert.IsType<global::ValheimMod.ValheimMod>(Assert.Single(game.Plugins));

            // Every patch class of the mod found its target in the game.
            var patched = Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains(global::ValheimMod.ValheimMod.GUID)).ToList();
            var patchClasses = typeof(global::ValheimMod.ValheimMod).Assembly.GetTypes().Where(t => t.GetCustomAttributes<HarmonyPatch>().Any()).ToList();
            Assert.Equal(patchClasses.Count, patched.Count);

            Assert.Same(game.Player, Player.m_localPlayer);
            Assert.True(File.Exists(Path.Combine(GameFixture.GameFolder, "BepInEx", "config", "runemagic_player_config.cfg")));
            Assert.True(File.Exists(Path.Combine(GameFixture.GameFolder, "BepInEx", "config", "runemagic_server_config.cfg")));
            Assert.Equal("Rune Focus", Localization.instance.Localize("$item_runemagic_runefocus"));
            Assert.NotNull(ObjectDB.instance.GetItemPrefab("RuneFocus"));
        }
    }
}
