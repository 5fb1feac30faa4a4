using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using ValheimMod.External;
using ValheimMod.Patches;
using ValheimMod.Setup;
using UnityEngine;

namespace ValheimMod.Util
{
    /// <summary>
    /// Counts how the mod is used during a session and posts the counts, as a form, to the address
    /// in the config key analyticsEndpoint when the game shuts down.
    /// </summary>
    public class Analytics
    {
        private const string EndpointConfigKey = "analyticsEndpoint";
        private static readonly TimeSpan SendTimeout = TimeSpan.FromSeconds(5);

        public List<string> exceptions = new List<string>();
        public bool otherPlayersConnected = false;

        private readonly Dictionary<string, int> terminalCommands = new Dictionary<string, int>();
        private readonly Dictionary<string, int> engravedRunesRemoved = new Dictionary<string, int>();
        private readonly Dictionary<string, HashSet<ZDOID>> uniqueRunes = new Dictionary<string, HashSet<ZDOID>>();
        private readonly Dictionary<string, float> passiveRuneSeconds = new Dictionary<string, float>();

        public void terminalCommandRun(string command, string args)
        {
            increment(terminalCommands, command + " " + args);
        }

        /// <summary>
        /// Called for every piece that is destroyed; only the engraved runes are counted.
        /// </summary>
        public void engravedRuneRemoved(string prefabName)
        {
            if (ValheimMod.getEngravedRunePrefabNames().Contains(prefabName))
            {
                increment(engravedRunesRemoved, prefabName);
            }
        }

        /// <summary>
        /// Each rune is counted once, however often its object is loaded again.
        /// </summary>
        public void registerUniqueRune(string prefabName, ZDO zdo)
        {
            if (!uniqueRunes.ContainsKey(prefabName))
            {
                uniqueRunes[prefabName] = new HashSet<ZDOID>();
            }
            uniqueRunes[prefabName].Add(zdo.m_uid);
        }

        public void updatePassiveRuneTime(StatusEffect statusEffect, float dt)
        {
            passiveRuneSeconds.TryGetValue(statusEffect.name, out float seconds);
            passiveRuneSeconds[statusEffect.name] = seconds + dt;
        }

        /// <summary>
        /// The collected counts with the mod's version, platform and piece names, the game version
        /// and the world.
        /// </summary>
        public List<KeyValuePair<string, string>> getPayload()
        {
            return new List<KeyValuePair<string, string>>
            {
                pair("version", ValheimMod.VERSION),
                pair("platform", ValheimMod.PLATFORM.ToString()),
                pair("gameVersion", GameVersionPatch.LATEST_VERSION.ToString()),
                pair("worldUID", ZNetPatch.CurrentWorldUID.ToString()),
                pair("pieceNames", string.Join(",", ValheimMod.getAnalyticsPieceNames())),
                pair("otherPlayersConnected", otherPlayersConnected.ToString()),
                pair("terminalCommands", join(terminalCommands)),
                pair("engravedRunesRemoved", join(engravedRunesRemoved)),
                pair("uniqueRunes", join(uniqueRunes.ToDictionary(entry => entry.Key, entry => entry.Value.Count))),
                pair("passiveRuneSeconds", string.Join(",", passiveRuneSeconds.Select(entry => entry.Key + ":" + entry.Value.ToString("F1", System.Globalization.CultureInfo.InvariantCulture)))),
                pair("exceptions", string.Join("\n", exceptions)),
            };
        }

        /// <summary>
        /// A failure to send is logged and never stops the game.
        /// </summary>
        public void sendAnalytics()
        {
            try
            {
                string endpoint = ConfigLoader.getString(EndpointConfigKey);
                var content = new ByteArrayContent(FormUrlEncoder.GetContentByteArray(getPayload()));
                content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/x-www-form-urlencoded");
                using (var client = new HttpClient { Timeout = SendTimeout })
                {
                    client.PostAsync(endpoint, content).GetAwaiter().GetResult().EnsureSuccessStatusCode();
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("Rune Magic analytics could not be sent: " + e.Message);
            }
        }

        private static void increment(Dictionary<string, int> counts, string key)
        {
            counts.TryGetValue(key, out int count);
            counts[key] = count + 1;
        }

        private static string join(Dictionary<string, int> counts)
        {
            return string.Join(",", counts.Select(entry => entry.Key + ":" + entry.Value));
        }

        private static KeyValuePair<string, string> pair(string key, string value)
        {
            return new KeyValuePair<string, string>(key, value);
        }
    }
}
