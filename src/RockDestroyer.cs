using HarmonyLib;
using UnityEngine;
using System.Collections.Generic;
using ValheimMod.Patches;
using System;
using System.Linq;
using ValheimMod.Monobehaviours;
using static MessageHud;

namespace ValheimMod
{
    //behaviour for the RockDestroyer prefab. should only be present on the RockDestroyer i.e the effect for the Rune of Hewing
    internal class RockDestroyer : MonoBehaviour
    {
        public float delay = 0;
        public float effectRadius = 0;
        private float timeSinceSpawn = 0;

        public float intensityAtMax = 1f;

        private RuneProjector projector;
        private ZNetView netView;
        private bool isManual;

        private static bool CreatingManualDestroyer = false;

        /// <summary>
        /// Awake runs inside AddComponent, so the static flag must be set before it and cleared
        /// after; isManual is captured in Awake from the flag's value at that moment.
        /// </summary>
        public static RockDestroyer create()
        {
            CreatingManualDestroyer = true;
            GameObject rockDestroyerObject = new GameObject("RockDestroyerObj");
            RockDestroyer rockDestroyer = rockDestroyerObject.AddComponent<RockDestroyer>();
            CreatingManualDestroyer = false;
            return rockDestroyer;
        }
        void Awake()
        {
            //get a reference to the parent runeProjector object that should have spawned with this component
            projector = GetComponent<RuneProjector>();
            netView = GetComponent<ZNetView>();
            // Snapshot the flag here, since it is reset as soon as AddComponent returns.
            isManual = CreatingManualDestroyer;
            //If the delay to scale time is 0 i.e we are being directly spawned already fully effectual
            // OR we are being spawned from an existing projector (via ghost creation), we can delete the mesh we would have spawned with
            if ((delay == 0 && !PlayerPatch.PlayerCreatingGhost) || isManual)
            {
                // Destroy is deferred to the end of the frame, so the renderer still exists for
                // the rest of this Awake call.
                Destroy(GetComponentInChildren<MeshRenderer>());
                //If we are being replaced by an existing projector effect, we don't need to scale it either
                projector = null;
            }

        }
        void Update()
        {
            // Increment timer
            timeSinceSpawn += Time.deltaTime;

            //Manually created destroyers are driven by explicit calls, not by this update loop
            if (isManual)
            {
                // The timer still advances for manual destroyers, but nothing else in Update
                // applies to them.
                return;
            }
            if (projector != null) { 
                // With delay 0 the ratio is infinite or NaN, but Awake always clears projector
                // when delay is 0 unless a ghost is being created. Example: delay 2 and 1 second
                // elapsed lerps halfway from 1 to intensityAtMax.
                projector.setIntensity(Mathf.Lerp(1, intensityAtMax, timeSinceSpawn/delay));
            }

            //We must be on the server to destroy rock/edit terrain, and we should only be doing anything if the effect radius is set.
            if (netView != null && netView.IsOwner() && effectRadius > 0 && timeSinceSpawn > delay)
            {
                // This runs on every frame past the delay until destroyRockAOE removes the object;
                // while hulls keep being found, each frame also schedules another delayed pass.
                destroyRockAOE(effectRadius);
            }
            //If no radius is set for the destroyer, no need to wait on the delay, just remove it
            else if (effectRadius == 0)
            {
                // A destroyer that is not owned but has a radius is left alone here and waits for
                // its owner to remove it.
                ZNetScene.instance.Destroy(this.gameObject);
            }
        }
        //Damages all stone in a radius
        public void destroyRockAOE(float radius)
        {
            // The sphere query includes character, piece and vehicle layers, so the blunt pass
            // below can reach creatures and buildings as well as rock.
            int layerMask = LayerMask.GetMask(new string[]
            {
                "Default",
                "static_solid",
                "Default_small",
                "piece",
                "piece_nonsolid",
                "character",
                "character_net",
                "character_ghost",
                "hitbox",
                "character_noenv",
                "vehicle"
            });
            // These colliders are reused for the small-radius pickaxe pass once the hull check
            // finds nothing.
            Collider[] colliders = Physics.OverlapSphere(transform.position, radius, layerMask);

            //Hit only hulls first. Only do non-hull damage if there were no hulls destroyed
            int hullsDestroyed = 0;
            foreach (Collider collider in colliders)
            {
                // Assumes every collider resolves to a hit object; a null result would throw on
                // GetComponent.
                GameObject hitObject = Projectile.FindHitObject(collider);
                var destructible = hitObject.GetComponent<IDestructible>();
                if (hasDestructibleHull(destructible))
                {
                    ((Destructible)destructible).GetComponent<ZNetView>().ClaimOwnership();
                    ((Destructible)destructible).DestroyNow();
                    // Ownership is claimed first because only the owner may remove a networked
                    // object.
                    hullsDestroyed++;
                }
            }
            //It takes two hits to destroy a boulder. Schedule a second effect to destroy the other half.
            if (hullsDestroyed > 0)
            {
                UnityEngine.Debug.Log($"Destroyed {hullsDestroyed} hulls, scheduling second hit");
                var timer = new DelayedExecutor(this);
                // The delayed call queries the sphere again from scratch, so it also picks up any
                // halves spawned by the destroyed hulls.
                timer.DelayExecute(0.1f, x => { destroyRockAOE(radius); }); //Do the second hit 0.1 seconds later
                // The early return skips removing this object, so it stays alive until a pass
                // finds no hulls.
                return; //Don't destroy anything else
            }

            //Deal pickaxe damage with a small radius, and blunt damage with a bit more radius
            var pickaxeDamage = new HitData.DamageTypes();
            pickaxeDamage.m_pickaxe = 100;
            this.hitColliders(colliders, pickaxeDamage);
            var bluntDamage = new HitData.DamageTypes();
            bluntDamage.m_blunt = 10;
            // Blunt damage uses twice the radius, e.g. a radius of 3 gives a 6 m blunt sphere
            // around the 3 m pickaxe sphere.
            this.hitColliders(Physics.OverlapSphere(transform.position, radius*2, layerMask), bluntDamage);
            // Only reached once a pass finds no hulls, so one destroyer can run several hull
            // passes before it is removed.
            ZNetScene.instance.Destroy(this.gameObject);
        }
        private void hitColliders(Collider[] colliders, HitData.DamageTypes damage)
        {
            //Keep track of the objects we have hit to avoid double damage where multiple colliders are attached to a single object (i.e. meadows cave entrance)
            HashSet<GameObject> objsHit = new HashSet<GameObject>();

            foreach (Collider collider in colliders)
            {
                GameObject hitObject = Projectile.FindHitObject(collider);
                // Fractured boulder pieces and MineRock5 parts are exempt from the duplicate
                // check, so each of their colliders takes a separate hit.
                if (!objsHit.Contains(hitObject) || (hitObject.name.Contains("_frac") || hitObject.name.Contains("___MineRock5")))
                {
                    objsHit.Add(hitObject);

                    // For mesh colliders the code uses the bounds point instead of ClosestPoint.
                    Vector3 point = ((collider is MeshCollider) ? collider.ClosestPointOnBounds(this.transform.position) : collider.ClosestPoint(transform.position));

                    var destructible = hitObject.GetComponent<IDestructible>();
                    if (destructible != null)
                    {
                        Vector3 dirFromTarg = (point - this.transform.position).normalized;
                        // Objects immune to every damage type in this hit are skipped, so no hit
                        // is sent that could not affect them.
                        if (RockDestroyer.willBeDamagedBy(hitObject, damage))
                        {
                            var hitdata = new HitData();
                            hitdata.m_damage = damage;
                            // A tool tier of 10 is set so that tier requirements do not block the
                            // hit.
                            hitdata.m_toolTier = 10;
                            hitdata.m_point = point;
                            hitdata.m_dir = dirFromTarg;
                            hitdata.m_skill = Skills.SkillType.None;
                            hitdata.m_hitCollider = collider;

                            destructible.Damage(hitdata);
                        }
                    }
                }
            }
        }

        //Schedule the boulder to use the DestroyRockWithRaycast function after a brief delay
        //(Used by a Destructible's onDestroyed spawning another RockDestroyer as an extra hit)
        public void destroyRockWithRaycastDelayed(Vector3 pos, Vector3 dir, int layerMask)
        {
            // The DelayedExecutor is attached to this object; removing the object before 0.1 s
            // passes may stop the second hit.
            var timer = new DelayedExecutor(this);
            timer.DelayExecute(0.1f, x => { destroyRockWithRaycast(pos, dir, layerMask); }); //Do the second hit 0.1 seconds later
        }
        public void destroyRockWithRaycast(Vector3 pos, Vector3 dir, int layerMask, bool onlyHull = false)
        {
            // Hits on colliders with a rigidbody are ignored, so loose physics objects along the
            // ray are never targeted.
            if (Physics.Raycast(pos, dir, out RaycastHit hitinfo, 50f, layerMask) && (bool)hitinfo.collider && !hitinfo.collider.attachedRigidbody)
            {
                Vector3 terrainHitLocation = hitinfo.point;
                IDestructible component = hitinfo.collider.GetComponentInParent<IDestructible>();

                UnityEngine.Debug.Log("hitinfo " + hitinfo.collider.gameObject.name);
                //If there was nothing destructible found, we hit terrain, so don't do anything
                if (component == null)
                {
                    ZNetScene.instance.Destroy(this.gameObject);
                    return;
                }
                //The hull is the main part that must be destroyed. If this got a hull entity, destroy it and spawn a second RockDestroyer for the remaining half.
                if (hasDestructibleHull(component))
                {
                    //claim ownership of the boulder to bypass only-server-may-remove-boulders-protection
                    ((Destructible)component).GetComponent<ZNetView>().ClaimOwnership();
                    ((Destructible)component).DestroyNow();
                    //Skip this if OnlyHull is set, because the caller is managing spawning another RockDestroyer
                    if (!onlyHull)
                    {
                        UnityEngine.Debug.Log("Destroyed hull, scheduling second hit");
                        // The hull branch returns without removing this object; the delayed call
                        // removes it once it finishes its own raycast.
                        destroyRockWithRaycastDelayed(pos, dir, layerMask);
                    }
                    return;
                }
                //If there was an unhandled destructible, do a full hit
                else if (!onlyHull)
                {
                    var hitdata = new HitData();
                    hitdata.m_damage = new HitData.DamageTypes();
                    hitdata.m_damage.m_pickaxe = 1000;
                    hitdata.m_toolTier = 10;
                    hitdata.m_point = terrainHitLocation;
                    // The hit direction comes from the local camera, not from dir, so this expects
                    // to run on a client with a camera.
                    hitdata.m_dir = GameCamera.instance.transform.forward;
                    hitdata.m_skill = Skills.SkillType.None;
                    hitdata.m_hitCollider = hitinfo.collider;
                    component.Damage(hitdata);
                }
            }
            else
            {
                UnityEngine.Debug.LogError("destroyRockWithRaycast didn't hit a valid target!");
            }
            // Reached after a full hit on a non-hull, after an onlyHull call that found no hull,
            // or after a missed ray.
            ZNetScene.instance.Destroy(this.gameObject);
        }

        /// <summary>
        /// Removes the target outright rather than damaging it, so no loot or fragments come out of
        /// this path.
        /// </summary>
        public void deleteRockWithRaycast(Vector3 pos, Vector3 dir, int layerMask)
        {
            if (Physics.Raycast(pos, dir, out RaycastHit hitinfo, 50f, layerMask) && (bool)hitinfo.collider && !hitinfo.collider.attachedRigidbody)
            {
                Vector3 terrainHitLocation = hitinfo.point;
                IDestructible component = hitinfo.collider.GetComponentInParent<IDestructible>();

                UnityEngine.Debug.Log("hitinfo " + hitinfo.collider.gameObject.name);
                
                //If there was nothing destructible found, we hit terrain, so don't do anything
                //claim ownership first to bypass protection
                if (component is Destructible)
                {
                    Destructible destructible = (Destructible)component;
                    destructible.GetComponent<ZNetView>().ClaimOwnership();
                    // Clearing the spawn prefab means the second half and any drops it would
                    // create never appear.
                    destructible.m_spawnWhenDestroyed = null; //ensure second half to be destoryed does not spawn
                    destructible.DestroyNow();
                }
                else if (component is MineRock5)
                {
                    MineRock5 mineRock = (MineRock5)component;
                    mineRock.GetComponent<ZNetView>().ClaimOwnership();
                    ZNetScene.instance.Destroy(mineRock.gameObject);
                }
            }
            else
            {
                UnityEngine.Debug.LogError("deleteRockWithRaycast didn't hit a valid target!");
            }
            ZNetScene.instance.Destroy(this.gameObject);
        }

        public static bool hasDestructibleHull(GameObject obj)
        {
            IDestructible component = obj.GetComponentInParent<IDestructible>();
            if (component != null)
            {
                return hasDestructibleHull(component);
            }
            else
            {
                return false;
            }
        }

        // I added a tag to boulder halves when they are being dropped ("_frac"), which I can check for
        private static bool hasDestructibleHull(IDestructible obj)
        {
            if (obj is Destructible)
            {
                Destructible destructible = (Destructible)obj;
                // A hull here has exactly 1 health and a spawn prefab whose name contains "_frac".
                return destructible.m_health == 1 && destructible.m_spawnWhenDestroyed != null && destructible.m_spawnWhenDestroyed.name.Contains("_frac");
            }
            else
            {
                return false;
            }
        }

        //check whether the object is stone, i.e. only vulnerable to pickaxe damage
        public static bool isDestructibleStone(GameObject obj)
        {
            IDestructible component = obj.GetComponentInParent<IDestructible>();
            HitData.DamageModifiers damageResistances = new HitData.DamageModifiers();
            if (component is Destructible)
            {
                Destructible destructible = (Destructible)component;
                damageResistances = destructible.m_damages;
            }
            else if (component is MineRock5)
            {
                MineRock5 mineRock = (MineRock5)component;
                damageResistances = mineRock.m_damageModifiers;
            }
            // When there is no Destructible or MineRock5, default modifiers are used, which are
            // not Immune, so the result is false.
            return
                damageResistances.m_pickaxe != HitData.DamageModifier.Immune &&
                damageResistances.m_blunt == HitData.DamageModifier.Immune &&
                damageResistances.m_chop == HitData.DamageModifier.Immune &&
                damageResistances.m_fire == HitData.DamageModifier.Immune &&
                damageResistances.m_frost == HitData.DamageModifier.Immune &&
                damageResistances.m_pierce == HitData.DamageModifier.Immune &&
                damageResistances.m_poison == HitData.DamageModifier.Immune &&
                damageResistances.m_slash == HitData.DamageModifier.Immune &&
                damageResistances.m_spirit == HitData.DamageModifier.Immune;
        }

        //check the object that will be hit's weaknesses and immunities to determine if it could be damaged (and so should count as a valid hit)
        public static bool willBeDamagedBy(GameObject obj, HitData.DamageTypes damage)
        {
            IDestructible component = obj.GetComponentInParent<IDestructible>();
            HitData.DamageModifiers damageResistances = new HitData.DamageModifiers();
            if (component is Destructible)
            {
                Destructible destructible = (Destructible)component;
                damageResistances = destructible.m_damages;
            }
            else if (component is MineRock5)
            {
                MineRock5 mineRock = (MineRock5)component;
                damageResistances = mineRock.m_damageModifiers;
            }
            else if (component is Character)
            {
                Character character = (Character)component;
                damageResistances = character.m_damageModifiers;
            }
            else if (component is WearNTear)
            {
                WearNTear wearNTear = (WearNTear)component;
                damageResistances = wearNTear.m_damages;
            }

            // Returns true when at least one nonzero damage type is not Immune on the target.
            // Unknown component types fall back to defaults and count as damageable.
            return
                (damageResistances.m_blunt != HitData.DamageModifier.Immune && damage.m_blunt > 0) ||
                (damageResistances.m_chop != HitData.DamageModifier.Immune && damage.m_chop > 0) ||
                (damageResistances.m_fire != HitData.DamageModifier.Immune && damage.m_fire > 0) ||
                (damageResistances.m_frost != HitData.DamageModifier.Immune && damage.m_frost > 0) ||
                (damageResistances.m_lightning != HitData.DamageModifier.Immune && damage.m_lightning > 0) ||
                (damageResistances.m_pickaxe != HitData.DamageModifier.Immune && damage.m_pickaxe > 0) ||
                (damageResistances.m_pierce != HitData.DamageModifier.Immune && damage.m_pierce > 0) ||
                (damageResistances.m_poison != HitData.DamageModifier.Immune && damage.m_poison > 0) ||
                (damageResistances.m_slash != HitData.DamageModifier.Immune && damage.m_slash > 0) ||
                (damageResistances.m_spirit != HitData.DamageModifier.Immune && damage.m_spirit > 0);
        }

    }
}
