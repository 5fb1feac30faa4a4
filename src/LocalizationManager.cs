/*
 * Loads the mod's word list into the game's Localization object. An embedded English JSON table is
 * always added first. When a Translations folder exists under the plugin path, the English table
 * is also written out there, and a file for the player's selected language, if present, is added
 * after it. Each entry goes in through the game's non-public AddWord with one leading "$" removed
 * from its key. FixPlayerKnowledge uses the same English table to make a player's known-material
 * and known-recipe sets hold both forms of each entry, then has the player rebuild its available
 * pieces.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using ValheimMod.External.MiniJSON;

namespace ValheimMod {
    class LocalizationManager {
        public static readonly string InternalTranslationFilename = "runemagic_english_translations.json";
        public static readonly string ExternalTranslationsFilename = "runemagic.json";
        private const string DEFAULT_LANGUAGE = "English";

        public static void LoadTranslations() {
            string translationsText = AssetLoader.ReadEmbeddedResource(InternalTranslationFilename);
            var englishTranslations = parseJSON(translationsText);

            addTranslationsToGame(englishTranslations);

            // In dev mode a repeated English value throws here, after the words have already been
            // added to the game.
            if (ValheimMod.DEV_MODE) {
                validateNoDuplicateTranslations(englishTranslations);
            }

            // Nothing is written or read unless the Translations folder already exists; only the
            // English subfolder is created on demand. The English file is rewritten from the
            // embedded text on every load, so edits made to it are replaced.
            if (Directory.Exists(getTranslationsFolder())) {
                Directory.CreateDirectory(getFolderForLanguage(DEFAULT_LANGUAGE));
                File.WriteAllText(getFileForLanguage(DEFAULT_LANGUAGE), translationsText);

                // Skipped for English, whose table is already loaded, and when the selected
                // language has no runemagic.json file of its own.
                if (Localization.instance.GetSelectedLanguage() != DEFAULT_LANGUAGE &&
                    File.Exists(getFileForLanguage(Localization.instance.GetSelectedLanguage()))) {
                    var selectedTranslations = parseJSON(File.ReadAllText(getFileForLanguage(Localization.instance.GetSelectedLanguage())));
                    addTranslationsToGame(selectedTranslations);
                }
            }
        }

        public static void FixPlayerKnowledge(Player player) {

            List<HashSet<string>> sets = new List<HashSet<string>>();
            // Traverse reads the player's private fields, and both sets are then modified in
            // place, so the player's own collections change.
            sets.Add(Traverse.Create(player).Field("m_knownMaterial").GetValue() as HashSet<string>);
            sets.Add(Traverse.Create(player).Field("m_knownRecipes").GetValue() as HashSet<string>);
            var englishTranslations = parseJSON(AssetLoader.ReadEmbeddedResource(InternalTranslationFilename));

            // Example: for an entry "$item_x": "Item X", a set holding either string ends up
            // holding both, so knowledge stored under the key or under the English text matches
            // either form.
            foreach (var set in sets) {
                foreach (var entry in englishTranslations) {
                    if (set.Contains(entry.Key) || set.Contains(entry.Value)) {
                        set.Add(entry.Key);
                        set.Add(entry.Value);
                    }
                }
            }

            // UpdateAvailablePiecesList is non-public, so it is found by reflection and run once
            // after both sets have been updated.
            MethodInfo method = player.GetType().GetMethod("UpdateAvailablePiecesList", BindingFlags.Instance | BindingFlags.NonPublic);
            method.Invoke(player, null);
        }

        //Since the game uses the english words as the lookup values, any missing translation will silently use the last translation added
        private static void validateNoDuplicateTranslations(Dictionary<string, string> englishTranslations) {
            // Only values are compared, since keys are already unique as dictionary keys; two keys
            // mapped to "Stone" throw on whichever is enumerated second.
            HashSet<string> used = new HashSet<string>();
            foreach (var kvp in englishTranslations) {
                if (used.Contains(kvp.Value)) {
                    throw new Exception("Found duplicate translation: " + kvp.Key + ":" + kvp.Value);
                }

                used.Add(kvp.Value);
            }
        }

        private static string getTranslationsFolder() {
            // Paths are built with the platform separator as plugin path, then Translations, then
            // the language name, then runemagic.json.
            return Paths.PluginPath + Path.DirectorySeparatorChar + "Translations";
        }

        private static string getFolderForLanguage(string language) {
            return getTranslationsFolder() + Path.DirectorySeparatorChar + language;
        }

        private static string getFileForLanguage(string language) {
            return getFolderForLanguage(language) + Path.DirectorySeparatorChar + ExternalTranslationsFilename;
        }

        private static void addTranslationsToGame(Dictionary<string, string> translations) {
            Localization localization = Localization.instance;
            // AddWord is non-public, so it is looked up by reflection once per call and then
            // invoked for every entry.
            MethodInfo method = Localization.instance.GetType().GetMethod("AddWord", BindingFlags.Instance | BindingFlags.NonPublic);

            foreach (var entry in translations) {
                string key = entry.Key;
                // Only one leading "$" is stripped, so "$$x" becomes "$x"; keys without one pass
                // through unchanged.
                if (key.StartsWith("$")) {
                    key = key.Substring(1);
                }

                method.Invoke(localization, new object[] { key, entry.Value });
            }
        }

        private static Dictionary<string, string> parseCSV(string[] lines) {
            var result = new Dictionary<string, string>();
            foreach (var translationEntry in lines) {
                string[] translationPair = Regex.Split(translationEntry, ", *");
                if (translationPair.Length != 2) {
                    Debug.LogWarning("Unparsable translation entry: " + translationEntry);
                    continue;
                }

                result[translationPair[0]] = translationPair[1];
            }
            return result;
        }

        private static Dictionary<string, string> parseJSON(string json) {
            var result = new Dictionary<string, string>();

            // Expects a top-level JSON object whose values are all strings; the (string) cast
            // below throws on any other value type.
            var jsonTranslationsEntry = Json.Deserialize(json) as Dictionary<string, object>;
            foreach (var entry in jsonTranslationsEntry) {
                result.Add(entry.Key, (string)entry.Value);
            }

            return result;
        }
    }
}
