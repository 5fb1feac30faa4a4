/*
 * Exercises ConfigLoader's upgrade of the player and server config files and the order in which
 * settings layers override each other. The first test writes a player file that mixes an obsolete
 * key, an invalid value, an odd-cased key and unknown keys. It then checks the rewritten file and
 * the server file written from the embedded template. Finally it reads values that come from the
 * internal defaults, the player layer and the server layer. The second test forces the same
 * rebuild through a console command. Both restore the shipped config afterwards.
 */
using System.IO;
using ValheimMod.Setup;
using Xunit;

namespace ValheimMod.Tests
{
    [Collection("Game")]
    public class ConfigTest
    {
        /// <summary>
        /// Both paths are the config folder joined to a file name by plain string concatenation.
        /// </summary>
        private static string PlayerFile => ConfigLoader.ConfigPath + ConfigLoader.ClientConfigName;
        private static string ServerFile => ConfigLoader.ConfigPath + ConfigLoader.ServerConfigName;

        public ConfigTest(GameFixture game)
        {
        }

        [Fact]
        public void UpgradeKeepsTheUsersValuesAndTheLayersStackInternalThenPlayerThenServer()
        {
            try
            {
                // One line per case: an obsolete key, an invalid boolean, a key spelled with other
                // case and a dash, a key the template lacks, a player value, and a key that
                // belongs to the server file.
                File.WriteAllText(PlayerFile, "canopyRune_forcefieldVisible=true\ncanopyRune_blockParticles=maybe\nCanopyRune-weatherParticleActiveRange=55\nmyOwnKey=5\nrunestonePointlightFactor=1.5\nrunestoneCenterHeight=2.5\n");
                // With no server file present, the upgrade has to write one, and the test expects
                // it to equal the embedded template byte for byte.
                File.Delete(ServerFile);
                ConfigLoader.UpgradeConfigFiles();

                string player = File.ReadAllText(PlayerFile);
                Assert.StartsWith("# Rune Magic settings for this machine", player);
                // forcefieldVisible=true is expected to become canopyRune_visualQuality=2 and
                // vanish from the file. The second test expects false to become 0.
                Assert.Contains("\ncanopyRune_visualQuality=2\n", player);
                Assert.DoesNotContain("canopyRune_forcefieldVisible", player);
                Assert.Contains("\ncanopyRune_blockParticles=true    # Found existing invalid entry: maybe\n", player);
                Assert.Contains("\nCanopyRune-weatherParticleActiveRange=55\n", player);
                // Unknown keys must appear after this heading. That includes
                // runestoneCenterHeight, which is not in the player template.
                string kept = player.Substring(player.IndexOf("# Keys not in config template"));
                Assert.Contains("\nmyOwnKey=5", kept);
                Assert.Contains("\nrunestoneCenterHeight=2.5", kept);
                Assert.Equal(AssetLoader.ReadEmbeddedResource(ConfigLoader.ServerConfigName), File.ReadAllText(ServerFile));

                File.AppendAllText(ServerFile, "\nrunestoneCenterHeight=3.5\n");
                // Expected layering: visualQuality 2 from the rewritten player file.
                // runestonePointlightFactor 1.5 comes from the player. runestoneCenterHeight is
                // 3.5, because the server's value overrides the player's 2.5. runeBounds is 0.3,
                // the internal default, since neither file sets it.
                Assert.Equal(2, ConfigLoader.getInt("canopyRune_visualQuality", true));
                Assert.Equal(1.5f, ConfigLoader.getFloat("runestonePointlightFactor"));
                Assert.Equal(3.5f, ConfigLoader.getFloat("runestoneCenterHeight"));
                Assert.Equal(0.3f, ConfigLoader.getFloat("runeBounds"));
            }
            finally
            {
                // Restores the shipped files so later tests in the Game collection start from the
                // defaults.
                Game.ResetConfig();
            }
        }

        [Fact]
        public void ForceConfigUpgradeRebuildsBothFiles()
        {
            try
            {
                File.Delete(ServerFile);
                File.WriteAllText(PlayerFile, "canopyRune_forcefieldVisible=false\n");
                Game.Run("forceConfigUpgrade");
                Assert.True(File.Exists(ServerFile));
                Assert.Contains("\ncanopyRune_visualQuality=0\n", File.ReadAllText(PlayerFile));
            }
            finally
            {
                Game.ResetConfig();
            }
        }
    }
}
