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
            var applied = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
                .SelectMany(info => info.Prefixes.Concat(info.Postfixes).Concat(info.Finalizers))
                .Where(patch => patch.owner == global::ValheimMod.ValheimMod.GUID).Select(patch => patch.PatchMethod.DeclaringType).ToHashSet();
            var patchClasses = typeof(global::ValheimMod.ValheimMod).Assembly.GetTypes().Where(t => t.GetCustomAttributes<HarmonyPatch>().Any()).ToList();
            Assert.Equal(54, patchClasses.Count);
            Assert.All(patchClasses, c => Assert.Contains(c, applied));

            Assert.Same(game.Player, Player.m_localPlayer);
            Assert.True(File.Exists(Path.Combine(GameFixture.GameFolder, "BepInEx", "config", "runemagic_player_config.cfg")));
            Assert.True(File.Exists(Path.Combine(GameFixture.GameFolder, "BepInEx", "config", "runemagic_server_config.cfg")));
            Assert.Equal("Rune Focus", Localization.instance.Localize("$item_runemagic_runefocus"));
            Assert.NotNull(ObjectDB.instance.GetItemPrefab("RuneFocus"));
        }
    }
}
