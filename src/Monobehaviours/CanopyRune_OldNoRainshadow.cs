/*
 * An older form of the canopy that keeps particles out of a zone and also removes rain from
 * surfaces inside it. Every two seconds checkNearbyColliders finds colliders in the sphere and
 * climbs to the object that renders them. It adds worn and held items of humanoids and sets the
 * _AddRain shader value to 0 through property blocks. Objects that leave are reset to 1 by
 * readdRainEffect unless another instance still covers them. Particles inside the zone are ended
 * each physics step in FixedUpdate. When canopyRune_forcefieldVisible is set, Awake places one
 * forcefield object per point on the zone's surface, and a coroutine shows or hides one point
 * every 0.1 s.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using ValheimMod.Monobehaviours.GUIElements;
using ValheimMod.Patches;
using ValheimMod.Setup;
using ValheimMod.Utils;
using static ValheimMod.Patches.EnvManPatch;

namespace ValheimMod.Monobehaviours
{
    public class CanopyRune_OldNoRainshadow : MonoBehaviour
    {
        private int _Wet = Shader.PropertyToID("_Wet");
        private Coroutine forcefieldCoroutine;
        int layerMask;
        public float effectRadius = 10f;
        /// <summary>
        /// Objects whose renderers this instance set to no rain. They must be restored when they
        /// leave or the rune is destroyed.
        /// </summary>
        HashSet<GameObject> modifiedObjects = new HashSet<GameObject>();
        /// <summary>
        /// Keys are the surface points from generateSurfacePoints. Values are forcefield objects,
        /// which start inactive.
        /// </summary>
        Dictionary<Vector3, GameObject> forcefields = new Dictionary<Vector3, GameObject>();
        float minGlow;
        float maxGlow;
        float minFogDissipationRadius;
        ParticleSystemForceField demisterField;
        /// <summary>
        /// One buffer is shared by every instance. Each use fills it and writes it back inside one
        /// call, so nothing carries over. It grows to hold every live particle of a system.
        /// </summary>
        static ParticleSystem.Particle[] particles = new ParticleSystem.Particle[256];
        static List<CanopyRune_OldNoRainshadow> allInstances = new List<CanopyRune_OldNoRainshadow>();
        public static HashSet<string> relevantEnvSetups = new HashSet<string>() { "SnowStorm", "WhirlWind", "Snow", "AshRain", "LightRain", "Rain" };
        /// <summary>
        /// "zinder" is culled here with no config switch.
        /// </summary>
        public static HashSet<string> relevantParticleSystems = new HashSet<string>() { "snow (1)", "snow", "ash", "zinder", "Rain", "splash spawner", "RainTest" };

        void Awake()
        {
            if (PlayerPatch.PlayerCreatingGhost)
            {
                Destroy(this);
            }

            allInstances.Add(this);
            effectRadius = ConfigLoader.getFloat("canopyRuneEffectRadius");
            minFogDissipationRadius = ConfigLoader.getFloat("canopyRune_FogMinDissipationRadius");

            demisterField = GetComponentInChildren<ParticleSystemForceField>();
            // Only colliders on these layers are found by the overlap sphere.
            this.layerMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle", "character", "character_net", "item");
            this.minGlow = ConfigLoader.getFloat("canopyRune_GlowFactorOff");
            this.maxGlow = ConfigLoader.getFloat("canopyRune_GlowFactorOn");

            // Runs the first check at once, then every two seconds.
            InvokeRepeating(nameof(checkNearbyColliders), 0f, 2f);

            if (ConfigLoader.getBool("canopyRune_forcefieldVisible"))
            {
                // Points and forcefields are built once from the position at Awake.
                this.forcefields = generateForcefields(generateSurfacePoints());
                forcefieldCoroutine = StartCoroutine(ForcefieldUpdateCoroutine());
            }
        }

        void OnDestroy()
        {
            // Restores rain on everything this instance still tracks. Objects another instance
            // covers are skipped, and this instance is excluded from that check by except.
            readdRainEffect(modifiedObjects);
            foreach (var v in forcefields.Keys)
            {
                Destroy(forcefields[v]);
            }

            if (forcefieldCoroutine != null)
            {
                StopCoroutine(forcefieldCoroutine);
            }

            allInstances.Remove(this);
        }

        void Update()
        {
            this.gameObject.GetComponentInChildren<RuneProjector>().setIntensity(Mathf.Lerp(minGlow, maxGlow, canopyActiveFactor));
            if (demisterField != null)
            {
                // Unlike CanopyRune, there is no half-metre margin here. For example, min 2,
                // radius 10 and factor 1 give 10.
                demisterField.endRange = Mathf.Lerp(minFogDissipationRadius, effectRadius, canopyActiveFactor);
            }
        }

        void FixedUpdate()
        {
            Profiler.start("CanopyRuneOld_particleDelete");
            var currentEnv = EnvMan.instance.GetCurrentEnvironment();
            // This loop variable hides the static buffer, so the buffer is reached through the
            // class name below.
            foreach (var particles in currentEnv.m_psystems)
            {
                if (relevantEnvSetups.Contains(particles.name))
                {
                    ParticleSystem[] particleSystems = particles.GetComponentsInChildren<ParticleSystem>();
                    foreach (ParticleSystem particleSystem in particleSystems)
                    {
                        if (relevantParticleSystems.Contains(particleSystem.name))
                        {
                            // SetParticles keeps only the particles written back, so all are read.
                            if (CanopyRune_OldNoRainshadow.particles.Length < particleSystem.particleCount)
                            {
                                CanopyRune_OldNoRainshadow.particles = new ParticleSystem.Particle[particleSystem.particleCount];
                            }
                            int count = particleSystem.GetParticles(CanopyRune_OldNoRainshadow.particles);
                            for (int i = 0; i < count; i++)
                            {
                                // Half the start size is the particle's radius. Particles counted
                                // in range get zero lifetime and vanish after SetParticles.
                                if (isPointInRange(CanopyRune_OldNoRainshadow.particles[i].position, CanopyRune_OldNoRainshadow.particles[i].startSize / 2f))
                                {
                                    CanopyRune_OldNoRainshadow.particles[i].remainingLifetime = 0f;
                                }
                            }
                            particleSystem.SetParticles(CanopyRune_OldNoRainshadow.particles, count);
                        }
                    }
                }
            }
            Profiler.stop("CanopyRuneOld_particleDelete");
        }

        void checkNearbyColliders()
        {
            Profiler.start("checkNearbyColliders-OverlapSphere");
            Collider[] colliders = Physics.OverlapSphere(transform.position, effectRadius, this.layerMask);
            Profiler.stop("checkNearbyColliders-OverlapSphere");
            Profiler.start("checkNearbyColliders-vfx");

            HashSet<GameObject> newObjects = new HashSet<GameObject>();
            foreach (Collider col in colliders)
            {
                // A hit collider is replaced by its nearest ancestor with a renderer, so the whole
                // visible object is changed.
                GameObject go = findRenderableParent(col.gameObject);
                newObjects.Add(go);

                if (go.GetComponent<Humanoid>() != null)
                {
                    // The humanoid's item instances become entries of their own, so their
                    // renderers also lose rain and are restored later.
                    newObjects.UnionWith(getEquipment(go.GetComponent<Humanoid>()));
                }
            }

            // One block is reused. GetPropertyBlock reloads each renderer's current values, so
            // only _AddRain is overwritten.
            MaterialPropertyBlock mpb = new MaterialPropertyBlock();
            foreach (GameObject go in newObjects)
            {
                modifiedObjects.Remove(go);
                modifiedObjects.Add(go);

                Renderer[] renderers = go.GetComponentsInChildren<Renderer>(true);
                foreach (Renderer renderer in renderers)
                {
                    renderer.GetPropertyBlock(mpb);
                    mpb.SetFloat("_AddRain", 0f);
                    renderer.SetPropertyBlock(mpb);
                }
            }

            // Objects tracked before but not found now. They are copied into a new set first
            // because Except is lazy over modifiedObjects, which ExceptWith changes next.
            HashSet<GameObject> abandonedObjects = new HashSet<GameObject>(modifiedObjects.Except(newObjects));
            readdRainEffect(abandonedObjects);
            modifiedObjects.ExceptWith(abandonedObjects);
            Profiler.stop("checkNearbyColliders-vfx");
        }

        void readdRainEffect(HashSet<GameObject> objects)
        {
            MaterialPropertyBlock mpb = new MaterialPropertyBlock();
            foreach (GameObject go in objects)
            {
                // Destroyed Unity objects compare equal to null and are skipped.
                if (go == null)
                {
                    continue;
                }

                // Only the object's pivot is tested, with zero radius.
                if (isPointInRangeOfAny(go.transform.position, this))
                {
                    continue;
                }

                Renderer[] renderers = go.GetComponentsInChildren<Renderer>(true);
                foreach (Renderer renderer in renderers)
                {
                    renderer.GetPropertyBlock(mpb);
                    mpb.SetFloat("_AddRain", 1f);
                    renderer.SetPropertyBlock(mpb);
                }
            }
        }

        List<GameObject> getEquipment(Humanoid entity)
        {
            // Harmony's Traverse reads these fields by name. The as casts yield null on a missing
            // or mistyped field, and addIfNotNull drops those.
            VisEquipment visEquipment = Traverse.Create(entity).Field("m_visEquipment").GetValue() as VisEquipment;
            List<GameObject> equipment = new List<GameObject>();
            this.addIfNotNull(equipment, Traverse.Create(visEquipment).Field("m_leftItemInstance").GetValue() as GameObject);
            this.addIfNotNull(equipment, Traverse.Create(visEquipment).Field("m_rightItemInstance").GetValue() as GameObject);
            this.addIfNotNull(equipment, Traverse.Create(visEquipment).Field("m_helmetItemInstance").GetValue() as GameObject);
            this.addIfNotNull(equipment, Traverse.Create(visEquipment).Field("m_leftBackItemInstance").GetValue() as GameObject);
            this.addIfNotNull(equipment, Traverse.Create(visEquipment).Field("m_rightBackItemInstance").GetValue() as GameObject);
            this.addIfNotNull(equipment, Traverse.Create(visEquipment).Field("m_chestItemInstances").GetValue() as List<GameObject>);
            this.addIfNotNull(equipment, Traverse.Create(visEquipment).Field("m_legItemInstances").GetValue() as List<GameObject>);
            this.addIfNotNull(equipment, Traverse.Create(visEquipment).Field("m_shoulderItemInstances").GetValue() as List<GameObject>);
            this.addIfNotNull(equipment, Traverse.Create(visEquipment).Field("m_utilityItemInstances").GetValue() as List<GameObject>);
            return equipment;
        }
        /// <summary>
        /// Adds one item, skipping null.
        /// </summary>
        void addIfNotNull<T>(List<T> list, T obj)
        {
            if (obj != null)
            {
                list.Add(obj);
            }
        }
        /// <summary>
        /// Chosen over the single-item overload when a List&lt;T&gt; is passed. Adds all of the
        /// list's items, or nothing when the list is null.
        /// </summary>
        void addIfNotNull<T>(List<T> list, List<T> toAdd)
        {
            if (toAdd != null)
            {
                list.AddRange(toAdd);
            }
        }

        /// <summary>
        /// Climbs one parent at a time until the object or its children hold a Renderer. At the
        /// root it stops and returns the root even without one.
        /// </summary>
        GameObject findRenderableParent(GameObject obj)
        {
            while (obj.GetComponentInChildren<Renderer>() == null && obj.transform.root != obj.transform)
            {
                obj = obj.transform.parent.gameObject;
            }
            return obj;
        }

        /// <summary>
        /// The same three stages as CanopyRune.isPointInRange. For example, with radius 10 at the
        /// origin and pointRadius 1, (0,0,10.5) passes the box and then the sphere, because 10.5²
        /// &lt; 11².
        /// </summary>
        public bool isPointInRange(Vector3 location, float pointRadius = 0f)
        {
            if (location.y - pointRadius > transform.position.y + effectRadius ||
                location.x + pointRadius < transform.position.x - effectRadius ||
                location.x - pointRadius > transform.position.x + effectRadius ||
                location.z + pointRadius < transform.position.z - effectRadius ||
                location.z - pointRadius > transform.position.z + effectRadius)
            {
                return false;
            }
            bool canopyInRange = (location - transform.position).sqrMagnitude < (effectRadius + pointRadius) * (effectRadius + pointRadius);
            if (canopyInRange)
            {
                return true;
            }
            bool thingBelowCanopy = location.y <= transform.position.y && Utils.Utils.DistanceXZ(location, transform.position) < effectRadius;
            return thingBelowCanopy;
        }

        public static bool isPointInRangeOfAny(Vector3 location, CanopyRune_OldNoRainshadow except = null)
        {
            foreach (CanopyRune_OldNoRainshadow rune in allInstances)
            {
                if (rune != except && rune != null && rune.isPointInRange(location))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Checks one point per 0.1 s wait and pauses 0.1 s after each sweep. For example, 32
        /// points take about 3.3 s per full sweep. Points are re-read from the keys each sweep.
        /// </summary>
        IEnumerator ForcefieldUpdateCoroutine()
        {
            while (true)
            {
                List<Vector3> points = new List<Vector3>(forcefields.Keys);
                int checksPerFrame = 1;

                for (int i = 0; i < points.Count; i += checksPerFrame)
                {
                    for (int j = 0; j < checksPerFrame; j++)
                    {
                        if (i >= points.Count) break;

                        Vector3 point = points[i];
                        // All patches hide when the weather is neither wet nor using a listed
                        // particle holder.
                        if (!EnvMan.instance.IsWet() && !doesEnvironmentNeedCanopy())
                        {
                            forcefields[point].SetActive(false);
                            continue;
                        }
                        // Points inside another rune's zone stay hidden, so overlapping zones show
                        // no inner walls.
                        if (isPointInRangeOfAny(point, this))
                        {
                            forcefields[point].SetActive(false);
                            continue;
                        }
                        // Patches also stay hidden where Cover.IsUnderRoof reports a roof over the
                        // point.
                        if (Cover.IsUnderRoof(point))
                        {
                            forcefields[point].SetActive(false);
                            continue;
                        }
                        
                        forcefields[point].SetActive(true);
                    }
                    yield return new WaitForSeconds(0.1f);
                }
                yield return new WaitForSeconds(0.1f);
            }
        }

        /// <summary>
        /// Returns true when any particle holder of the current environment has a name in
        /// relevantEnvSetups.
        /// </summary>
        private bool doesEnvironmentNeedCanopy()
        {
            var currentEnv = EnvMan.instance.GetCurrentEnvironment();
            foreach (var particles in currentEnv.m_psystems)
            {
                if (relevantEnvSetups.Contains(particles.name))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Points on a sphere of radius effectRadius. (1,0,0) is tilted about z by the roll angle,
        /// then turned about y by the yaw angle. For example, with 4 up and 8 around, roll takes 0,
        /// 45, 90 and 135 degrees and yaw takes steps of 45. Roll 0 lies on the horizon and roll 90
        /// points straight up. The HashSet keeps one copy of points that compare equal.
        /// </summary>
        HashSet<Vector3> generateSurfacePoints()
        {
            HashSet<Vector3> points = new HashSet<Vector3>();
            
            int forceSegmentsAround = ConfigLoader.getInt("canopyRune_forceSegmentsAround");
            int forceSegmentsUp = ConfigLoader.getInt("canopyRune_forceSegmentsUp");
            for (int j = 0; j < forceSegmentsUp; j++)
            {
                for (int i = 0; i < forceSegmentsAround; i++)
                {
                    float yawAngle = 360f / forceSegmentsAround * i;
                    float rollAngle = 180f / (forceSegmentsUp) * j;

                    Vector3 direction = new Vector3(1f, 0f, 0f);
                    direction = Quaternion.Euler(0f, 0f, rollAngle) * direction;
                    direction = Quaternion.Euler(0f, yawAngle, 0f) * direction;

                    Vector3 point = transform.position + direction * effectRadius;
                    points.Add(point);
                }
            }

            return points;
        }

        /// <summary>
        /// Each point gets a ForcefieldImpact at the rune's centre, turned to face the point and
        /// scaled by effectRadius. It stays inactive until the coroutine enables it. Keys come from
        /// a set, so Add never meets a duplicate.
        /// </summary>
        Dictionary<Vector3, GameObject> generateForcefields(HashSet<Vector3> points)
        {
            Dictionary<Vector3, GameObject> forcefields = new Dictionary<Vector3, GameObject>();
            foreach (Vector3 point in points)
            {
                Vector3 directionVector = (point - transform.position).normalized;
                GameObject forcefield = GameObject.Instantiate(
                    AssetLoader.GetPrefabFromAssetBundle("ForcefieldImpact"), 
                    transform.position, 
                    Quaternion.LookRotation(directionVector, Vector3.up)
                );
                forcefield.transform.localScale = new Vector3(effectRadius, effectRadius, effectRadius);
                forcefield.SetActive(false);
                forcefields.Add(point, forcefield);
            }

            return forcefields;
        }
    }
}
