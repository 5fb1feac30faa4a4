using System.Collections.Generic;
using UnityEngine;
using ValheimMod.Setup;

namespace ValheimMod.Monobehaviours
{
    /// <summary>
    /// Stills the waves within its radius: there the water volumes report their surface with only
    /// 1 - CalmWatersRune_Strength of the waves.
    /// </summary>
    public class CalmWatersRune : MonoBehaviour
    {
        private static List<CalmWatersRune> allInstances = new List<CalmWatersRune>();
        public float effectRadius;

        void Awake()
        {
            if (PlayerPatch.PlayerCreatingGhost)
            {
                Destroy(this);
                return;
            }
            effectRadius = ConfigLoader.getFloat("CalmWatersRune_EffectRadius");
            allInstances.Add(this);
        }

        void OnDestroy()
        {
            allInstances.Remove(this);
        }

        public bool isPointInRange(Vector3 point)
        {
            return Utils.DistanceXZ(point, transform.position) < effectRadius;
        }

        /// <summary>
        /// The share of the waves stilled at the point: 0 outside every calm-waters rune.
        /// </summary>
        public static float getStrengthAt(Vector3 point)
        {
            if (!allInstances.Exists(rune => rune != null && rune.isPointInRange(point)))
            {
                return 0f;
            }
            return Mathf.Clamp01(ConfigLoader.getFloat("CalmWatersRune_Strength"));
        }
    }
}
