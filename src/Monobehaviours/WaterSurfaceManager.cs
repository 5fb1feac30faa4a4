using HarmonyLib;
using UnityEngine;

namespace ValheimMod.Monobehaviours
{
    /// <summary>
    /// The surface of a water volume as the mod sees it: a collider lying on the surface, on the
    /// water's own layer, which the placement ray passes through to the ground below, and the level
    /// and waves the volume reports, which dry-land and calm-waters runes change within their radius.
    /// </summary>
    public class WaterSurfaceManager : MonoBehaviour
    {
        private const float SurfaceThickness = 0.1f;

        /// <summary>
        /// Gives every water volume a manager, the prefabs too, so that water which zones spawn
        /// later has one; each manager lays its collider on its volume's surface when it wakes.
        /// </summary>
        public static void addToWaterVolumes()
        {
            foreach (WaterVolume volume in Resources.FindObjectsOfTypeAll<WaterVolume>())
            {
                if (volume.GetComponent<WaterSurfaceManager>() == null)
                {
                    volume.gameObject.AddComponent<WaterSurfaceManager>();
                }
            }
        }

        void Awake()
        {
            WaterVolume volume = GetComponent<WaterVolume>();
            if (volume.m_collider == null)
            {
                return;
            }

            Bounds bounds = volume.m_collider.bounds;
            GameObject surface = new GameObject("RuneMagicWaterSurface");
            surface.layer = LayerMask.NameToLayer("Water");
            surface.transform.position = new Vector3(bounds.center.x, volume.GetWaterSurface(bounds.center, 0f), bounds.center.z);
            surface.transform.SetParent(transform, true);
            BoxCollider collider = surface.AddComponent<BoxCollider>();
            collider.size = new Vector3(bounds.size.x, SurfaceThickness, bounds.size.z);
        }

        [HarmonyPatch(typeof(WaterVolume), nameof(WaterVolume.GetWaterSurface))]
        private class GetWaterSurface_Patch
        {
            /// <summary>
            /// Calm waters scale the waves down before the surface is worked out; dry land then holds
            /// the surface below the ground.
            /// </summary>
            static void Prefix(Vector3 point, ref float waveFactor)
            {
                waveFactor *= 1f - CalmWatersRune.getStrengthAt(point);
            }

            static void Postfix(Vector3 point, ref float __result)
            {
                if (DryLandRune.isPointInRangeOfAny(point) && Heightmap.GetHeight(point, out float groundHeight))
                {
                    __result = Mathf.Min(__result, groundHeight - DryLandRune.getStrength());
                }
            }
        }
    }
}
