using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

namespace ValheimMod.Tests
{
    /// <summary>
    /// Loads the plugin and boots the world once per run, as the start does: Harmony's patches are
    /// process-wide, so every test shares them, in one collection that does not run in parallel.
    /// </summary>
    public class GameFixture
    {
        public static readonly string GameFolder = Path.Combine(Path.GetTempPath(), "runemagic-tests-" + Guid.NewGuid().ToString("N"));
        public readonly BaseUnityPlugin[] Plugins;
        public readonly Player Player;

        public GameFixture()
        {
            Frame.ThrowScriptErrors = true;
            Chainloader.Initialize(GameFolder);
            Plugins = Chainloader.LoadPlugins(typeof(global::ValheimMod.ValheimMod).Assembly);
            Player = GameWorld.Boot();
            global::Console.instance.TryRunCommand("devcommands");
        }
    }

    [CollectionDefinition("Game", DisableParallelization = true)]
    public class GameCollection : ICollectionFixture<GameFixture>
    {
    }
}
