/*
 * Harmony patches on TerrainModifier that let chosen modifiers keep their own radius in the ZDO
 * and let reset pieces delete overlapping modifiers. On Awake, a modifier whose name is in
 * resizableTerrainModifierNames either saves its level radius to the ZDO (owner only, when the
 * trigger-on-placed flag is set) or loads the saved value into all three radii. GetRadius reports
 * the largest of the three radii when leveling, smoothing and paint-clearing are all off. When a
 * modifier whose name starts with runemagic_reset is placed, every valid modifier found within its
 * radius is destroyed.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace ValheimMod
{
    class TerrainModifierPatch
    {

        /// <summary>
        /// ZDO key for the saved radius; when the key is missing, reads return 3.
        /// </summary>
        public const string RADIUS_KEY = "terrainRadius";

        [HarmonyPatch(typeof(TerrainModifier), "Awake")]
        static class Awake_Patch
        {
            /// <summary>
            /// Always returns true, so the original Awake runs after the radii are set.
            /// </summary>
            static bool Prefix(TerrainModifier __instance)
            {
                ZNetView nview = __instance.GetComponent<ZNetView>();
                // If ZDO exists for sure
                if (nview != null && nview.GetZDO() != null)
                {
                    // Check for our list of resizable prefabs
                    if (ValheimMod.resizableTerrainModifierNames.Contains(__instance.gameObject.name))
                    {
                        // Fetch the triggeronPlaced State
                        FieldInfo triggerOnPlacedField = __instance.GetType().GetField("m_triggerOnPlaced", BindingFlags.Static | BindingFlags.NonPublic);
                        // The field is read as a private static field, so its value is shared by
                        // all instances rather than tied to __instance.
                        bool triggerOnPlaced = (bool)triggerOnPlacedField.GetValue(__instance);

                        if (!triggerOnPlaced)
                        {
                            // All three radii load the same saved value: a saved 5 makes level,
                            // smooth and paint radius all 5, and without a saved value each
                            // becomes 3.
                            __instance.m_levelRadius = nview.GetZDO().GetFloat(RADIUS_KEY, 3f);
                            __instance.m_smoothRadius = nview.GetZDO().GetFloat(RADIUS_KEY, 3f);
                            __instance.m_paintRadius = nview.GetZDO().GetFloat(RADIUS_KEY, 3f);

                            Debug.Log($"Resizing {__instance.gameObject.name} to {__instance.m_levelRadius}");
                        }
                        // Edge Case: If we're placing it ourselves,
                        // this is where we set the custom radius via ZDO
                        // (ensures the changes persist for the entire world)
                        else
                        {
                            Debug.Log("Attempting to save");

                            // Only the owner writes the value. Just the level radius is stored,
                            // and later loads copy it into all three radii.
                            if (nview.IsOwner())
                            {
                                Debug.Log("Saving");
                                nview.GetZDO().Set(RADIUS_KEY, __instance.m_levelRadius);
                            }
                        }
                    }
                    
                }

                return true;
            }
        }

        [HarmonyPatch(typeof(TerrainModifier), nameof(TerrainModifier.GetRadius))]
        static class Get_Radius_Patch {
            static float Postfix(float __result, TerrainModifier __instance)
            {
                // With no leveling, smoothing or paint-clearing, the largest radius is returned;
                // for example, radii 2, 4 and 3 give 4. Otherwise the original result passes
                // through.
                if (!__instance.m_level && !__instance.m_smooth && !__instance.m_paintCleared)
                {
                    return Math.Max(__instance.m_levelRadius, Math.Max(__instance.m_smoothRadius, __instance.m_paintRadius));
                }
                return __result;
            }
        }

        [HarmonyPatch(typeof(TerrainModifier), "OnPlaced")]
        internal class OnPlaced_Patch
        {
            private static void Postfix(TerrainModifier __instance, ZNetView ___m_nview)
            {
                if (!__instance.gameObject.name.StartsWith("runemagic_reset"))
                {
                    return;
                }
                MethodInfo method = __instance.GetType().GetMethod("GetModifiers", BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic);
                List<TerrainModifier> modifiers = new List<TerrainModifier>();

                // Destroy colliding terrain modifiers
                Vector3 pos = __instance.gameObject.transform.position;
                float radius = __instance.GetRadius();
                // The private GetModifiers fills the list with the modifiers found around this
                // position and radius; the placed instance is passed as the last argument.
                method.Invoke(__instance, new object[] { pos, radius, modifiers, __instance });
                foreach (TerrainModifier other in modifiers)
                {
                    ZNetView nview = Traverse.Create(other).Field("m_nview").GetValue() as ZNetView;
                    // Traverse reads each modifier's private m_nview; Unity's bool check skips
                    // views that are missing or already destroyed.
                    if (nview && nview.IsValid())
                    {
                        nview.ClaimOwnership(); // Claim ownership for MP
                        nview.Destroy();
                    }
                }
            }
        }
    }
}
