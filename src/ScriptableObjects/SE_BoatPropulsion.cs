/*
 * While the player holds a ship's controls, pushes the ship toward where the camera faces on the
 * horizontal plane. On first contact the ship's backward force, sail force factor and sideways
 * damping are saved, damping is halved and network ownership is claimed. Each update then tops up
 * velocity along the look direction, biases both sail forces by how the bow lines up with it, and
 * moves a networked VFX along with the ship. Energy is charged once the shared grace period is
 * spent. Releasing the controls or stopping the effect restores the saved values and destroys the
 * VFX.
 */
using System;
using HarmonyLib;
using UnityEngine;
using ValheimMod.Monobehaviours;
using ValheimMod.Patches;
using ValheimMod.Setup;

namespace ValheimMod.ScriptableObjects
{
    [CreateAssetMenu(fileName = "SE_BoatPropulsion", menuName = "ScriptableObjects/SE_BoatPropulsion", order = 2)]
    class SE_BoatPropulsion : StatusEffect
    {
        private Ship currentShip;
        private Rigidbody shipBody;
        private float originalBackwardForce;
        private float originalSailForce;
        private float originalSideDrag;
        private GameObject vfx;

        public GameObject vfxPrefab;

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);

            Player player = m_character as Player;
            if (player != null)
            {
                // Find new boat
                if ((player.GetControlledShip() != null) && (currentShip == null))
                {
                    currentShip = player.GetControlledShip();
                    // m_body is private on Ship, so Harmony's Traverse reads it by reflection.
                    shipBody = Traverse.Create(player.GetControlledShip()).Field("m_body").GetValue() as Rigidbody;
                    originalBackwardForce = currentShip.m_backwardForce;
                    originalSailForce = currentShip.m_sailForceFactor;
                    originalSideDrag = currentShip.m_dampingSideway;
                    // Halved only after the original is saved, so endEffect restores the
                    // unmodified value.
                    currentShip.m_dampingSideway /= 2;
                    ZNetView znv = Traverse.Create(currentShip).Field("m_nview").GetValue() as ZNetView;
                    znv.ClaimOwnership();
                }
                else if ((player.GetControlledShip() == null) && (currentShip != null))
                {
                    // Leaving the controls restores the ship and removes the VFX.
                    endEffect();
                }

                if (currentShip != null)
                {
                    //// drain runestone if player not in grace period
                    GracePeriodManager.drainGracePeriod(this, dt);

                    if (!GracePeriodManager.inGracePeriod())
                    {
                        float passiveRuneEnergyCost = ConfigLoader.getFloat("energyCost_runemagic_passive_BoatPropulsion");
                        PlayerPatch.ExpendEnergy(player, dt * passiveRuneEnergyCost);
                    }

                    /// add force

                    // flat vector for direction player is facing
                    Vector3 targetDir = GameCamera.instance.transform.forward.normalized;
                    targetDir.y = 0;

                    // The flattened length is the cosine of the camera pitch, scaled by 1.3 and
                    // clamped: level gives 1, 60° gives 0.5 × 1.3 = 0.65, and straight down gives
                    // 0 along with a zero direction.
                    float strength = Mathf.Clamp01(targetDir.magnitude * 1.3f);

                    // actual direction to travel
                    targetDir = targetDir.normalized;

                    ensureMinimumVelocity(targetDir, strength);
                    addForceInLookDirection(targetDir);

                    // VFX
                    if (vfx == null)
                    {
                        vfx = UnityEngine.Object.Instantiate(vfxPrefab);
                    }

                    vfx.transform.rotation = Quaternion.LookRotation(targetDir);
                    vfx.transform.position = currentShip.transform.position + new Vector3(0, ConfigLoader.getFloat("oceanCurrentDepth"), 0);
                    // Emitter speed is the configured base plus the ship's current speed, written
                    // to the VFX's network data under the emitter's speed key.
                    float speed = ConfigLoader.getFloat("oceanCurrentRuneSpeed") + shipBody.velocity.magnitude;
                    vfx.GetComponent<ZNetView>().GetZDO().Set(LineRuneEmitter.SPEED_KEY, speed);
                }
            }
        }

        /// <summary>
        /// Adds a fixed velocity step on each update, not scaled by dt, while speed along the look
        /// direction is below oceanCurrentMinVelocity × strength; for example, a minimum of 3 and a
        /// strength of 0.65 push until 1.95.
        /// </summary>
        private void ensureMinimumVelocity(Vector3 targetDir, float strength)
        {
            float currentSpeed = Vector3.Dot(shipBody.velocity, targetDir);
            float minVelocity = ConfigLoader.getFloat("oceanCurrentMinVelocity");
            if (currentSpeed < minVelocity * strength)
            {
                shipBody.velocity += targetDir * ConfigLoader.getFloat("oceanCurrentForceFactor");
            }
        }

        /// <summary>
        /// Both forces are set from the saved originals, so repeated updates never pile up.
        /// </summary>
        private void addForceInLookDirection(Vector3 targetDir)
        {
            // 1 when the bow points where the player looks, −1 when it points the opposite way;
            // the sign flips in Back so that reversing away from the look direction gets the help.
            float yawScale = Vector3.Dot(targetDir, currentShip.transform.forward);

            if (currentShip.GetSpeedSetting() == Ship.Speed.Back)
            {
                yawScale *= -1;
            }

            // Sail Forces
            currentShip.m_backwardForce = originalBackwardForce + (yawScale * ConfigLoader.getFloat("oceanCurrentBackwardForceModifier"));
            currentShip.m_sailForceFactor = originalSailForce + (yawScale * ConfigLoader.getFloat("oceanCurrentSailForceModifier"));
        }

        /// <summary>
        /// Does nothing unless a ship is held; the VFX is a networked object, so it is removed
        /// through ZNetScene.
        /// </summary>
        private void endEffect()
        {
            float force = ConfigLoader.getFloat("oceanCurrentForceFactor");

            if (currentShip != null)
            {
                currentShip.m_backwardForce = originalBackwardForce;
                currentShip.m_sailForceFactor = originalSailForce;
                currentShip.m_dampingSideway = originalSideDrag;
                shipBody = null;
                currentShip = null;
                ZNetScene.instance.Destroy(vfx);
                vfx = null;
            }
        }

        public override void Stop()
        {
            base.Stop();
            endEffect();
        }
    }
}
