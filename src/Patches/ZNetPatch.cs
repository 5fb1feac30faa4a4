/*
 * Makes connections require a matching mod version on both ends, and relays server configuration.
 * When a peer connects, each side registers a version-check RPC and at once sends its own
 * major.minor version. A match adds that peer's RPC to a shared set; a mismatch sends an error
 * from the server, or logs the client out. When RPC_PeerInfo arrives, any peer not in the set is
 * rejected the same way, so the version check has to finish first. Disconnects remove peers from
 * the set. Other RPCs let the server push config to clients and let a client ask the server to
 * re-cache its config; the world UID is also recorded.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using ValheimMod.Setup;
using HarmonyLib;
using UnityEngine;

namespace ValheimMod.Patches
{
    /**
     * Forces everyone connecting to the server to have the mod installed, and prevents clients from running
     * if they don't.
     *
     */
    public class ZNetPatch
    {
        // We have to preserve this from one scene to the next, because there doesn't appear to be
        // any client-accessible data in ZNet that stores the currently loaded UID.
        public static long CurrentWorldUID = 0;

        /// <summary>
        /// Holds the RPC connections whose versions matched. RPC_PeerInfo rejects any connection
        /// that is missing from it, and Disconnect removes entries.
        /// </summary>
        static HashSet<ZRpc> ValidatedPeers = new HashSet<ZRpc>();

        private static void VersionCheck(ZRpc rpc, ZPackage zPackage)
        {
            string hostVersion = zPackage.ReadString();
            Debug.Log("RuneMagic version check: theirs " + hostVersion + "  mine " + extractMajorMinor(ValheimMod.VERSION));
            // Compares only major.minor, e.g. 1.4.2 and 1.4.9 match but 1.5.0 does not; the peer
            // sends a string that is already trimmed.
            if (!hostVersion.Equals(extractMajorMinor(ValheimMod.VERSION)))
            {
                Debug.Log("Version mismatch found");
                if (ZNet.instance.IsServer()) {
                    rpc.Invoke("Error", new object[] { ZNet.ConnectionStatus.ErrorVersion });
                }
                else
                {
                    failLogin("Invalid version for mod RuneMagic: local version " + extractMajorMinor(ValheimMod.VERSION) + ", server version " + hostVersion);
                }
            }
            else
            {
                Debug.Log("Version matched");
                ValidatedPeers.Add(rpc);
            }
        }

        /// <summary>
        /// Sets the connection status through reflection, stores the message for FejdStartupPatch
        /// to show, and then logs out.
        /// </summary>
        private static void failLogin(string errorMessage)
        {
            (Traverse.Create(ZNet.instance).Field("m_connectionStatus")).SetValue(ZNet.ConnectionStatus.ErrorVersion);
            FejdStartupPatch.connectionErrorMessageOverride = errorMessage;
            Game.instance.Logout(true, true);
        }

        /**
         * Versions are semantic versioning, but we'll only compare major and minor versions,
         * not the patch version.
         */
        private static string extractMajorMinor(string version)
        {
            // Throws for any version without exactly three dot-separated parts, e.g. 1.4 or
            // 1.4.2.1.
            var parts = version.Split('.');
            if (parts.Length != 3) {
                throw new Exception("Invalid version string: " + version);
            }
            return parts[0] + "." + parts[1];
        }

        /// <summary>
        /// Does nothing on a client. On the server, it sends the same package to every connected
        /// peer, and each peer handles it in UpdateConfigFromServer.
        /// </summary>
        public static void sendConfigFromServer(ZPackage serverConfigPackage)
        {
            if (!ZNet.instance.IsServer()) return;
            Debug.Log(String.Format("Sending server config to {0} clients", ZNet.instance.GetPeers().Count));
            foreach (var peer in ZNet.instance.GetPeers())
            {
                peer.m_rpc.Invoke("oblatix.RuneMagicUpdateConfigFromServer", new object[] { serverConfigPackage });
            }
        }

        private static void UpdateConfigFromServer(ZRpc rpc, ZPackage zPackage)
        {
            // Registered only on clients, so this applies config that came from the server.
            ConfigLoader.deserializeServerConfig(zPackage);
        }

        public static void TriggerServerConfigRefresh()
        {
            ZNetPeer serverPeer = ZNet.instance.GetServerPeer();
            // With no server peer, the null-conditional makes this call do nothing.
            serverPeer?.m_rpc.Invoke("oblatix.RuneMagicTriggerServerConfigRefresh");
        }

        /// <summary>
        /// Registered only on the server; it re-caches config locally and does not itself send
        /// anything back.
        /// </summary>
        private static void TriggerServerConfigRefresh(ZRpc rpc)
        {
            ConfigLoader.cacheConfig();
        }

        [HarmonyPatch(typeof(ZNet), "Awake")]
        class Awake_Patch
        {
            private static void Postfix(ZNet __instance, World ___m_world)
            {
                recordWorldUID(___m_world);
            }
        }

        [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
        class OnNewConnection_Patch
        {
            /**
             * OnNewConnection fires as soon as the peer connects.
             */
            private static Exception Finalizer(Exception __exception, ZNet __instance, bool ___m_isServer, ZNetPeer peer)
            {
                // Registration and the outgoing check happen here, before RPC_PeerInfo, because
                // that prefix rejects any peer that has not yet been validated.
                try
                {
                    // Both client and server register for version check
                    peer.m_rpc.Register<ZPackage>("oblatix.RuneMagicVersionCheck", ZNetPatch.VersionCheck);
                    // Version check goes out immediately - the server will validate it when
                    // RPC_PeerInfo is called.
                    var pkg = new ZPackage();
                    pkg.Write(extractMajorMinor(ValheimMod.VERSION));
                    peer.m_rpc.Invoke("oblatix.RuneMagicVersionCheck", new object[] { pkg });
                    if (___m_isServer)   // server also registers for additional RPCs that only it will recieve
                    {
                        peer.m_rpc.Register("oblatix.RuneMagicTriggerServerConfigRefresh", new ZRpc.RpcMethod.Method(ZNetPatch.TriggerServerConfigRefresh));
                        ValheimMod.analytics.otherPlayersConnected = true;
                    }
                    else                // client also registers for additional RPCs that only it will recieve
                    {
                        peer.m_rpc.Register<ZPackage>("oblatix.RuneMagicUpdateConfigFromServer", ZNetPatch.UpdateConfigFromServer);
                    }
                }
                catch (Exception e)
                {
                    // This code's exception is returned only when the original method did not
                    // throw; otherwise it is logged and the original exception is kept.
                    if (__exception == null)
                    {
                        ValheimMod.DevModeLog(e);
                        return e;
                    }
                    Debug.LogError(e);
                }

                return __exception;
            }
        }

        [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
        public static class RPC_PeerInfo_Patch
        {
            static void Prefix(ZRpc rpc, ZPackage pkg, ref ZNet __instance)
            {  // If this client doesn't have the mod, they'll be caught by RPC_PeerInfo check and dc'ed.
                // This prefix returns void, so RPC_PeerInfo still runs after it even when the peer
                // is rejected.
                if (!ValidatedPeers.Contains(rpc)) {
                    
                    if (__instance.IsServer())
                    {
                        ZLog.LogError("RuneMagic - Peer doesn't have mod installed, or it failed to load for them on game startup.  Disconnecting.");
                        rpc.Invoke("Error", new object[] { ZNet.ConnectionStatus.ErrorVersion });
                        rpc.Invoke("Disconnect");
                    }
                    else {
                        ZNetPatch.failLogin("Error: Server doesn't have mod RuneMagic, or it failed to load during server startup.");
                    }
                }

            }

            static void Postfix(ref ZNet __instance, World ___m_world, ZRpc rpc)
            {
                // Runs after every peer info exchange, re-caching config and recording the world
                // once it is known.
                ConfigLoader.cacheConfig();
                recordWorldUID(___m_world);
            }
        }

        [HarmonyPatch(typeof(ZNet), "Disconnect")]
        private class Disconnect_Patch
        {

            static void Postfix(ZNet __instance, bool ___m_isServer, ZNetPeer peer)
            {
                // Uses the peer's RPC object as the key, matching what VersionCheck added.
                ValidatedPeers.Remove(peer.m_rpc);
            }
        }

        /// <summary>
        /// A null world is ignored, so the previous UID is kept; any exception is only logged.
        /// </summary>
        private static void recordWorldUID(World world)
        {
            try
            {
                if (world != null)
                {
                    CurrentWorldUID = world.m_uid;
                    ValheimMod.DevModeLog("Current world uid: " + CurrentWorldUID);
                }
            }
            catch (Exception e)
            {
                ValheimMod.DevModeLog(e);
            }
        }

    }
}
