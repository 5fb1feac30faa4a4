/*
 * Casts a ray up to 50 units from the game camera along its view direction and reports a hit only
 * when it strikes a collider with no attached rigidbody, at a point within the player's maximum
 * placement distance of the eye.
 */
using HarmonyLib;
using System.IO.Compression;
using System.IO;
using UnityEngine;

namespace ValheimMod {
    public class PlayerRaycast {
        public RaycastHit hitInfo;
        public bool hit;

        public PlayerRaycast(Player player, int layerMask = -1) {

            // Here -1 selects the player's private placement mask rather than all layers.
            if (layerMask == -1) {
                layerMask = (int)Traverse.Create(player).Field("m_placeRayMask").GetValue();
            }

            var eye = player.m_eye;
            float maxDistance = player.m_maxPlaceDistance;

            RaycastHit hitInfo;

            if (Physics.Raycast(GameCamera.instance.transform.position, GameCamera.instance.transform.forward, out hitInfo, 50f, layerMask) &&
                hitInfo.collider &&
                !hitInfo.collider.attachedRigidbody && // enforce solid object. this excludes e.g. ragdolls and fallen trees
                Vector3.Distance(eye.position, hitInfo.point) < maxDistance) {
                this.hitInfo = hitInfo;
                hit = true;
            } else {
                hit = false;
            }
        }
    }
}
