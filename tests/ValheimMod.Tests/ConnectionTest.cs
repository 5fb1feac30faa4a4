/*
 * Tests the mod's version handshake between the world's own ZNet, acting as server, and its
 * clients. Two tests use a real client from ConnectClient. The other two use FakePeer, a pair of
 * linked ZRpc ends: the test plays the far end and records every RPC that arrives. The test calls
 * Receive on that end after a frame step to handle what was sent. Cleanup destroys any client,
 * drops every peer and resets the config, so each test starts with a lone server.
 */
using System.Collections.Generic;
using System.IO;
using ValheimMod.Setup;
using UnityEngine;
using Xunit;

namespace ValheimMod.Tests
{
    [Collection("Game")]
    public class ConnectionTest
    {
        private static string ServerFile => ConfigLoader.ConfigPath + ConfigLoader.ServerConfigName;
        /// <summary>
        /// Read when each test instance is built, while ZNet.instance is still the server. The last
        /// test checks that it stays so.
        /// </summary>
        private readonly ZNet server = ZNet.instance;

        public ConnectionTest(GameFixture game)
        {
        }

        private void Cleanup(ZNet client)
        {
            if (client) Object.Destroy(client.gameObject);
            foreach (ZNetPeer peer in server.GetPeers()) server.Disconnect(peer);
            Game.ResetConfig();
            Frame.Step();
        }

        /// <summary>The other end of a connection, played by the test: it records what arrives.</summary>
        private static (ZRpc, ZRpc, List<string>) FakePeer()
        {
            (ZRpc ours, ZRpc theirs) = ZRpc.CreatePair();
            var received = new List<string>();
            // Each handler appends a readable line, such as "Error ErrorVersion" or "Version 1.1",
            // so assertions can match exact list entries.
            theirs.Register<int>("Error", (rpc, status) => received.Add("Error " + (ZNet.ConnectionStatus)status));
            theirs.Register("Disconnect", rpc => received.Add("Disconnect"));
            theirs.Register("ClientHandshake", rpc => received.Add("ClientHandshake"));
            theirs.Register<ZPackage>("oblatix.RuneMagicVersionCheck", (rpc, pkg) => received.Add("Version " + pkg.ReadString()));
            return (ours, theirs, received);
        }

        private static ZPackage Version(string version)
        {
            var pkg = new ZPackage();
            pkg.Write(version);
            return pkg;
        }

        [Fact]
        public void MatchingVersionsConnect()
        {
            ZNet client = null;
            try
            {
                client = server.ConnectClient();
                // Two tenths of a second of frames lets the handshake finish before the status is
                // checked.
                Frame.Run(0.2f);
                Assert.Equal(ZNet.ConnectionStatus.Connected, client.GetConnectionStatus());
                Assert.Single(server.GetPeers());
            }
            finally
            {
                Cleanup(client);
            }
        }

        [Fact]
        public void TheClientTakesEachPushOfTheServersSettingsAndARemovedLineTakesTheBuiltInDefault()
        {
            ZNet client = null;
            void Refresh()
            {
                // The command is run as the client, so the server answers with a push of its
                // current settings.
                ZNet.RunAs(client, () => global::Console.instance.TryRunCommand("refreshServerConfig"));
                Frame.Step();
            }
            try
            {
                client = server.ConnectClient();
                Frame.Run(0.2f);
                // What the server pushes now waits for the client's next update.
                client.enabled = false;
                // Two pushes are queued while the client is disabled. The first sets
                // runestoneCenterHeight to 6.5. The second is the shipped server file, which is
                // expected to give the built-in default.
                Game.WriteServerFile("runestoneCenterHeight=6.5");
                Refresh();
                File.WriteAllText(ServerFile, AssetLoader.ReadEmbeddedResource(ConfigLoader.ServerConfigName));
                Refresh();

                // Server and client share the settings in this process: the server reads a third
                // value after the client has left, so only the two pushes can set what it reads.
                foreach (ZNetPeer peer in server.GetPeers()) server.Disconnect(peer);
                // Once the peers are gone, the 1 written here cannot reach the client. When the
                // client resumes and takes both queued pushes in order, the last one must leave
                // 1.5. A client that kept only the first push would read 6.5.
                Game.WriteServerFile("runestoneCenterHeight=1");
                ConfigLoader.cacheConfig();
                client.enabled = true;
                Frame.Step();
                Assert.Equal(1.5f, ConfigLoader.getFloat("runestoneCenterHeight"));
            }
            finally
            {
                Cleanup(client);
            }
        }

        [Fact]
        public void AServerAnswersAnotherVersionOrNoneWithAVersionError()
        {
            var (ours, theirs, received) = FakePeer();
            server.Connect(ours);
            Frame.Step();
            // The server announced its version as soon as the peer connected. The entry must be
            // exactly "Version 1.1".
            theirs.Receive();
            Assert.Contains("Version 1.1", received);

            // Answering with 1.0 must make the server reply with a version error.
            theirs.Invoke("oblatix.RuneMagicVersionCheck", Version("1.0"));
            Frame.Step();
            theirs.Receive();
            Assert.Contains("Error ErrorVersion", received);

            var (ours2, theirs2, received2) = FakePeer();
            server.Connect(ours2);
            // This peer skips the mod's version check and sends only PeerInfo: a long, the game
            // version and a name. It is treated as having no mod version, so it gets a version
            // error and a disconnect.
            var info = new ZPackage();
            info.Write(7L);
            info.Write(GameVersion.Current.ToString());
            info.Write("vanilla player");
            theirs2.Invoke("PeerInfo", info);
            Frame.Step();
            theirs2.Receive();
            Assert.Contains("Error ErrorVersion", received2);
            Assert.Contains("Disconnect", received2);
            // Passing null skips the client; Cleanup still drops both fake peers and resets the
            // config.
            Cleanup(null);
        }

        [Fact]
        public void AClientLogsOutFromAServerOfAnotherVersionWithTheModsMessage()
        {
            ZNet client = ZNet.CreateClient();
            var (ours, theirs, received) = FakePeer();
            client.Connect(ours);
            // A server claiming 2.0 must make the client destroy itself and show this message on
            // the start screen. The world's server stays ZNet.instance and the game does not start
            // shutting down.
            theirs.Invoke("oblatix.RuneMagicVersionCheck", Version("2.0"));
            Frame.Step();

            Assert.False(client);
            Assert.Equal("Invalid version for mod RuneMagic: local version 1.1, server version 2.0", FejdStartup.instance.m_connectionFailedError.text);
            Assert.Same(server, ZNet.instance);
            Assert.False(global::Game.instance.IsShuttingDown());
        }
    }
}
