using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using ValheimMod.Setup;

namespace ValheimMod {
    public class UnlockManager {

        public const string NO_VALID_RUNE_UNLOCK = "runemagic_NoValidUnlock";

        // key into the custom data vars to store the number of failed attempts to unlock a new rune
        private const string NUM_FAILED_UNLOCK_ATTEMPTS = "runemagic_numFailedUnlockAttempts";

        public static bool isUnlockable(Piece piece)
        {
            if (piece == null)
            {
                return false;
            }
            foreach (RunemagicPieceConfig runeConfig in ValheimMod.runemagicPieceConfigs)
            {
                if (runeConfig.pieceName.Equals(piece.gameObject.name))
                {
                    return true;
                }
            }

            return false;
        }

        // Is this rune unlocked?
        public static bool isUnlocked(Player player, Piece piece)
        {
            // Disabled runes count as locked even when every rune starts unlocked.
            if (!RunemagicPieceConfig.isEnabled(piece))
            {
                // not unlockable because it isn't enabled
                return false;
            }

            if (ConfigLoader.getBool("allRunesStartUnlocked", false))
            {
                // no need to check internal unlock state
                return true;
            }

            HashSet<string> m_knownMaterial = Traverse.Create(player).Field("m_knownMaterial").GetValue() as HashSet<string>;

            return m_knownMaterial.Contains(piece.gameObject.name);
        }

        // Does this unlocker have a chance to unlock a new rune based on config, previously failed unlocks?
        public static bool shouldUnlockNewRune(float unlockChance, int prevFailedUnlocks)
        {
            // Chances at or above 1 always unlock and at or below 0 never do, so the pity limit is
            // only worked out for chances strictly between them.
            if (unlockChance >= 1.0f)
            {
                return true;
            }
            if (unlockChance <= 0.0f) {
                // no way to unlock runes
                return false;
            }
            // unlock chance between 0 and 1
            int maxFailedUnlocks = getMaxFailedUnlocks(unlockChance);
            // Once the failure count reaches the pity limit the unlock is guaranteed, no matter
            // what the roll would give.
            if (maxFailedUnlocks >= 0 && prevFailedUnlocks >= maxFailedUnlocks)
            {
                return true;
            }

            return UnityEngine.Random.Range(0.0f, 1.0f) < unlockChance;
        }

        public static int getMaxFailedUnlocks(float unlockChance)
        {
            if (unlockChance == 0.0f)
            {
                // no way to unlock runes
                return -1;
            }
            float minNumAttemptsToUnlock = 1.0f / unlockChance;
            // Pity limit is about twice the expected tries, minus one: a chance of 0.25 gives 4
            // expected tries, so 7 failures force an unlock. A result of -1 means no limit.
            return Mathf.RoundToInt(minNumAttemptsToUnlock * 2) - 1;
        }

        // Get the unlock for the player
        // Checks biome for the runestone, biomes up to the runestone biome
        // First checks for unlockables, then known runes that can be unlocked
        public static string getNewRuneUnlock(Player player, RunicEnergyAccumulator unlocker)
        {
            HashSet<string> m_knownMaterial = Traverse.Create(player).Field("m_knownMaterial").GetValue() as HashSet<string>;
            Heightmap.Biome biome = Heightmap.FindBiome(unlocker.transform.position);

            // Seeds the counter so Int32.Parse below always has a value; the stored value is kept
            // as a string in the player's custom data.
            if (!player.m_customData.ContainsKey(NUM_FAILED_UNLOCK_ATTEMPTS))
            {
                player.m_customData.Add(NUM_FAILED_UNLOCK_ATTEMPTS, "0");
            }

            int numFailedUnlocks = Int32.Parse(player.m_customData[NUM_FAILED_UNLOCK_ATTEMPTS]);
            ValheimMod.DevModeLog(string.Format("Num failed unlocks: {0}", numFailedUnlocks));

            // Clamped to 0..1 so out-of-range config values follow the always or never rules
            // above.
            float unlockChance = Mathf.Clamp01(ConfigLoader.getFloat("runestoneUnlockNewRuneChance", false));
            bool shouldUnlockNewRune = UnlockManager.shouldUnlockNewRune(unlockChance, numFailedUnlocks);
            HashSet<string> candidateUnlocks;

            if (!shouldUnlockNewRune)
            {
                // still should check first for already known ones
                // this way the player still has a newly unlockable if they get already known ones
                Debug.Log("Not unlocking new rune, getting already known one");
                candidateUnlocks = getUnlockable(m_knownMaterial, false, new HashSet<Heightmap.Biome>() { biome });
                // A failed roll only counts as a failure when a known rune can be handed out
                // instead; if none exists the code falls through and tries a new unlock anyway.
                if (candidateUnlocks.Count() > 0)
                {
                    player.m_customData[NUM_FAILED_UNLOCK_ATTEMPTS] = (numFailedUnlocks + 1).ToString();

                    // get a known one from this biome
                    return randomFromHashSet(candidateUnlocks);
                }
            }

            Debug.Log("Attempting to unlock new rune for biome " + biome.ToString());
            candidateUnlocks = getUnlockable(m_knownMaterial, true, new HashSet<Heightmap.Biome>() { biome });
            if (candidateUnlocks.Count() > 0)
            {
                // Any new rune resets the failure count, so the pity limit starts over.
                player.m_customData[NUM_FAILED_UNLOCK_ATTEMPTS] = "0";

                // get a secret from this biome
                return randomFromHashSet(candidateUnlocks);
            }
            Debug.Log("Attempting to unlock new rune for any biome up to " + biome.ToString());
            // otherwise check all candidates for any previous biomes
            candidateUnlocks = getUnlockable(m_knownMaterial, true, getBiomesUpTo(biome));
            if (candidateUnlocks.Count() > 0)
            {
                player.m_customData[NUM_FAILED_UNLOCK_ATTEMPTS] = "0";

                // get a secret from any previous biome
                return randomFromHashSet(candidateUnlocks);
            }

            // if all else fails, try to get a known one from this biome
            // this can happen if you've unlocked all runes for a biome and are trying to get more runes that are behind progression bosses
            Debug.Log("Couldn't unlock new rune, getting a known one for " + biome.ToString());
            // Known rune fallback leaves the failure count as is.
            candidateUnlocks = getUnlockable(m_knownMaterial, false, new HashSet<Heightmap.Biome>() { biome });
            if (candidateUnlocks.Count() > 0)
            {
                // don't reset the fail count here, otherwise player gets stuck on the same previous rune..

                // get a known one from this biome
                return randomFromHashSet(candidateUnlocks);
            }

            Debug.Log("Couldn't find any runes to unlock, known or unknown");
            // Returned when no enabled rune fits, either new or known.
            return NO_VALID_RUNE_UNLOCK;
        }

        // Get unlockable runes for the given biomes
        // newUnlock controls whether we want new unlocks or already discovered ones, and which runes will be picked from known/unknown
        // biomes restricts unlockables to the given biomes
        private static HashSet<string> getUnlockable(HashSet<string> known, bool newUnlock, HashSet<Heightmap.Biome> biomes)
        {
            HashSet<string> outSet = new HashSet<string>();
            foreach (var item in ValheimMod.runemagicPieceConfigs)
            {
                if (biomes.Contains(item.biome) && item.isEnabled())
                {
                    outSet.Add(item.pieceName);
                }
            }
            
            if (newUnlock)
            {
                // New unlocks are the enabled runes in the biomes that are not yet known;
                // otherwise only the known ones are kept.
                outSet.ExceptWith(known);
            }
            else
            {
                outSet.IntersectWith(known);
            }

            return outSet;
        }
        private static HashSet<Heightmap.Biome> getBiomesUpTo(Heightmap.Biome highestBiome)
        {
            // Order sets the progression. A biome not in this list never matches, so the loop
            // returns all five.
            List<Heightmap.Biome> biomes = new List<Heightmap.Biome>() { Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain, Heightmap.Biome.Plains };
            HashSet<Heightmap.Biome> outSet = new HashSet<Heightmap.Biome>();
            foreach (Heightmap.Biome biome in biomes)
            {
                outSet.Add(biome);
                if (biome == highestBiome)
                {
                    break;
                }
            }
            return outSet;
        }

        // i feel like there's a builtin util for this somewhere but eh
        private static T randomFromHashSet<T>(HashSet<T> set) {
            List<T> list = new List<T>(set);
            // The upper bound is exclusive for the integer Range, so every index can be picked;
            // the set must not be empty.
            return list[UnityEngine.Random.Range(0, list.Count())];
        }

        // Unlocks a rune in the player knownMaterial if it isn't already discovered
        public static void unlockRune(Player player, string name)
        {
            HashSet<string> m_knownMaterial = Traverse.Create(player).Field("m_knownMaterial").GetValue() as HashSet<string>;

            GameObject gameObject = ZNetScene.instance.GetPrefab(name);
            Piece piece = gameObject != null ? gameObject.GetComponent<Piece>() : null;
            string localizedName = piece != null ? piece.m_name : name;

            // A rune that is already known only gets a message, and the tutorial entry is added at
            // most once.
            if (!m_knownMaterial.Contains(name))
            {
                m_knownMaterial.Add(name);
                MessageHud.instance.ShowBiomeFoundMsg(String.Format(Localization.instance.Localize("$message_runemagic_unlocknewrune"), localizedName), true);
                if (!Tutorial.instance.m_texts.Contains(ValheimMod.RuneDiscoveredTutorial))
                {
                    Tutorial.instance.m_texts.Add(ValheimMod.RuneDiscoveredTutorial);
                }
                player.ShowTutorial(ValheimMod.RuneDiscoveredTutorial.m_name, false);
            } else
            {
                player.Message(MessageHud.MessageType.TopLeft, String.Format(Localization.instance.Localize("$message_runemagic_runealreadyknown"), localizedName));
            }
            // The known recipe list is refreshed on both paths so build menus match
            // m_knownMaterial.
            MethodInfo updateKnownRecipesList = player.GetType().GetMethod("UpdateKnownRecipesList", BindingFlags.NonPublic | BindingFlags.Instance);
            updateKnownRecipesList.Invoke(player, null);
        }

        // Locks a rune in the player knownMaterial if it has already been discovered
        public static void lockRune(Player player, string name)
        {
            HashSet<string> m_knownMaterial = Traverse.Create(player).Field("m_knownMaterial").GetValue() as HashSet<string>;

            if (m_knownMaterial.Contains(name))
            {
                m_knownMaterial.Remove(name);
                MethodInfo updateKnownRecipesList = player.GetType().GetMethod("UpdateKnownRecipesList", BindingFlags.NonPublic | BindingFlags.Instance);
                updateKnownRecipesList.Invoke(player, null);
            }
        }

        // Unlock all rune stones for this player
        public static void unlockAll(Player player)
        {
            foreach (RunemagicPieceConfig runemagicPieceConfig in ValheimMod.runemagicPieceConfigs)
            {
                unlockRune(player, runemagicPieceConfig.pieceName);
            }

            // This piece is not one of the configs, so it is unlocked separately.
            unlockRune(player, "runemagic_debugdelete");
        }
    }
}
