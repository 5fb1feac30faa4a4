/*
 * Hooks rune stone item use through Harmony and adds or removes a RunicEnergyAccumulator component
 * on rune stones. The postfix replaces the result of RuneStone.UseItem. For items that isRuneFocus
 * rejects it returns false; otherwise it passes the item to the stone's accumulator, if one
 * exists, and returns true. setAccumulatorOnRuneStones applies the change to every RuneStone
 * object that is found, and addRunicEnergyAccumulator does the same for one stone while the mod is
 * enabled. Boss stones are skipped. The dragon queen stone also has its dragon texture turned
 * gray.
 */
using HarmonyLib;
using System.Linq;
using UnityEngine;

namespace ValheimMod.Patches
{
    class RuneStonePatch
    {
        [HarmonyPatch(typeof(RuneStone), nameof(RuneStone.UseItem))]
        class UseItem_Patch
        {
            /// <summary>
            /// This postfix takes __result and returns bool, so under Harmony's pass-through rules
            /// its return value becomes the method's result and the original result is ignored.
            /// </summary>
            private static bool Postfix(bool __result, RuneStone __instance, Humanoid user, ItemDrop.ItemData item)
            {
                if (!ValheimMod.isRuneFocus(item))
                {
                    // is not accepted item.
                    Debug.Log("Runestone interaction with wrong item: " + item.m_shared.m_name);
                    return false;
                } else
                {
                    // accepted item, hand it to the accumulator.
                    RunicEnergyAccumulator accumulator = __instance.gameObject.GetComponent<RunicEnergyAccumulator>();
                    if(accumulator != null)
                    {
                        accumulator.UseItem(user, item);
                    }
                    return true;
                }
            }
        }

        public static void setAccumulatorOnRuneStones(bool active)
        {
            // FindObjectsOfTypeAll also returns inactive objects and loaded assets, not just
            // active scene objects.
            RuneStone[] runeStones = Resources.FindObjectsOfTypeAll<RuneStone>();
            foreach (RuneStone stone in runeStones)
            {
                setAccumulatorOnRuneStone(stone, active);
            }
        }

        /// <summary>
        /// What setAccumulatorOnRuneStones(true) does, for one stone; nothing while the mod is
        /// disabled.
        /// </summary>
        public static void addRunicEnergyAccumulator(GameObject runeStoneObj)
        {
            if (ValheimMod.isModEnabled)
            {
                setAccumulatorOnRuneStone(runeStoneObj.GetComponent<RuneStone>(), true);
            }
        }

        private static void setAccumulatorOnRuneStone(RuneStone stone, bool active)
        {
            {

                //Avoid boss stones
                if (stone.gameObject.name.Contains("BossStone_"))
                {
                    Debug.Log("Skipping " + stone.gameObject.name);
                    // Boss stones return before both the recolor and the accumulator steps, so
                    // their accumulators are never added or removed.
                    return;
                }

                //adjust boss mesh material color to be gray (only for dragon boss currently)
                if(stone.gameObject.name == "RuneStone_DragonQueen")
                {
                    // The dragon model is found as the child named Dragonlocation under the
                    // stone's grandparent.
                    Transform grandparent = stone.gameObject.transform.parent.parent;
                    Transform oldDragon = grandparent.Find("Dragonlocation");
                    MeshRenderer dragonRenderer = oldDragon.GetComponentInChildren<MeshRenderer>();
                    if(dragonRenderer != null && dragonRenderer.sharedMaterial != null && dragonRenderer.sharedMaterial.mainTexture != null)
                    {
                        Texture2D tex = (Texture2D)dragonRenderer.sharedMaterial.mainTexture;
                        // The grayed pixels go into newTex, which is then assigned to the shared
                        // material, so every renderer using that material shows the change. This
                        // step runs on each call for this stone, whether active is true or false.
                        Texture2D newTex = ColorUtils.duplicateTexture(tex);
                        for (int y = 0; y < newTex.height; y++)
                        {
                            for (int x = 0; x < newTex.width; x++)
                            {
                                Color c = newTex.GetPixel(x, y);
                                float gb = (c.g + c.b) / 2.0f;
                                float rgb = (c.r + c.g + c.b) / 3.0f;
                                // Only reddish pixels change: (0.6, 0.3, 0.3) gives gb 0.3, and
                                // since 0.6 > 0.345 it becomes gray 0.4. (0.33, 0.3, 0.3) stays
                                // unchanged because 0.33 < 0.345.
                                if (c.r > gb * 1.15f)
                                {
                                    //do the thing to make it gray.
                                    newTex.SetPixel(x, y, new Color(rgb, rgb, rgb));
                                }
                            }
                        }
                        // Rebuilds the mipmaps and marks the texture no longer readable, so its
                        // pixels cannot be read back afterwards.
                        newTex.Apply(true, true);
                        dragonRenderer.sharedMaterial.mainTexture = newTex;
                    }
                }

                RunicEnergyAccumulator accumulator = ValheimMod.getComponentInParentAll<RunicEnergyAccumulator>(stone.gameObject);
                // A component is added only when none was found, so repeated calls with true do
                // not stack accumulators. With false, the accumulator that was found is destroyed.
                if (active && accumulator == null)
                {
                    stone.gameObject.AddComponent<RunicEnergyAccumulator>();
                }
                else if (!active && accumulator != null)
                {
                    GameObject.Destroy(accumulator);
                }
            }
        }
    }
}
