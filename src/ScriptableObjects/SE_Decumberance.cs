/*
 * A status effect that lets an overloaded player keep moving by paying energy for the excess
 * weight. Each update it measures how far the inventory exceeds the carry limit the game would
 * give without this effect. It then creates or removes a VFX that follows the player, and once
 * GracePeriodManager's grace is drained it charges the per-weight config rate times that excess.
 * ModifyMaxCarryWeight raises the limit to one unit above the current load. The static
 * CalculateCarryWeightWithoutDecumberance flag switches that raise off while GetMaxCarryWeight is
 * called internally, so the excess is measured against the unmodified limit.
 */
using ValheimMod;
using ValheimMod.Monobehaviours;
using UnityEngine;
using ValheimMod.Setup;

namespace ValheimMod.ScriptableObjects
{
    [CreateAssetMenu(fileName = "SE_Decumberance", menuName = "ScriptableObjects/SE_Decumberance", order = 3)]
    public class SE_Decumberance: StatusEffect
    {
        /// <summary>
        /// The VFX instance owned by this effect; it is null whenever there is no excess weight.
        /// </summary>
        GameObject vfx;

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            Player player = (Player) m_character;
            // The VFX is created only once, on the first update with excess weight; an exact
            // excess of 0 tears it down.
            if (vfx == null && getAmountAboveMaxWeight(player) > 0)
            {
                Debug.Log("Creating decumberance VFX");
                GameObject decumberance = AssetLoader.GetPrefabFromAssetBundle("vfx_Decumberance");
                vfx = GameObject.Instantiate(decumberance);
            }
            else if (vfx != null && getAmountAboveMaxWeight(player) == 0)
            {
                endEffect();
            }
            if (vfx != null)
            {
                // Moved every update so the VFX tracks the player.
                vfx.transform.position = m_character.transform.position;
            }

            GracePeriodManager.drainGracePeriod(this, dt);
            if (!GracePeriodManager.inGracePeriod()) {
                // With a rate of 0.5 per unit, an excess of 20 and dt 0.1, each update costs 0.1 ×
                // 0.5 × 20 = 1 energy.
                PlayerPatch.ExpendEnergy(player, dt * getCostPerSecond(player));
            }
        }

        public static float getCostPerSecond(Player player)
        {
            float costPerWeight = ConfigLoader.getFloat("energyCost_runemagic_passive_Decumberance");
            float weightDiff = getAmountAboveMaxWeight(player);
            return costPerWeight * weightDiff;
        }

        public static float getAmountAboveMaxWeight(Player player)
        {
            float maxCarryWeight = GetMaxCarryWeightWithoutDecumberance(player);
            // With a load of 350 and a base limit of 300 the excess is 50; a load under the limit
            // gives 0, never a negative value.
            float extraWeight = Mathf.Max(0, player.GetInventory().GetTotalWeight() - maxCarryWeight);
            return extraWeight;
        }

        static bool CalculateCarryWeightWithoutDecumberance = false;
        private static float GetMaxCarryWeightWithoutDecumberance(Player player)
        {
            // The flag is static and shared by all instances. The finally block resets it even if
            // GetMaxCarryWeight throws, so later limit checks are not left unmodified.
            CalculateCarryWeightWithoutDecumberance = true;
            try
            {
                return player.GetMaxCarryWeight();
            }
            finally {
                CalculateCarryWeightWithoutDecumberance = false;
            }
        }

        public override void ModifyMaxCarryWeight(float baseLimit, ref float limit)
        {
            // The nested GetMaxCarryWeight call from getAmountAboveMaxWeight reaches this method
            // again. Returning early there keeps the measured limit unmodified and ends the
            // recursion.
            if (CalculateCarryWeightWithoutDecumberance) return;

            // The +1 keeps the limit strictly above the load. With a load of 350 and a limit of
            // 300, 51 is added and the limit becomes 351.
            float extraWeight = getAmountAboveMaxWeight((Player) m_character) + 1;
            limit += extraWeight;
        }

        private void endEffect()
        {
            Debug.Log("Ending Decumberance effect");

            if (vfx != null)
            {
                ZNetScene.instance.Destroy(vfx);
            }
            vfx = null;
        }

        public override void Stop()
        {
            base.Stop();
            // Stopping the effect also destroys the VFX, so none is left behind when the status
            // ends.
            endEffect();
        }
    }
}
