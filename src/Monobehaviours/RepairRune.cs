/*
 * Heals damaged building pieces within a horizontal radius of the rune and shows particle effects
 * on them while they are being repaired. A coroutine walks the game's list of WearNTear instances
 * a few per frame. For each piece it adds or removes an entry in particleSystems, the map of
 * pieces this rune is repairing. Update heals every mapped piece whose network object this client
 * owns, drops destroyed ones, and fades the projector glow up while the map is non-empty and down
 * when it is empty. A static list of live runes lets a rune skip pieces that another rune already
 * holds.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using HarmonyLib;
using ValheimMod.Setup;

namespace ValheimMod.Monobehaviours
{
    // Over a few frames at a time, this rune will search for WearNTear items and heal them.  Done via polling, rather than OnTriggerEnter, because that's not how the structures work,
    // we can't be sure how long they'll stay there, and it makes it easier to detect config changes.
    class RepairRune : MonoBehaviour
    {
        /// <summary>
        /// Every live rune; managedByAnother scans these so that a piece already in another rune's
        /// map is skipped.
        /// </summary>
        private static List<RepairRune> allRunes = new List<RepairRune>();
        public float effectRadius;
        /// <summary>
        /// Most pieces checked in one frame before the coroutine yields.
        /// </summary>
        private int checksPerFrame;

        /// <summary>
        /// Keys are the pieces being repaired, and values are the effect objects made for each
        /// piece's meshes. The key set drives healing in Update and the glow fade.
        /// </summary>
        private Dictionary<WearNTear, List<GameObject>> particleSystems = new Dictionary<WearNTear, List<GameObject>>();

        public float healRate;
        Coroutine repairLoop;
        private GameObject vfxPrefab;
        private float minGlow;
        private float maxGlow;
        /// <summary>
        /// Seconds for a full fade between minGlow and maxGlow.
        /// </summary>
        private float glowChangeTime;
        /// <summary>
        /// Ranges from 0 to 1 and interpolates between minGlow and maxGlow.
        /// </summary>
        private float currentGlowFactor;

        void Awake()
        {
            // While the player is creating a ghost, the component removes itself before it reads
            // config or starts the loop.
            if(PlayerPatch.PlayerCreatingGhost)
            {
                Destroy(this);
                return;
            }
            this.minGlow = ConfigLoader.getFloat("RepairRune_GlowFactorOff");
            this.maxGlow = ConfigLoader.getFloat("RepairRune_GlowFactorOn");
            this.glowChangeTime = ConfigLoader.getFloat("RepairRune_GlowChangeTime");

            healRate = ConfigLoader.getFloat("RepairRune_HealRate");
            effectRadius = ConfigLoader.getFloat("RepairRune_EffectRadius");
            checksPerFrame = ConfigLoader.getInt("RepairRune_checksPerFrame");
            this.currentGlowFactor = 0;
            this.vfxPrefab = AssetLoader.GetPrefabFromAssetBundle("vfx_RepairRuneParticles");
            // The handle is kept so OnDestroy can stop the loop.
            repairLoop = this.StartCoroutine(this.RepairLoopCoroutine());
            allRunes.Add(this);
        }

        void OnDestroy()
        {
            allRunes.Remove(this);
            if(repairLoop != null)
            {
                this.StopCoroutine(repairLoop);
            }

            foreach(var pair in particleSystems)
            {
                foreach(var particleObject in pair.Value)
                {
                    if(particleObject != null)
                    {
                        particleObject.GetComponent<ParticleSystem>().Stop();
                    }
                    // Each effect is stopped first and destroyed ten seconds later, so particles
                    // already emitted can finish instead of vanishing.
                    Destroy(particleObject, 10);
                }
            }
        }

        private void Update()
        {
            // Destroyed keys are collected first, because teardownVFX removes entries and the
            // dictionary cannot change while it is being iterated.
            var removedItems = new HashSet<WearNTear>();
            foreach(var pair in particleSystems)
            {
                if(pair.Key == null)
                {
                    removedItems.Add(pair.Key);
                    continue;
                }
                var znet = pair.Key.gameObject.GetComponent<ZNetView>();
                // Only the owner of the piece's network object applies the change. A negative
                // damage amount heals, at healRate per second: with rate 10 and a 0.02 s frame
                // that is 0.2 health.
                if(znet != null && znet.IsValid() && znet.IsOwner() && pair.Key.GetHealthPercentage() < 1)
                {
                    pair.Key.ApplyDamage(-healRate * Time.deltaTime);
                }
            }
            foreach(var item in removedItems)
            {
                this.teardownVFX(item);
            }

            // Fade the glow in while something is being repaired, and out otherwise
            var glowChange = Time.deltaTime / this.glowChangeTime;
            if(this.particleSystems.Count() == 0)
            {
                this.currentGlowFactor = Mathf.Clamp01(this.currentGlowFactor - glowChange);
            }
            else 
            {
                this.currentGlowFactor = Mathf.Clamp01(this.currentGlowFactor + glowChange);
            }
            if(this.gameObject.GetComponentInChildren<RuneProjector>() != null)
            {
                // With minGlow 0.2, maxGlow 1 and a glow factor of 0.5 the intensity is 0.6; a
                // glowChangeTime of 2 moves the factor by 0.5 per second.
                this.gameObject.GetComponentInChildren<RuneProjector>().setIntensity(Mathf.Lerp(minGlow, maxGlow, this.currentGlowFactor));
            }
        }

        /// <summary>
        /// Returns true only when effects were added or removed, and the coroutine ends the frame
        /// on that signal. Checks run in order: dead pieces are ignored, out-of-range ones are
        /// released, pieces held by another rune are left alone, fully healed ones are released,
        /// and the rest are claimed.
        /// </summary>
        bool checkRepairs(WearNTear wear)
        {
            if(wear.m_health <= 0)
            {
                return false;
            }
            if(!isInRange(wear))
            {
                return this.teardownVFX(wear);
            }
            if(this.managedByAnother(wear))
            {
                return false;
            }
            if(wear.GetHealthPercentage() >= 1)
            {
                return this.teardownVFX(wear);
            }
            return this.setupVFX(wear);
        }

        private bool isInRange(WearNTear wear)
        {
            // Horizontal distance only; height difference is ignored.
            return Utils.DistanceXZ(wear.transform.position, this.transform.position) <= this.effectRadius;
        }

        private bool managedByAnother(WearNTear wear)
        {
            foreach(var rune in RepairRune.allRunes)
            {
                if(rune != this && rune.particleSystems.ContainsKey(wear))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Claims a piece with one effect clone for each readable, non-empty mesh under it,
        /// inactive children included. A piece with no usable mesh is still claimed with an empty
        /// list, so it is healed but shows no effects.
        /// </summary>
        private bool setupVFX(WearNTear wear)
        {
            if(this.particleSystems.ContainsKey(wear))
            {
                return false; // no changes made
            }
            var childSystems = new List<GameObject>();
            var meshes = wear.gameObject.GetComponentsInChildren<MeshFilter>(true);
            foreach(MeshFilter mesh in meshes)
            {
                if(mesh.sharedMesh == null || !mesh.sharedMesh.isReadable || mesh.sharedMesh.triangles.Length == 0)
                {
                    continue;
                }
                var clone = GameObject.Instantiate(this.vfxPrefab);
                // Parenting first and then resetting the local transform puts the effect exactly
                // on the mesh object.
                clone.transform.parent = mesh.gameObject.transform;
                clone.transform.localPosition = new Vector3(0,0,0);
                clone.transform.localRotation = Quaternion.identity;
                clone.transform.localScale = new Vector3(1,1,1);
                var shape = clone.GetComponent<ParticleSystem>().shape;
                shape.mesh = mesh.sharedMesh;
                shape.scale = mesh.gameObject.transform.lossyScale;
                shape.normalOffset = ConfigLoader.getFloat("RepairRune_ParticleVFXOffset");

                float avgScale = (shape.scale.x + shape.scale.y + shape.scale.z) / 3;
                // An offset of 0.1 on a part with lossy scale (2,2,2) becomes 0.05.
                shape.normalOffset = shape.normalOffset / avgScale; // try to scale by an amount proportionate to the parts scale, not to its own lossyScale

                // A particle system can only emit from one mesh, so we have to make a different particle system for each.
                childSystems.Add(clone);
            }
            this.particleSystems[wear] = childSystems;
            return true;
        }

        private bool teardownVFX(WearNTear wear)
        {
            if(!this.particleSystems.ContainsKey(wear))
            {
                // Returns false when the piece was not claimed, so nothing changed.
                return false;
            }
            foreach(var particleObject in this.particleSystems[wear])
            {
                if(particleObject != null)
                {
                    particleObject.GetComponent<ParticleSystem>().Stop();
                }
                Destroy(particleObject, 10);
            }
            // Removing the entry releases the claim, so another rune can take the piece.
            this.particleSystems.Remove(wear);

            return true;
        }

        /// <summary>
        /// Each pass takes a fresh instance list and checks up to checksPerFrame pieces per frame.
        /// It yields as soon as a check makes a change, so at most one setup or teardown happens
        /// per frame. After a full pass it waits half a second.
        /// </summary>
        private IEnumerator RepairLoopCoroutine()
        {
            while(true)
            {
                var instances = WearNTear.GetAllInstances();
                int listIndex = 0;
                // Count is read again on each iteration because the loop spans frames; destroyed
                // entries are skipped by the null check.
                while(listIndex < instances.Count)
                {
                    for(int repairCheckIndex = 0; repairCheckIndex < this.checksPerFrame; repairCheckIndex++)
                    {
                        if(listIndex >= instances.Count)
                        {
                            break;
                        }
                        var wear = instances[listIndex];
                        listIndex++;
                        if(wear == null)
                        {
                            continue;
                        }
                        bool changeMade = this.checkRepairs(wear);

                        if(changeMade)
                        {
                            // The for loop increments this to 1 on resuming, so the next frame
                            // runs checksPerFrame - 1 checks; with 5 per frame that is 4.
                            repairCheckIndex = 0; // reset the loop counter
                            yield return null;
                        }
                    }
                    yield return null;
                }
                yield return new WaitForSeconds(0.5f);
            }
        }

        /// <summary>
        /// Builds a new mesh with every vertex pushed out along its normal, and leaves the source
        /// mesh unchanged because Mesh.vertices returns a copy. Dividing the normal by the scale on
        /// each axis gives its direction after a non-uniform scale. Dividing each offset component
        /// by the scale makes the vertex move expansionAmount along that direction once the
        /// object's scale is applied.
        /// </summary>
        private Mesh createExpandedMesh(Mesh sharedMesh, Vector3 lossyScale, float expansionAmount)
        {
            var vertices = sharedMesh.vertices;
            var normals = sharedMesh.normals;
            for (var i = 0; i < vertices.Length; i++)
            {
                var normal = normals[i];
                var adjustedNormal = new Vector3(normal.x / lossyScale.x, normal.y / lossyScale.y, normal.z / lossyScale.z);
                var normalized = adjustedNormal.normalized;
                vertices[i].x += normalized.x * expansionAmount / lossyScale.x;
                vertices[i].y += normalized.y * expansionAmount / lossyScale.y;
                vertices[i].z += normalized.z * expansionAmount / lossyScale.z;
            }
            Mesh expandedMesh = new Mesh();
            expandedMesh.vertices = vertices;
            expandedMesh.normals = normals;
            expandedMesh.uv = sharedMesh.uv;
            expandedMesh.triangles = sharedMesh.triangles;
            return expandedMesh;
        }

        /// <summary>
        /// Repeats setupVFX's division by the average scale and returns how far past expectedOffset
        /// the most stretched axis pushes. With scale (1,1,4) and offset 0.1: the average is 2 and
        /// the relative offset 0.05, the skewed offset is (0.05,0.05,0.2), and the result is 0.1.
        /// </summary>
        private float determineMaxVFXErrorDistanceDueToScaleSkew(Vector3 lossyScale, float expectedOffset)
        {
            var averageScale = (lossyScale.x + lossyScale.y + lossyScale.z) / 3;
            var relativeDistance = expectedOffset / averageScale;
            var skewedRelativeOffset = relativeDistance * lossyScale;
            return Mathf.Max(skewedRelativeOffset.x - expectedOffset, skewedRelativeOffset.y - expectedOffset, skewedRelativeOffset.z - expectedOffset);
        }
    }
}
