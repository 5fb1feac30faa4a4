using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimMod.Patches
{
    class TerrainCompPatch
    {
        [HarmonyPatch(typeof(TerrainComp), "InternalDoOperation")]
        class InternalDoOperation_Patch
        {
            // I'd like to patch InternalDoOperation instead of DoOperation, since DoOperation doesn't handle some keyboard-based terrain operations (reset)
            static void Postfix(TerrainComp __instance,
                Vector3 pos,
                TerrainOp.Settings modifier,
                Heightmap ___m_hmap,
                int ___m_width,
                float[] ___m_levelDelta,
                float[] ___m_smoothDelta,
                bool[] ___m_modifiedHeight,
                Color[] ___m_paintMask, 
                bool[] ___m_modifiedPaint
            )
            {
                // Same restoration test as TerrainOpPatch.isRestorationOp; keep the two in step.
                if (!modifier.m_raise && !modifier.m_level && !modifier.m_smooth && !modifier.m_paintCleared) // This is a restoration op. We want to circumvent the heightmap block
                {
                    ___m_hmap.WorldToVertex(pos, out int xCenter, out int zCenter);

                    // Radius in vertex units, e.g. paint radius 5 at scale 2 gives 2.5 and a block
                    // radius of 3.
                    var scaledSize = modifier.m_paintRadius / ___m_hmap.m_scale;
                    var blockRadius = Mathf.CeilToInt(scaledSize);
                    // The height arrays hold width + 1 vertices per side.
                    var edgeSize = ___m_width + 1;

                    Vector2 center = new Vector2(xCenter, zCenter);
                    // x walks rows along the z axis and z walks columns, matching index = row *
                    // edgeSize + column.
                    for (var x = zCenter - blockRadius; x <= zCenter + blockRadius; x++)
                    {
                        for (var z = xCenter - blockRadius; z <= xCenter + blockRadius; z++)
                        {
                            // We'll still account for the square-ness of the brush from the config param
                            if (!modifier.m_square && Vector2.Distance(center, new Vector2(z, x)) > scaledSize)
                            {
                                continue;
                            }

                            // Vertices outside this terrain's grid are skipped rather than
                            // indexed.
                            if (z < 0 || x < 0 || z >= edgeSize || x >= edgeSize)
                            {
                                continue;
                            }
                            var index = x * edgeSize + z;

                            // Zeroing both deltas and clearing the flag returns the vertex to its
                            // unmodified height.
                            ___m_smoothDelta[index] = 0f;
                            ___m_levelDelta[index] = 0f;
                            ___m_modifiedHeight[index] = false;
                        }
                    }

                    // Due to a quirk, we need to call PaintCleared separately.
                    MethodInfo method = (__instance).GetType().GetMethod("PaintCleared", BindingFlags.NonPublic | BindingFlags.Instance);
                    // Resets paint over the same position and paint radius as the height reset.
                    method.Invoke(__instance, new object[] { pos, modifier.m_paintRadius, TerrainModifier.PaintType.Reset, false, true });
                }
            }
        }
    }
}
