/*
 * Keeps an object at a fixed height above the terrain by raycasting down at intervals. Awake
 * schedules moveToSurfaceHeight at the configured rate, after a random delay of up to one
 * interval, which spreads the casts of many instances across the interval. setLocalCenter chooses
 * which local point is sampled.
 */
using System;
using UnityEngine;
using ValheimMod.Setup;

namespace ValheimMod.Monobehaviours
{
    class MatchSurfaceHeight : MonoBehaviour
    {
        private Vector3 localCenter = new Vector3(0,0,0);
        private int layerMask;
        private float heightOffset;

        void Awake()
        {
            this.layerMask = LayerMask.GetMask("terrain");
            float heightAdjustRate = ConfigLoader.getFloat("BoulderSummonCircleHeightAdjustRate", true);
            this.heightOffset = ConfigLoader.getFloat("BoulderSummonCircleHeightOffset");
            float randomOffset = UnityEngine.Random.Range(0,heightAdjustRate);
            InvokeRepeating("moveToSurfaceHeight", randomOffset, heightAdjustRate);
        }

        public void setLocalCenter(Vector3 offset)
        {
            this.localCenter = offset;
        }

        public void moveToSurfaceHeight()
        {
            var worldPos = this.transform.TransformPoint(localCenter);
            // The ray starts 100 units above the sample point and runs 200 units, so it finds
            // terrain from 100 above to 100 below. Only Y changes, and a miss leaves the position
            // as it is.
            if(Physics.Raycast(worldPos + Vector3.up*100, Vector3.down, out var hit, 200, layerMask) && hit.collider != null)
            {
                var newCenter = this.gameObject.transform.position;
                newCenter.y = hit.point.y + heightOffset;
                this.gameObject.transform.position = newCenter;
            }
        }
    }
}
