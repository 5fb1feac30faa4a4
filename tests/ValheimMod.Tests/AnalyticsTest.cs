/*
 * Checks the mod's shutdown analytics report against a throwaway HTTP server on a free loopback
 * port. The mod's analytics endpoint is pointed at that server through the server config file. The
 * test then plays a short session: it discovers a rune, removes a loaded engraved rune, runs a
 * passive rune, connects a client and logs an exception. It quits twice and requires exactly one
 * form-encoded post carrying a trace of each of these. A second quit towards a port with no
 * listener must still finish shutting down. The finally block undoes every change, because the
 * booted world is shared with the other tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using HarmonyLib;
using UnityEngine;
using ValheimMod.Setup;
using Xunit;

namespace ValheimMod.Tests
{
    /// <summary>
    /// Classes in the Game collection run one at a time under xUnit and receive the same
    /// GameFixture. Each test must therefore leave the world as it found it.
    /// </summary>
    [Collection("Game")]
    public class AnalyticsTest
    {
        private readonly GameFixture game;

        public AnalyticsTest(GameFixture game)
        {
            this.game = game;
            // xUnit builds a new instance for each test, so the inventory is emptied before every
            // test in this class.
            Game.ClearInventory();
        }

        private static int FreePort()
        {
            // Port 0 makes the OS pick an unused port. The probe is stopped at once so the
            // HttpListener can bind that number.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private static void Endpoint(int port)
        {
            // The endpoint goes into the server config file and the config is cached again, so the
            // value that follows takes effect before the session starts.
            Game.WriteServerFile("analyticsEndpoint=http://127.0.0.1:" + port + "/analytics");
            ConfigLoader.cacheConfig();
        }

        private static void Quit()
        {
            Application.Quit();
            Frame.Step();
        }

        [Fact]
        public void WhatThePlayerDidIsPostedOnceWhenTheGameShutsDown()
        {
            int port = FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            var posts = new List<string>();
            // The listener runs on a worker thread and stores each request body. Once
            // listener.Stop runs in the finally block, GetContextAsync throws and the loop
            // returns.
            Task serving = Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    // The list is locked because the test thread reads it while this thread writes
                    // to it.
                    lock (posts) posts.Add(new StreamReader(context.Request.InputStream).ReadToEnd());
                    context.Response.StatusCode = 200;
                    context.Response.Close();
                }
            });
            ZNet client = null;
            try
            {
                Endpoint(port);
                Game.Run("discoverRune alertness");
                // Creating the net object record directly and stepping a frame makes the scene
                // instantiate the rune as a loaded object. Removing it should then count as
                // "runemagic_RepairRune:1" in engravedRunesRemoved.
                ZDO loaded = ZDOMan.instance.CreateNewZDO(Game.Ground(20, -30), "runemagic_RepairRune".GetStableHashCode());
                Frame.Step();
                ZNetScene.instance.FindInstance(loaded).GetComponent<WearNTear>().Remove();
                // Focus is equipped and Alertness selected, and three seconds pass, so
                // passiveRuneSeconds gets an SE_Alertness entry.
                game.Player.EquipItem(Game.GiveFocus(100));
                Game.Select("runemagic_passive_Alertness");
                Game.Seconds(3);
                client = ZNet.instance.ConnectClient();
                Frame.Step();
                global::ValheimMod.ValheimMod.DevModeLog(new InvalidOperationException("boom"));

                Quit();
                Quit();

                string post = posts.Single();
                // Parses the body as name=value pairs joined by '&'. A '+' is turned into a space
                // before unescaping, so "a%2Cb+c" reads as "a,b c".
                var form = post.Split('&').Select(p => p.Split('=')).ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1].Replace('+', ' ')));
                Assert.Equal("1.1.22", form["version"]);
                Assert.Equal("THUNDERSTORE", form["platform"]);
                Assert.Equal("0.218.15", form["gameVersion"]);
                Assert.Equal("20261213", form["worldUID"]);
                Assert.Contains("runemagic_CanopyRune", form["pieceNames"]);
                Assert.Contains("discoverRune alertness:", form["terminalCommands"]);
                Assert.Contains("runemagic_RepairRune:1", form["engravedRunesRemoved"].Split(','));
                Assert.Contains("runemagic_RepairRune:", form["uniqueRunes"]);
                Assert.Contains("SE_Alertness:", form["passiveRuneSeconds"]);
                Assert.Equal("True", form["otherPlayersConnected"]);
                Assert.Contains("boom", form["exceptions"]);

                // With nothing listening, shutting down still completes.
                Traverse.Create(global::Game.instance).Field("m_shuttingDown").SetValue(false);
                // The shutting-down flag was cleared just above, so the check below can only pass
                // if this quit sets it again. The endpoint now names a fresh port where nothing
                // listens.
                Endpoint(FreePort());
                Quit();
                Assert.True(global::Game.instance.IsShuttingDown());
            }
            finally
            {
                listener.Stop();
                // Unity's bool conversion is false for both null and a destroyed object. This
                // covers a failure that happens before the client was created.
                if (client) UnityEngine.Object.Destroy(client.gameObject);
                Traverse.Create(global::Game.instance).Field("m_shuttingDown").SetValue(false);
                Game.ResetConfig();
                Game.ClearInventory();
                // Undoes the discoverRune run at the start of the test so later tests see the rune
                // as unknown.
                Game.Run("forgetRune alertness");
                Frame.Step();
            }
        }
    }
}
