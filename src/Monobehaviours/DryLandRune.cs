/*
 * Keeps the dry-land runes that woke outside ghost building in a static list, so the
 * GetWaterSurface postfix can ask whether a point lies within any rune's radius and then hold the
 * water surface below the ground by the configured strength.
 */
using System.Collections.Generic;
using UnityEngine;
using ValheimMod.Setup;

namespace ValheimMod.Monobehaviours
{
    /// <summary>
    /// Keeps the water out within its radius: there the water volumes report their surface below
    /// the ground, DryLandRune_Strength metres down.
    /// </summary>
    public class DryLandRune : MonoBehaviour
    {
        private static List<DryLandRune> allInstances = new List<DryLandRune>();
        public float effectRadius;

        void Awake()
        {
            // Without this, the placement ghost would join the list and dry the water while the
            // player only aims.
            if (PlayerPatch.PlayerCreatingGhost)
            {
                Destroy(this);
                return;
            }
            effectRadius = ConfigLoader.getFloat("DryLandRune_EffectRadius");
            allInstances.Add(this);
        }

        void OnDestroy()
        {
            allInstances.Remove(this);
        }

        public bool isPointInRange(Vector3 point)
        {
            // Only horizontal distance counts, and a point exactly on the radius is outside.
            return Utils.DistanceXZ(point, transform.position) < effectRadius;
        }

        public static bool isPointInRangeOfAny(Vector3 point)
        {
            return allInstances.Exists(rune => rune != null && rune.isPointInRange(point));
        }

        public static float getStrength()
        {
            return ConfigLoader.getFloat("DryLandRune_Strength");
        }
    }
}
