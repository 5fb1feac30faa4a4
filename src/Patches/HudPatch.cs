/*
 * Adds a runic energy row to the build HUD's piece requirements for pieces that have an energy
 * cost. After Hud.SetupPieceInfo fills the requirement slots, the postfix takes the first inactive
 * slot and hands it to SetupRequirement. SetupRequirement sets the slot's icon, label and an
 * amount text that compares the player's available energy with the cost. The first font size seen
 * is kept in a static field and used as the auto-size ceiling. When energy is short, the amount
 * alternates between red and white as the HUD refreshes.
 */
using System;

using ValheimMod.Setup;

using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
namespace ValheimMod.Patches
{
    class HudPatch
    { 
        /// <summary>
        /// Negative means not yet captured; it is set once from the first requirement name text
        /// seen and is never reset.
        /// </summary>
        private static float baseFontSize = -1;

        [HarmonyPatch(typeof(Hud), "SetupPieceInfo")]
        class SetupPieceInfo_Patch
        {
            static void Postfix(Hud __instance, Piece piece)
            {
                // This is only relevant to runemagic pieces
                if (piece == null) return;

                float energyCost = RunemagicPieceConfig.getEnergyCost(piece);
                // Pieces with a zero or negative cost get no energy row, and if every slot is
                // already active the row is not shown.
                if (energyCost > 0f)
                {
                    // Find an empty requirementItem
                    for (var i = 0; i < __instance.m_requirementItems.Length; i++)
                    {
                        if (!__instance.m_requirementItems[i].activeInHierarchy) {
                            __instance.m_requirementItems[i].SetActive(true);
                            SetupRequirement(__instance.m_requirementItems[i].transform, Player.m_localPlayer, energyCost, RunemagicPieceConfig.isPassiveEffect(piece));
                            break;
                        }
                    }
                }
            }
            
            /// <summary>
            /// Expects the slot to have res_icon, res_name and res_amount children and a UITooltip
            /// component; the return value is always true.
            /// </summary>
            public static bool SetupRequirement(Transform elementRoot, Player player, float amount, bool costOverTime)
            {
                Image image = elementRoot.transform.Find("res_icon").GetComponent<Image>();
                TMP_Text name = elementRoot.transform.Find("res_name").GetComponent<TMP_Text>();
                TMP_Text amountText = elementRoot.transform.Find("res_amount").GetComponent<TMP_Text>();
                UITooltip tooltip = elementRoot.GetComponent<UITooltip>();

                // Also grab the base font size, because we will want this to persist
                // across screens that have different resolutions.
                if (baseFontSize < 0 ) { 
                    baseFontSize = name.fontSize;
                }

                image.gameObject.SetActive(true);
                name.gameObject.SetActive(true);
                amountText.gameObject.SetActive(true);

                image.sprite = AssetLoader.GetSpriteFromAssetBundle("RunicEnergySprite.png");
                image.color = Color.white;

                tooltip.m_text = "Runic Energy";
                name.text = "Runic Energy";

                int availableEnergy = Mathf.FloorToInt(PlayerPatch.getAvailableEnergy(player));
                amountText.fontSizeMin = 5;
                amountText.fontSizeMax = HudPatch.baseFontSize;
                amountText.enableAutoSizing = true;
                amountText.enableWordWrapping = false;

                // Show for runestones (which cost energy over time) the amount in /sec.  Also, wrap
                // the color red in a period so it flashes on and off.
                if (costOverTime) {
                    string timeReference = "sec.";
                    // Per-second rates below 1 are shown per minute instead, e.g. 0.5/sec becomes
                    // 30.0, which prints as 30/min.
                    if (amount < 1.0)
                    {
                        amount *= 60.0f;
                        timeReference = "min.";
                    }
                    string numberFormat = "F1";

                    // Drops the decimal when the one-decimal form ends in zero, e.g. 2.0 prints as
                    // 2, while 2.5 stays 2.5.
                    if (amount.ToString(numberFormat).EndsWith("0")) {
                        numberFormat = "F0";
                    }


                    amountText.text = amount.ToString(numberFormat) + "/" + timeReference;
                }
                else
                {
                    // One-off costs are rounded up, e.g. 2.3 becomes 3, and shown as
                    // available/cost.
                    amount = Mathf.CeilToInt(amount);
                    amountText.text = string.Format("{0}/{1}", availableEnergy, amount);
                }

                // Sin(Time.time * 10) changes sign about every 0.31 seconds, so repeated HUD
                // refreshes make the text flash red and white.
                if (availableEnergy < amount)
                {
                    amountText.color = Mathf.Sin(Time.time * 10f) > 0.0 ? Color.red : Color.white;
                } else
                {
                    amountText.color = Color.white;
                }
                return true;
            } 
        }
    }
}
