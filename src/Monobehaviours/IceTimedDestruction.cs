/*
 * Grows ice pieces while a player with SE_WaterWalking is near and shrinks and removes them
 * otherwise. Every client writes its local player's nearness factor into the object's ZDO under a
 * per-player key, and every client takes the largest factor over all players as the target scale.
 * Static collections track live instances and map a cell-and-index key to one instance, so a
 * second iceberg with the same key is destroyed at once, and other code can ask whether one exists
 * or is active for a player.
 */
using ValheimMod.ScriptableObjects;
using ValheimMod.Setup;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimMod.Monobehaviours
{
    public class IceTimedDestruction : MonoBehaviour
    {
        /// <summary>
        /// Prefix of the per-player ZDO keys; the player ID is appended.
        /// </summary>
        private readonly string ScaleKey = "PlayerScale-";

        //Anything within this radius that the player has water walking is kept alive
        public float keepAliveRadius = 10.0f;
        //Anything within this radius gets peak scale
        public float fullScaleRadius = 5.0f;
        //Max time before destroying
        public float destroyTimeout = 10.0f;
        public float decayRate;
        public float growRate;
        public float balancingForce = .02f;

        private ZNetView m_nview;
        private Vector3 maxScale;
        private float currentScaleFactor;
        private int cellX, cellZ, icebergIndex;
        /// <summary>
        /// Shared by every instance on this client; OnDestroy drops a cell key only if this
        /// instance holds it, so a destroyed duplicate leaves the original's entry in place.
        /// </summary>
        private static HashSet<IceTimedDestruction> allInstances = new HashSet<IceTimedDestruction>();
        private static Dictionary<string, IceTimedDestruction> cellMapping = new Dictionary<string, IceTimedDestruction>();


        private void Awake()
        {
            m_nview = base.GetComponent<ZNetView>();
            keepAliveRadius = ConfigLoader.getFloat("pathOfIceFreezeRadius");
            decayRate = ConfigLoader.getFloat("pathOfIceDecayRate");
            growRate = ConfigLoader.getFloat("pathOfIceGrowRate");
            // The prefab's scale is the full size; the piece starts at zero and grows toward it.
            maxScale = this.transform.localScale;
            this.transform.localScale = new Vector3(0,0,0);
            currentScaleFactor = 0;

            allInstances.Add(this);
            ensureUniqueness();
        }

        private void OnDestroy()
        {
            allInstances.Remove(this);
            string cellKey = $"{cellX} {cellZ} {icebergIndex}";
            if (cellMapping.ContainsKey(cellKey) && cellMapping[cellKey] == this)
            {
                cellMapping.Remove(cellKey);
            }
        }

        private void ensureUniqueness()
        {
            Vector2Int cell = SE_WaterWalking.getCell(transform.position);
            cellX = cell.x;
            cellZ = cell.y;
            string prefabName = Utils.GetPrefabName(gameObject);
            // Prefab names must be "iceberg" followed by an integer, or int.Parse throws.
            icebergIndex = int.Parse(prefabName.Substring("iceberg".Length));

            string key = $"{cellX} {cellZ} {icebergIndex}";
            if (cellMapping.ContainsKey(key))
            {
                Debug.Log($"Duplicate iceberg found at {key}, destroying");
                DestroyNow();
                return;
            }

            cellMapping[key] = this;
        }

        public static bool doesIcebergExist(int cellX, int cellZ, int icebergIndex)
        {
            string key = $"{cellX} {cellZ} {icebergIndex}";
            return cellMapping.ContainsKey(key);
        }

        private void Update()
        {
            // Writing the local factor before reading the maximum lets the local player count in
            // the same frame.
            updateLocalPlayerScale();

            float targetScale = getScaleDueToPlayers();

            float growScaleFactor = Math.Min(currentScaleFactor + growRate * Time.deltaTime, targetScale);
            float decayScaleFactor = currentScaleFactor - decayRate * Time.deltaTime;

            // Taking the larger of the two lets the factor rise toward the target at growRate but
            // fall by at most decayRate per second and never below the target: current 0.8, target
            // 0.3, decayRate 0.5 and dt 0.1 give max(0.3, 0.75) = 0.75. With no player near on its
            // first frame the factor drops below 0 and the piece is destroyed.
            currentScaleFactor = Mathf.Max(growScaleFactor, decayScaleFactor);
            transform.localScale = maxScale * Mathf.Clamp01(currentScaleFactor);

            if (currentScaleFactor <= 0)
            {
                DestroyNow();
            }
        }

        private void updateLocalPlayerScale()
        {
            float playerScale = 0;
            
            if (Player.m_localPlayer != null && Player.m_localPlayer.GetSEMan() != null && Player.m_localPlayer.GetSEMan().HaveStatusEffect("SE_WaterWalking"))
            {
                // With fullScaleRadius 5 and keepAliveRadius 10, the factor is 1 within 5 units,
                // 0.5 at 7.5 and 0 beyond 10.
                float dist = (transform.position - Player.m_localPlayer.transform.position).magnitude;
                //Bring dist to 0 at the edge of the full scale radius
                dist = dist - (fullScaleRadius);
                //Full scale within full scale radius, 0 scale if outside keep alive radius
                playerScale = 1 - Mathf.Clamp01(dist / (keepAliveRadius - fullScaleRadius));
            }

            // A factor of 0 is written too, so a player who moves away or loses the effect stops
            // holding the piece up.
            if (m_nview != null && m_nview.IsValid() && Player.m_localPlayer != null)
            {
                m_nview.GetZDO().Set(ScaleKey + Player.m_localPlayer.GetPlayerID().ToString(), playerScale);
            }
        }

        private float getScaleDueToPlayers()
        {
            float maxPlayerScale = 0;

            if (m_nview != null && m_nview.IsValid())
            {
                
                foreach (Player player in Player.GetAllPlayers())
                {

                    maxPlayerScale = Math.Max(maxPlayerScale, getScaleDueToPlayer(player));
                }
            }

            return maxPlayerScale;
        }

        private float getScaleDueToPlayer(Player player)
        {
            
            // Players with no stored entry count as 0.
            return m_nview.GetZDO().GetFloat(ScaleKey + player.GetPlayerID().ToString(), 0);
        }

        private void OnCollisionEnter(Collision collision)
        {
            //Ignore player collisions, we care about environment and projectiles
            if (Utils.GetPrefabName(collision.gameObject).Equals("Player"))
            {
                return;
            }

            //If it collides with terrain or other static solid objects, remove the rigidbody (lift force)
            //This fixes behavior where they just spin forever off the surface of the terrain
            if (collision.gameObject.layer == LayerMask.NameToLayer("terrain") || collision.gameObject.layer == LayerMask.NameToLayer("static_solid"))
            {
                UnityEngine.Object.Destroy(base.GetComponent<Rigidbody>());
                UnityEngine.Object.Destroy(base.GetComponent<Floating>());
            }
            //Dependent on impulse amount
            else if (collision.impulse.magnitude > ConfigLoader.getFloat("iceImpulseMax"))
            {
                // A hit above iceImpulseMax from anything else also leaves the piece without
                // physics.
                UnityEngine.Object.Destroy(base.GetComponent<Rigidbody>());
                UnityEngine.Object.Destroy(base.GetComponent<Floating>());
            }
        }

        /// <summary>
        /// Uses the networked destroy when the view is valid, otherwise a plain local Destroy.
        /// </summary>
        private void DestroyNow()
        {
            if (m_nview != null && m_nview.IsValid())
            {
                ZNetScene.instance.Destroy(gameObject);
            }
            else
            {
                UnityEngine.Object.Destroy(gameObject);
            }
        }

        /// <summary>
        /// True when any valid instance on this client has a positive stored factor for the given
        /// player.
        /// </summary>
        public static bool anyInstancesActiveForPlayer(Player player)
        {
            foreach (IceTimedDestruction instance in allInstances)
            {
                if (instance.m_nview != null && instance.m_nview.IsValid() && instance.getScaleDueToPlayer(player) > 0)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
