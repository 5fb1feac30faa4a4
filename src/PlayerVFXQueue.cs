/*
 * Chooses one visual effect per type for the local player from requests keyed by source, and
 * writes the winner into the player's ZDO. enableLocalPlayerVFX and disableLocalPlayerVFX change
 * the request table and recompute the winner for the affected type. handlePlayerVFX, called with
 * any player, reads those ZDO values back and shows or hides a glowing-eye model under the head
 * bone.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimMod {
    class PlayerVFXQueue {
        private static readonly string PLAYER_EYE_GLOW_ENABLED_KEY = "eyeGlow-enabled";
        private static readonly string PLAYER_EYE_GLOW_COLOR_KEY = "eyeGlow-color";

        private class VFXEntry {
            public PlayerVFX vfx;
            public int priority;

            public VFXEntry(PlayerVFX vfx, int priority) {
                this.vfx = vfx;
                this.priority = priority;
            }
        }

        public enum VFXType {
            Eyes = 0
        }

        public interface PlayerVFX {
            VFXType getType();
        }

        public class PlayerEyeVFX : PlayerVFX {
            public Vector3 color;

            public PlayerEyeVFX(Vector3 color) {
                this.color = color;
            }

            public VFXType getType() {
                return VFXType.Eyes;
            }
        }

        /// <summary>
        /// Keyed by source, so each source holds at most one request at a time.
        /// </summary>
        static Dictionary<string, VFXEntry> localVFX = new Dictionary<string, VFXEntry>();

        public static void enableLocalPlayerVFX(PlayerVFX vfx, string source, int priority) {
            // A second request from a source already present is ignored, even with a different
            // effect or priority; it must be disabled first to be replaced.
            if (!localVFX.ContainsKey(source)) {
                localVFX[source] = new VFXEntry(vfx, priority);
                updateLocalPlayerVFX(vfx.getType());
            }
        }

        public static void disableLocalPlayerVFX(string source) {
            if (localVFX.ContainsKey(source)) {
                VFXEntry entry = localVFX[source];
                localVFX.Remove(source);
                updateLocalPlayerVFX(entry.vfx.getType());
            }
        }

        private static void updateLocalPlayerVFX(VFXType type) {
            // Assumes a local player exists; without a valid network view nothing is written,
            // although the table change is kept.
            var nview = Player.m_localPlayer.gameObject.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) {
                return;
            }

            VFXEntry highestPriorityVFX = null;
            foreach (var entry in localVFX.Values) {
                if (entry == null) {
                    continue;
                }

                if (entry.vfx.getType() != type) {
                    continue;
                }

                // Strictly higher priority wins; on a tie the entry enumerated first is kept.
                if (highestPriorityVFX != null && entry.priority <= highestPriorityVFX.priority) {
                    continue;
                }

                highestPriorityVFX = entry;
            }

            if (highestPriorityVFX != null) {
                if (highestPriorityVFX.vfx is PlayerEyeVFX) {
                    nview.GetZDO().Set(PLAYER_EYE_GLOW_ENABLED_KEY, true);
                    nview.GetZDO().Set(PLAYER_EYE_GLOW_COLOR_KEY, (highestPriorityVFX.vfx as PlayerEyeVFX).color);
                }
            } else if (type == VFXType.Eyes) {
                nview.GetZDO().Set(PLAYER_EYE_GLOW_ENABLED_KEY, false);
            }
        }

        public static void handlePlayerVFX(Player player) {
            var nview = player.gameObject.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) {
                return;
            }

            handleEyeVFX(player, nview);
        }

        private static void handleEyeVFX(Player player, ZNetView nview) {
            bool glowEnabled = nview.GetZDO().GetBool(PLAYER_EYE_GLOW_ENABLED_KEY, false);
            // The head bone is found by its fixed path in the player's rig.
            var headBone = player.transform.Find("Visual/Armature/Hips/Spine/Spine1/Spine2/Neck/Head");

            // Instantiate names the copy with a "(Clone)" suffix, so this finds an eye model made
            // on an earlier call and creates one only when none is there.
            var eyePrefabInstance = headBone.Find("PlayerEyes(Clone)");
            if (eyePrefabInstance == null) {
                var eyePrefab = AssetLoader.GetPrefabFromAssetBundle("PlayerEyes");
                var eyePrefabObject = UnityEngine.Object.Instantiate(eyePrefab, headBone);

                eyePrefabInstance = eyePrefabObject.transform;
            }

            if (glowEnabled) {
                var meshes = eyePrefabInstance.gameObject.GetComponentsInChildren<MeshRenderer>();
                // A property block sets _EmissionColor per renderer without changing the shared
                // material; the Vector3 holds r, g and b, and alpha is 1.
                MaterialPropertyBlock propBlock = new MaterialPropertyBlock();

                Vector3 color = nview.GetZDO().GetVec3(PLAYER_EYE_GLOW_COLOR_KEY, new Vector3());
                propBlock.SetColor("_EmissionColor", new Color(color.x, color.y, color.z));

                foreach (var mesh in meshes) {
                    mesh.SetPropertyBlock(propBlock);
                }
            }

            // The eye model stays attached and is only hidden while glow is off.
            eyePrefabInstance.gameObject.SetActive(glowEnabled);
        }
    }
}
