/*
 * Raises a player-placed rock out of the ground over time. PostZNetViewAwake marks the rock's ZDO
 * for animation when it is created during player placement. If the mark is set, Start drops the
 * rock by its full height, builds a blocker and a list of dust points. Update then moves the rock
 * back up at Speed units per second while spawning dust on the terrain around it a few points per
 * frame. When the rise ends the mark is cleared and the component removes what it added, then
 * itself.
 */
using System.Collections.Generic;
using ValheimMod.Monobehaviours;
using ValheimMod.Patches;
using HarmonyLib;
using System;
using UnityEngine;
using System.Linq;

namespace ValheimMod {
    class RockAnimator : MonoBehaviour, ZNetViewHook {
        /// <summary>
        /// World units per second, so the rise takes as many seconds as the rock is tall.
        /// </summary>
        private const float Speed = 1.0f;

        private const string ShouldAnimateKey = "shouldAnimate";
        private const string PlayerPlacedKey = "placedByPlayer";

        private ZNetView netView;

        private Vector3 targetPosition;
        private Vector3 initialPosition;
        private float distance;
        private float initialTime;
        private float timeToHitTarget;

        private GameObject runeBlocker;

        private GameObject vfxPrefab;

        private Rigidbody addedBody;

        int solidLayerMask;
        int terrainLayerMask;

        private void Awake() {            
            // Piece is removed from rocks created while zones spawn or while loaded objects
            // change.
            if (ZoneSystemPatch.ZoneSpawning || ZNetScenePatch.ChangingLoadedObjects) {
                Destroy(GetComponent<Piece>());
            }
        }

        private void Start() {
            // netView must already be set by PostZNetViewAwake; without the ZDO flag the component
            // removes itself and the rock stays where it is.
            if (!shouldAnimate()) {
                Destroy(this);
                return;
            }

            vfxPrefab = AssetLoader.GetPrefabFromAssetBundle("vfx_DustCloud");
            vfxPrefab.GetComponent<TimedDestruction>().m_triggerOnAwake = false;

            solidLayerMask = LayerMask.GetMask("static_solid");
            terrainLayerMask = LayerMask.GetMask("terrain");

            targetPosition = gameObject.transform.position;
            var renderer = gameObject.getComponentInChildrenAll<Renderer>();
            var bounds = renderer.bounds;
            // The start point is one full bounds height (twice extents.y) below the placed
            // position, e.g. a 3-unit-tall rock starts 3 units lower and takes 3 seconds to rise.
            initialPosition = targetPosition - Vector3.up * bounds.extents.y * 2f;

            runeBlocker = new GameObject();
            runeBlocker.transform.position = targetPosition;
            var blocker = runeBlocker.AddComponent<RuneProjectorBlocker>();
            // The blocker object sits at the final position until the rise ends or this component
            // is destroyed.
            blocker.radius = 3f;

            distance = (targetPosition - initialPosition).magnitude;
            timeToHitTarget = distance / Speed;
            initialTime = Time.time;

            Destroy(GetComponent<Piece>());

            calculateVFXPositions();

            gameObject.transform.position = initialPosition;
            // A kinematic, fully frozen rigidbody is added only when none exists, and only that
            // added one is destroyed at the end.
            if (GetComponent<Rigidbody>() == null) {
                addedBody = gameObject.AddComponent<Rigidbody>();
                addedBody.mass = 1f;
                addedBody.useGravity = false;
                addedBody.drag = 0f;
                addedBody.angularDrag = 0f;
                addedBody.isKinematic = true;
                addedBody.collisionDetectionMode = CollisionDetectionMode.Discrete;
                addedBody.constraints = RigidbodyConstraints.FreezeAll;
            }
        }

        private bool shouldAnimate() {
            return netView.GetZDO().GetBool(ShouldAnimateKey, false);
        }

        public void PostZNetViewAwake(ZNetView view) {
            netView = GetComponent<ZNetView>();
            // The flags are stored in the ZDO that Start and Update read, so only rocks created
            // during a placement animate.
            if (PlayerPatch.PlayerPlacing) {
                netView.GetZDO().Set(ShouldAnimateKey, true);
                netView.GetZDO().Set(PlayerPlacedKey, true);
            }
        }

        List<Vector2> vfxPoints;
        private void calculateVFXPositions() {
            var renderer = gameObject.getComponentInChildrenAll<Renderer>();
            var bounds = renderer.bounds;
            var extents = bounds.extents;
            // Spacing is half the smaller horizontal extent, capped at 3: extents (4, 2, 6) give
            // min(2, 3) = 2 over an 8 by 12 footprint.
            float vfxRadius = Math.Min(extents.x / 2, extents.z / 2);
            vfxRadius = Math.Min(vfxRadius, 3f);
            var sampler = new PoissonDiscSampler(extents.x * 2, extents.z * 2, vfxRadius, int.MaxValue);

            vfxPoints = sampler.getSamples();
            // The sampler's list starts at the footprint centre, so reversing it lets
            // setupVFXPartial take points from the end in generation order, centre first.
            vfxPoints.Reverse();
        }

        private void setupVFXPartial() {
            // At most five points are used per frame, spreading raycasts and spawns over several
            // frames; once the list is empty this does nothing.
            int numVFXToAdd = Math.Min(vfxPoints.Count, 5);
            var toAdd = vfxPoints.GetRange(vfxPoints.Count - numVFXToAdd, numVFXToAdd);
            vfxPoints.RemoveRange(vfxPoints.Count - numVFXToAdd, numVFXToAdd);

            foreach (var point in toAdd) {
                // Sample offsets are relative to the footprint centre; rays start 1000 units above
                // the target and reach 2000 units down.
                Vector3 sphereLocation = targetPosition + new Vector3(point.x, 1000, point.y);
                RaycastHit objInfo;
                RaycastHit groundInfo;

                // Dust is placed only where the first static_solid hit from above belongs to this
                // rock, and then on the terrain beneath that point.
                if (Physics.Raycast(sphereLocation, Vector3.down, out objInfo, 2000f, solidLayerMask) &&
                  objInfo.collider &&
                    ValheimMod.isChild(gameObject.transform, objInfo.collider.gameObject.transform)) {

                    if (Physics.Raycast(sphereLocation, Vector3.down, out groundInfo, 2000f, terrainLayerMask) &&
                        groundInfo.collider) {

                        var rotation = UnityEngine.Random.rotation;
                        GameObject constructed = Instantiate(vfxPrefab, groundInfo.point, rotation);
                        // Each cloud destroys itself 10 seconds after the rock is due to arrive.
                        constructed.GetComponent<TimedDestruction>().Trigger(timeToHitTarget + 10f);
                        constructedVFX.Add(constructed);
                    }
                }
            }
        }

        List<GameObject> constructedVFX = new List<GameObject>();

        private void Update() {
            setupVFXPartial();

            float timeElapsed = Time.time - initialTime;
            // Clamped so the rock never passes the target even when a frame overshoots.
            float lerpT = Mathf.Clamp(timeElapsed / timeToHitTarget, 0f, 1f);
            gameObject.transform.position = Vector3.Lerp(initialPosition, targetPosition, lerpT);

            // Disable dust when we're about to hit
            if (timeToHitTarget - timeElapsed < 2.5) {
                foreach (var constructed in constructedVFX) {
                    if (constructed == null) {
                        continue;
                    }

                    var particleSystems = constructed.GetComponentsInChildren<ParticleSystem>();
                    foreach (var particleSystem in particleSystems) {
                        if (particleSystem == null) {
                            continue;
                        }
                        particleSystem.Stop();
                    }
                }

                constructedVFX.Clear();
            }

            if (lerpT >= 1) {
                if (netView != null) {
                    // Clearing the flag keeps the rock from rising again the next time its object
                    // is created.
                    netView.GetZDO().Set(ShouldAnimateKey, false);
                }

                Debug.Log("Destroying rockAnimator");
                if (addedBody != null) {
                    Destroy(addedBody);
                }
                Destroy(runeBlocker);
                Destroy(this);
            }
        }

        private void OnDestroy() {
            // A rock unloaded before its rise ends takes its blocker with it.
            if (runeBlocker != null) {
                Destroy(runeBlocker);
            }
        }
    }
}
