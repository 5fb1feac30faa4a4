/*
 * Checks the mod's translation loading and how a player's known materials and recipes are fixed
 * up, on the shared booted game and its player. Both tests change global state: the game language,
 * a translations folder under the plugin path and the player's knowledge sets. Each test undoes
 * its changes in finally.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Xunit;

namespace ValheimMod.Tests
{
    [Collection("Game")]
    public class LocalizationTest
    {
        /// <summary>
        /// The fixture's player, whose knowledge sets the second test edits.
        /// </summary>
        private readonly GameFixture game;

        public LocalizationTest(GameFixture game)
        {
            this.game = game;
        }

        [Fact]
        public void TheSelectedLanguagesFileOverridesEnglishWhichIsExportedBesideIt()
        {
            string folder = Path.Combine(Paths.PluginPath, "Translations");
            try
            {
                // The German file translates only the focus token, so the canopy token must fall
                // back to English.
                Directory.CreateDirectory(Path.Combine(folder, "German"));
                File.WriteAllText(Path.Combine(folder, "German", "runemagic.json"), "{\"$item_runemagic_runefocus\": \"Runenfokus\"}");
                Localization.instance.SetLanguage("German");
                LocalizationManager.LoadTranslations();

                Assert.Equal("Runenfokus", Localization.instance.Localize("$item_runemagic_runefocus"));
                Assert.Equal("Rune of the Canopy", Localization.instance.Localize("$piece_runemagic_canopy"));
                // Loading also writes the embedded English file into an English folder beside it,
                // with identical text.
                Assert.Equal(AssetLoader.ReadEmbeddedResource(LocalizationManager.InternalTranslationFilename), File.ReadAllText(Path.Combine(folder, "English", "runemagic.json")));
            }
            finally
            {
                // Switches back to English and deletes the whole folder; the assert after finally
                // shows the English word is back.
                Localization.instance.SetLanguage("English");
                LocalizationManager.LoadTranslations();
                Directory.Delete(folder, true);
            }
            Assert.Equal("Rune Focus", Localization.instance.Localize("$item_runemagic_runefocus"));
        }

        [Fact]
        public void ASpawnedPlayerKnowsEachMaterialAndRecipeByItsTokenAndItsEnglishWord()
        {
            // The postfix is only checked for presence; the test then calls FixPlayerKnowledge
            // itself instead of spawning a player.
            var postfixes = Harmony.GetPatchInfo(AccessTools.Method(typeof(global::Game), "SpawnPlayer")).Postfixes;
            Assert.Contains(postfixes, p => p.PatchMethod.DeclaringType == typeof(Patches.GamePatch.SpawnPlayer_Patch));

            var known = Traverse.Create(game.Player).Field("m_knownMaterial").GetValue<HashSet<string>>();
            var recipes = Traverse.Create(game.Player).Field("m_knownRecipes").GetValue<HashSet<string>>();
            // Seeds one English material and one tokenised recipe. The fix-up must add the other
            // form of each and must not add unrelated tokens.
            known.Add("Rune Focus");
            recipes.Add("$piece_runemagic_standingstone");
            try
            {
                LocalizationManager.FixPlayerKnowledge(game.Player);
                Assert.Contains("$item_runemagic_runefocus", known);
                Assert.Contains("Standing Stone", recipes);
                Assert.DoesNotContain("$piece_runemagic_canopy", known);
            }
            finally
            {
                // Removes both forms of each seeded entry, so other tests see the sets as they
                // were.
                known.RemoveWhere(k => k == "Rune Focus" || k == "$item_runemagic_runefocus");
                recipes.RemoveWhere(k => k == "Standing Stone" || k == "$piece_runemagic_standingstone");
            }
        }
    }
}
