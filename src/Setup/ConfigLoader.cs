/*
 * Builds one string table of settings from layers, each later layer overriding the earlier ones:
 * embedded defaults, the player file, the server file, then server values. On the host, the server
 * layer is built from the defaults plus the server file and passed to
 * ZNetPatch.sendConfigFromServer, and deserializeServerConfig applies a received package. Typed
 * getters load everything on first use or when reload is set, then parse each key once and cache
 * it until the next merge. UpgradeConfigFiles rewrites the on-disk files from embedded templates,
 * keeping earlier values whose type still fits.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using ValheimMod.Monobehaviours;
using ValheimMod.Patches;

namespace ValheimMod.Setup
{
    public class ConfigLoader
    {
        public static readonly string InternalConfigName = "runemagic_internal_config.cfg";
        public static readonly string ServerConfigName = "runemagic_server_config.cfg";
        public static readonly string ClientConfigName = "runemagic_player_config.cfg";
        /// <summary>
        /// The folder holding BepInEx's own config file, with a trailing separator so file names
        /// can be appended.
        /// </summary>
        public static readonly string ConfigPath = Path.GetDirectoryName(Paths.BepInExConfigPath) + Path.DirectorySeparatorChar;

        /// <summary>
        /// Starts empty so that merging before any server data arrives changes nothing; on clients
        /// it holds the last set received.
        /// </summary>
        private static Dictionary<string, string> serverConfig = new Dictionary<string, string>();
        /// <summary>
        /// The effective table that every getter reads; null until the first load.
        /// </summary>
        private static Dictionary<string, string> clientConfig;
        /// <summary>
        /// Per-type parse caches, rebuilt empty on every merge.
        /// </summary>
        private static Dictionary<string, bool> boolConfig;
        private static Dictionary<string, float> floatConfig;
        private static Dictionary<string, int> intConfig;
        private static Dictionary<string, Vector4> vec4Config;

        /// <summary>
        /// Player and server files are both layered here, in that order; on the host, serverConfig
        /// is rebuilt and sent before the final merge.
        /// </summary>
        public static void cacheConfig()
        {
            clientConfig = parseInternalConfig();
            mergeDictionaries(clientConfig, loadConfigFiles(ClientConfigName, ServerConfigName));

            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                cacheServerConfig();
            }

            mergeServerConfig();
        }

        private static void cacheServerConfig()
        {
            Debug.Log($"Caching server config");
            serverConfig = parseInternalConfig();
            // The host's shared layer uses only the defaults and the server file, never the player
            // file.
            mergeDictionaries(serverConfig, loadConfigFiles(ServerConfigName));
            ZNetPatch.sendConfigFromServer(serializeServerConfig());
        }

        /// <summary>
        /// The built-in defaults embedded in the mod, the first layer of both the player's and the
        /// server's settings.
        /// </summary>
        private static Dictionary<string, string> parseInternalConfig()
        {
            return parseConfig(AssetLoader.ReadEmbeddedResource(InternalConfigName)
                .Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>
        /// Merged in argument order, later files winning; a missing file makes File.ReadAllLines
        /// throw. In the editor no files are read.
        /// </summary>
        private static Dictionary<string, string> loadConfigFiles(params string[] filenames)
        {
            Dictionary<string, string> configLines = new Dictionary<string, string>();

            if (Application.isEditor) { return configLines; }

            foreach (string filename in filenames)
            {
                string[] confLines = File.ReadAllLines(ConfigPath + filename);
                mergeDictionaries(configLines, parseConfig(confLines));
            }

            return configLines;
        }

        /// <summary>
        /// Example: "speed = 2.5  # note" yields key speed with value 2.5.
        /// </summary>
        private static Dictionary<string, string> parseConfig(string[] lines)
        {
            Dictionary<string, string> configEntries = new Dictionary<string, string>();
            foreach (string line in lines)
            {
                string l = line;
                // Everything from the first # onward is a comment, so values cannot contain #.
                if (l.IndexOf("#") != -1)
                {
                    l = l.Substring(0, l.IndexOf("#"));
                }

                if (l.StartsWith("[") || Utility.IsNullOrWhiteSpace(l)) { continue; }

                int separator = l.IndexOf('=');
                if (separator == -1)
                {
                    Debug.LogWarning("Unparsable config line " + l + ", regenerating");
                    continue;
                }
                string key = l.Substring(0, separator).Trim();
                string value = l.Substring(separator + 1).Trim();
                // An empty value is dropped, so the value from a lower layer stays in force.
                if (value == "") continue;

                if (value.Contains("="))
                {
                    Debug.LogWarning("Invalid config value " + value + ", regenerating");
                    continue;
                }
                // A key repeated within one source makes Add throw ArgumentException.
                configEntries.Add(key, value);
            }

            return configEntries;
        }

        public static void UpgradeConfigFiles()
        {
            upgradeConfig(ClientConfigName);
            upgradeConfig(ServerConfigName);
        }

        /// <summary>
        /// Writes the embedded template when the file is missing; otherwise rewrites the file from
        /// the template with existing values carried over.
        /// </summary>
        private static void upgradeConfig(string filename)
        {
            if (!File.Exists(ConfigPath + filename))
            {
                File.WriteAllText(ConfigPath + filename, AssetLoader.ReadEmbeddedResource(filename));
                return;
            }

            Dictionary<string, string> existingConfig = loadConfigFiles(filename);
            string templateFileContents = AssetLoader.ReadEmbeddedResource(filename);
            string result = getUpgradedConfig(existingConfig, templateFileContents);
            File.WriteAllText(ConfigPath + filename, result);
        }

        private static string getUpgradedConfig(Dictionary<string, string> existingConfig, string templateFileContents)
        {
            string result = templateFileContents;

            convertOldConfigEntries(existingConfig);

            // Replace existing mathcing keys with existing values
            HashSet<string> unmatchedKeys = new HashSet<string>();
            foreach (string key in existingConfig.Keys)
            {
                // Matches key=value at the start of a line with no spaces around =; the captured
                // default runs up to a space, a # or the end of the line.
                string regexStr = "^" + System.Text.RegularExpressions.Regex.Escape(key) + "=([^ #\r\n]+)";
                var m = System.Text.RegularExpressions.Regex.Match(
                    result,
                    regexStr,
                    System.Text.RegularExpressions.RegexOptions.Multiline
                );
                if (m.Success)
                {
                    string existingValue = existingConfig[key];
                    string defaultValue = m.Groups[1].Captures[0].Value;

                    // A value whose type differs from the template's keeps the default and moves
                    // the old value into a trailing comment. Example: template x=1.5 with existing
                    // x=yes gives "x=1.5    # Found existing invalid entry: yes".
                    if (!doConfigValueTypesMatch(defaultValue, existingValue))
                    {
                        existingValue = $"{defaultValue}    # Found existing invalid entry: {existingValue}";
                    }

                    result = System.Text.RegularExpressions.Regex.Replace(
                        result,
                        regexStr,
                        $"{key}={existingValue}",
                        System.Text.RegularExpressions.RegexOptions.Multiline
                    );
                }
                else
                {
                    // Keys the template lacks are appended at the end rather than lost.
                    unmatchedKeys.Add(key);
                }
            }

            // Add unmatched keys with a warning at end of the file
            if (unmatchedKeys.Count > 0)
            {
                result += $"\n\n# Keys not in config template, preserved from existing config: ";
                foreach (string key in unmatchedKeys)
                {
                    result += $"\n{key}={existingConfig[key]}";
                }
            }

            return result;
        }

        /// <summary>
        /// Each check works one way: only when the template value parses as a float, a bool or
        /// comma-separated floats must the existing value do the same; template text that is none
        /// of these accepts anything.
        /// </summary>
        private static bool doConfigValueTypesMatch(string authoritative, string toVerify)
        {
            float f;
            if (float.TryParse(authoritative, out f))
            {
                if (!float.TryParse(toVerify, out f))
                {
                    return false;
                }
            }

            bool b;
            if (bool.TryParse(authoritative, out b))
            {
                if (!bool.TryParse(toVerify, out b))
                {
                    return false;
                }
            }

            if (isVector(authoritative))
            {
                if (!isVector(toVerify))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Maps the old boolean to a quality level (true becomes 2, false becomes 0); any other
        /// value is left untouched.
        /// </summary>
        private static void convertOldConfigEntries(Dictionary<string, string> existingConfig)
        {
            if (existingConfig.ContainsKey("canopyRune_forcefieldVisible"))
            {
                if (existingConfig["canopyRune_forcefieldVisible"] == "true")
                {
                    existingConfig["canopyRune_visualQuality"] = "2";
                    existingConfig.Remove("canopyRune_forcefieldVisible");
                }
                else if (existingConfig["canopyRune_forcefieldVisible"] == "false")
                {
                    existingConfig["canopyRune_visualQuality"] = "0";
                    existingConfig.Remove("canopyRune_forcefieldVisible");
                }
            }
        }

        /// <summary>
        /// The format is the count, then each key and value string in turn; deserializeServerConfig
        /// reads the same order.
        /// </summary>
        private static ZPackage serializeServerConfig()
        {
            ZPackage ret = new ZPackage();
            ret.Write(serverConfig.Count);
            foreach (string key in serverConfig.Keys)
            {
                ret.Write(key);
                ret.Write(serverConfig[key]);
            }

            return ret;
        }

        /// <summary>
        /// Replaces the server layer as a whole and merges again, so received values override local
        /// ones straight away.
        /// </summary>
        public static void deserializeServerConfig(ZPackage package)
        {
            serverConfig = new Dictionary<string, string>();
            int size = package.ReadInt();
            for (int i = 0; i < size; i++)
            {
                string key = package.ReadString();
                string value = package.ReadString();
                serverConfig[key] = value;
            }

            mergeServerConfig();
        }

        /// <summary>
        /// The typed caches are cleared before overwriting; otherwise earlier parses would shadow
        /// the new strings.
        /// </summary>
        private static void mergeServerConfig()
        {
            boolConfig = new Dictionary<string, bool>();
            floatConfig = new Dictionary<string, float>();
            intConfig = new Dictionary<string, int>();
            vec4Config = new Dictionary<string, Vector4>();
            mergeDictionaries(clientConfig, serverConfig);
        }

        private static void mergeDictionaries(Dictionary<string, string> existing, Dictionary<string, string> toMerge)
        {
            foreach (string key in toMerge.Keys)
            {
                existing[key] = toMerge[key];
            }
        }

        /// <summary>
        /// Every getter loads on first use, and reload = true reads all layers again.
        /// </summary>
        public static bool containsKey(string key, bool reload = false)
        {
            if (clientConfig == null || reload)
            {
                cacheConfig();
            }
            return clientConfig.ContainsKey(key);
        }

        public static string getString(string key, bool reload = false)
        {
            if (clientConfig == null || reload)
            {
                cacheConfig();
            }
            return getOrError(key);
        }

        public static float getFloat(string key, bool reload = false)
        {
            if (clientConfig == null || reload)
            {
                cacheConfig();
            }
            if (!floatConfig.ContainsKey(key))
            {
                // Parsed with the invariant culture, so "0.5" reads the same in any locale; a
                // missing key throws from getOrError and malformed text throws FormatException.
                floatConfig[key] = float.Parse(getOrError(key), System.Globalization.CultureInfo.InvariantCulture);
            }
            return floatConfig[key];
        }

        public static int getInt(string key, bool reload = false)
        {
            if (clientConfig == null || reload)
            {
                cacheConfig();
            }
            if (!intConfig.ContainsKey(key))
            {
                intConfig[key] = int.Parse(getOrError(key), System.Globalization.CultureInfo.InvariantCulture);
            }
            return intConfig[key];
        }

        public static bool getBool(string key, bool reload = false)
        {
            if (clientConfig == null || reload)
            {
                cacheConfig();
            }
            if (!boolConfig.ContainsKey(key))
            {
                // bool.Parse accepts true or false in any letter case.
                boolConfig[key] = bool.Parse(getOrError(key));
            }

            return boolConfig[key];
        }

        public static Vector4 getVector4(string key, bool reload = false)
        {
            if (clientConfig == null || reload)
            {
                cacheConfig();
            }
            if (!vec4Config.ContainsKey(key))
            {
                vec4Config[key] = parseVector(getOrError(key));
            }

            return vec4Config[key];
        }

        /// <summary>
        /// Shares the Vector4 cache and drops w.
        /// </summary>
        public static Vector3 getVector3(string key, bool reload = false)
        {
            if (clientConfig == null || reload)
            {
                cacheConfig();
            }
            if (!vec4Config.ContainsKey(key))
            {
                vec4Config[key] = parseVector(getOrError(key));
            }

            Vector4 v = vec4Config[key];
            return new Vector3(v.x, v.y, v.z);
        }

        /// <summary>
        /// Missing parts become 0 and parts past the fourth are ignored: "1,2" gives (1, 2, 0, 0).
        /// </summary>
        private static Vector4 parseVector(string input)
        {
            string[] parts = input.Split(',');
            float[] values = new float[4];
            for (int i = 0; i < 4; i++)
            {
                values[i] = i < parts.Length ? float.Parse(parts[i], System.Globalization.CultureInfo.InvariantCulture) : 0f;
            }
            return new Vector4(values[0], values[1], values[2], values[3]);
        }

        /// <summary>
        /// A single number also counts, since it splits into one parsable part.
        /// </summary>
        private static bool isVector(string input)
        {
            foreach (string s in input.Split(','))
            {
                if (!float.TryParse(s, out float f))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Reads only clientConfig, which already holds every merged layer.
        /// </summary>
        private static string getOrError(string key)
        {
            if (clientConfig.ContainsKey(key))
            {
                return clientConfig[key];
            }
            throw new Exception("No configuration entry found for key " + key);
        }
    }
}
