/*
 * Adds the mod's console commands after the game's Terminal initializes, and opens cheat checks in
 * dev mode. Five commands are always added: refreshServerConfig, forceConfigUpgrade, discoverRune,
 * forgetRune and cleanupNearbyRunes. The rest are added only when DEV_MODE is set. The rune
 * commands turn typed text into a piece prefab name through TranslateCommandToId, which builds its
 * lookup each call from runemagicPieceConfigs, keeping pieces that exist in ZNetScene and pass
 * UnlockManager.isUnlockable. GetRuneList applies the same filter to supply short names for
 * autocompletion. Two pass-through postfixes make IsCheatsEnabled and ConsoleCommand.IsValid
 * return true whenever DEV_MODE is on.
 */
using ValheimMod.Setup;
using ValheimMod.Monobehaviours;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimMod.Patches
{
    internal class TerminalPatch
    {
        [HarmonyPatch(typeof(Terminal), "InitTerminal")]
        private class InputText_Patch
        {
            /// <summary>
            /// Runs after Terminal.InitTerminal. The constructed ConsoleCommand objects are never
            /// stored; constructing each one is relied on to register it.
            /// </summary>
            private static void Postfix(Terminal __instance)
            {
                new Terminal.ConsoleCommand(
                    "refreshServerConfig",
                    "Refresh Rune Magic config from server",
                    delegate (Terminal.ConsoleEventArgs a)
                    {
                        ZNetPatch.TriggerServerConfigRefresh();
                    },
                    false,
                    true);
                new Terminal.ConsoleCommand(
                    "forceConfigUpgrade",
                    "Rebuilds the Rune Magic config files (also happens automatically on startup)",
                    delegate (Terminal.ConsoleEventArgs a)
                    {
                        ConfigLoader.UpgradeConfigFiles();
                    },
                    false,
                    true,
                    false,
                    true
                );
                new Terminal.ConsoleCommand(
                    "discoverRune",
                    "Unlock a specific rune",
                    delegate (Terminal.ConsoleEventArgs args)
                    {
                        // args.Length counts the command word itself, so a length of 1 or less
                        // means no rune name was typed.
                        if (args.Length <= 1)
                        {
                            args.Context.AddString("Usage: discoverRune [rune name]");
                            return;
                        }
                        try
                        {
                            // Substring(12) drops the 12 characters of "discoverRune" to log the
                            // typed name. A failure in analytics is caught and only dev-logged, so
                            // the unlock still runs.
                            ValheimMod.analytics.terminalCommandRun("discoverRune", args.FullLine.Substring(12).Trim());
                        }
                        catch (Exception ex)
                        {
                            ValheimMod.DevModeLog(ex);
                        }
                        // A null id covers both unknown names and runes that are not unlockable,
                        // which share one error message.
                        string runeId = TranslateCommandToId(args);
                        if (runeId != null)
                        {
                            UnlockManager.unlockRune(Player.m_localPlayer, runeId);
                        }
                        else
                        {
                            args.Context.AddString("Error: Rune name is invalid or the rune is currently disabled");
                        }
                    },
                    true,
                    optionsFetcher: GetRuneList
                    );
                new Terminal.ConsoleCommand(
                    "forgetRune",
                    "Remove a specific rune from the player's list of known runes",
                    delegate (Terminal.ConsoleEventArgs args)
                    {
                        if (args.Length <= 1)
                        {
                            args.Context.AddString("Usage: forgetRune [rune name]");
                            return;
                        }
                        try
                        {
                            // Substring(10) drops the 10 characters of "forgetRune"; failures are
                            // handled as in discoverRune.
                            ValheimMod.analytics.terminalCommandRun("forgetRune", args.FullLine.Substring(10).Trim());
                        }
                        catch (Exception ex)
                        {
                            ValheimMod.DevModeLog(ex);
                        }
                        string runeId = TranslateCommandToId(args);
                        if (runeId != null)
                        {
                            UnlockManager.lockRune(Player.m_localPlayer, runeId);
                        }
                        else
                        {
                            args.Context.AddString("Error: Rune name is invalid or the rune is currently disabled");
                        }
                    },
                    true,
                    optionsFetcher: GetRuneList
                    );
                new Terminal.ConsoleCommand(
                    "cleanupNearbyRunes",
                    "Deletes any engraved runes in a small radius around the player",
                    delegate (Terminal.ConsoleEventArgs args)
                    {
                        // This command takes no arguments; any extra word prints the usage line
                        // instead of deleting anything.
                        if (args.Length > 1)
                        {
                            args.Context.AddString("Usage: cleanupNearbyRunes");
                            return;
                        }

                        Debug.Log("Cleaning up nearby runes");
                        var monoTypes = new List<Type>()
                        {
                            typeof(DryLandRune),
                            typeof(RepairRune),
                            typeof(CalmWatersRune),
                            typeof(CanopyRune),
                        };
                        foreach(var monoType in monoTypes) {
                            // Resources.FindObjectsOfTypeAll also returns inactive objects, not
                            // only active ones.
                            var monos = Resources.FindObjectsOfTypeAll(monoType);
                            foreach(MonoBehaviour monoInstance in monos) {
                                // DistanceXZ ignores height, so the 7-unit radius is a vertical
                                // cylinder around the player. The whole GameObject is destroyed,
                                // not just the rune component.
                                if(Utils.DistanceXZ(monoInstance.gameObject.transform.position, Player.m_localPlayer.transform.position) < 7) {
                                    Debug.Log($"Cleaning up {monoType.Name}");
                                    GameObject.Destroy(monoInstance.gameObject);
                                }
                            }
                        }
                    },
                    isCheat: true
                );

                // Every command below this line exists only in dev mode.
                if(!ValheimMod.DEV_MODE) return;

                new Terminal.ConsoleCommand(
                    "weather",
                    "",
                    delegate (Terminal.ConsoleEventArgs args)
                    {
                        if (args.Length <= 1)
                        {
                            args.Context.AddString("Usage: weather [environment name, or - for the default]");
                            return;
                        }
                        // Only the first word after the command is used as the environment name.
                        String weatherName = args[1];
                        if(weatherName == "-") {
                            weatherName = "";   // revert to default weather
                        }
                        EnvMan.instance.SetForceEnvironment(weatherName);
                    }
                );
                new Terminal.ConsoleCommand(
                    "energize",
                    "",
                    delegate (Terminal.ConsoleEventArgs a)
                    {
                        PlayerPatch.ExpendEnergy(Player.m_localPlayer, -10000f);
                    }
                );
                new Terminal.ConsoleCommand(
                    "findrunestones",
                    "",
                    delegate (Terminal.ConsoleEventArgs a)
                    {
                        var foundObjects = UnityEngine.Object.FindObjectsOfType<RuneStone>();
                        foreach(var foundObject in foundObjects) {
                            // Each marker is placed 5 units above its rune stone.
                            DebugUtils.addDebugLocatorVFX(foundObject.transform.position + Vector3.up * 5);
                        }
                    }
                );
                new Terminal.ConsoleCommand(
                    "chargerunestones",
                    "",
                    delegate (Terminal.ConsoleEventArgs a)
                    {
                        var foundObjects = UnityEngine.Object.FindObjectsOfType<RunicEnergyAccumulator>();
                        foreach(var foundObject in foundObjects) {
                            foundObject.resetCharge();
                        }
                    }
                );
                new Terminal.ConsoleCommand(
                    "resetrunestones",
                    "",
                    delegate (Terminal.ConsoleEventArgs a)
                    {
                        var foundObjects = UnityEngine.Object.FindObjectsOfType<RunicEnergyAccumulator>();
                        foreach(var foundObject in foundObjects) {
                            foundObject.resetUnlockedRune();
                        }
                        // m_shownTutorials is private on Player and is read by reflection through
                        // Traverse. Removing the two tutorial names means they are no longer
                        // recorded as shown.
                        var shownTutorials = HarmonyLib.Traverse.Create(Player.m_localPlayer).Field("m_shownTutorials").GetValue() as HashSet<string>;
                        shownTutorials.Remove(ValheimMod.RuneDiscoveredTutorial.m_name);
                        shownTutorials.Remove(ValheimMod.RuneFocusTutorial.m_name);
                    }
                );
                new Terminal.ConsoleCommand(
                    "unlockallrunes",
                    "",
                    delegate (Terminal.ConsoleEventArgs a)
                    {
                        UnlockManager.unlockAll(Player.m_localPlayer);
                    }
                );
                new Terminal.ConsoleCommand(
                    "findbosses",
                    "",
                    delegate (Terminal.ConsoleEventArgs a)
                    {
                        // Each call finds the nearest instance of one boss location prefab near
                        // the player and passes that enemy's localization token as the label.
                        Game.instance.DiscoverClosestLocation(
                            "Eikthyrnir", Player.m_localPlayer.transform.position, "$enemy_eikthyr", 9, true, false);
                        Game.instance.DiscoverClosestLocation(
                            "GDKing", Player.m_localPlayer.transform.position, "$enemy_gdking", 9, true, false);
                        Game.instance.DiscoverClosestLocation(
                            "Bonemass", Player.m_localPlayer.transform.position, "$enemy_bonemass", 9, true, false);
                        Game.instance.DiscoverClosestLocation(
                            "Dragonqueen", Player.m_localPlayer.transform.position, "$enemy_dragon", 9, true, false);
                        Game.instance.DiscoverClosestLocation(
                            "GoblinKing", Player.m_localPlayer.transform.position, "$enemy_goblinking", 9, true, false);
                        Game.instance.DiscoverClosestLocation(
                            "Mistlands_DvergrBossEntrance1", Player.m_localPlayer.transform.position, "$enemy_seekerqueen", 9, true, false);
                    }
                );
                new Terminal.ConsoleCommand(
                    "extinguish",
                    "",
                    delegate (Terminal.ConsoleEventArgs a)
                    {
                        var foundFps = UnityEngine.Object.FindObjectsOfType<Fireplace>();
                        foreach(var foundFp in foundFps) {
                            // Measured in XZ from the player's eye point within 10 units. Setting
                            // the networked "fuel" value to 0 acts on each fireplace's shared data
                            // rather than a local copy.
                            if(Utils.DistanceXZ(foundFp.transform.position, Player.m_localPlayer.GetEyePoint()) < 10) {
                                var znv = foundFp.GetComponent<ZNetView>();
                                znv.GetZDO().Set("fuel", 0f);
                            }
                        }
                    }
                );
            }

            /// <summary>
            /// Takes everything after the first space and lowercases it, so multi-word names stay
            /// whole. Each qualifying piece is added twice, under its m_name lowercased with
            /// "$piece_runemagic_" removed and under its lowercased prefab name, and both keys map
            /// to the prefab name. For example, m_name "$piece_runemagic_Foo" with prefab "RuneFoo"
            /// accepts "foo" and "runefoo" and returns "RuneFoo". A piece missing from ZNetScene or
            /// not unlockable has no keys, so naming it returns null.
            /// </summary>
            private static String TranslateCommandToId(Terminal.ConsoleEventArgs args)
            {
                // Args.Length 1 or less means only the command word is present.
                if (args.Args.Length <= 1)
                {
                    return null;
                }
                string runeName = args.FullLine.Substring(args.FullLine.IndexOf(' ') + 1).ToLower();
                var runenamesToIds = new Dictionary<string, string>();
                foreach(var runeConfig in ValheimMod.runemagicPieceConfigs) {
                    GameObject rune = ZNetScene.instance.GetPrefab(runeConfig.pieceName);
                    Piece runePiece = rune != null ? rune.GetComponent<Piece>() : null;
                    if (runePiece != null && UnlockManager.isUnlockable(runePiece)) {
                        runenamesToIds[runePiece.m_name.ToLower().Replace("$piece_runemagic_", "")] = runeConfig.pieceName;
                        runenamesToIds[runeConfig.pieceName.ToLower()] = runeConfig.pieceName;
                    }
                }
                if (runenamesToIds.ContainsKey(runeName))
                {
                    return runenamesToIds[runeName];
                }
                return null;
            }

            /// <summary>
            /// Produces only the short names, using the same filter as TranslateCommandToId, so
            /// every suggested name is one that TranslateCommandToId accepts.
            /// </summary>
            private static List<string> GetRuneList()
            {
                var list = new List<string>();
                foreach (var runeConfig in ValheimMod.runemagicPieceConfigs)
                {
                    GameObject rune = ZNetScene.instance.GetPrefab(runeConfig.pieceName);
                    Piece runePiece = rune != null ? rune.GetComponent<Piece>() : null;
                    if (runePiece != null && UnlockManager.isUnlockable(runePiece)) {
                        list.Add(runePiece.m_name.ToLower().Replace("$piece_runemagic_", ""));
                    }
                }
                return list;
            }
        }

        [HarmonyPatch(typeof(Terminal), "IsCheatsEnabled")]
        private class IsCheatsEnabled_Patch
        {
            /// <summary>
            /// Harmony treats a postfix that takes and returns the result as a pass-through, so the
            /// value returned here becomes IsCheatsEnabled's result.
            /// </summary>
            static bool Postfix(bool __result)
            {
                if (ValheimMod.DEV_MODE) { return true; }
                return __result;
            }
        }
        [HarmonyPatch(typeof(Terminal.ConsoleCommand), "IsValid")]
        private class IsValid_Patch
        {
            /// <summary>
            /// Same pass-through approach: in dev mode every console command is reported as valid.
            /// </summary>
            static bool Postfix(bool __result)
            {
                if (ValheimMod.DEV_MODE) { return true; }
                return __result;
            }
        }
    }
}
