/*
 * Keeps weather particles out of a zone around this object and draws a dome for it. Awake
 * registers the instance in a static list, reads radii and glow levels from ConfigLoader and
 * spawns a forcefield prefab picked by a quality setting. OnDestroy removes both of the objects it
 * created and unregisters the instance. Each frame Update drives glow, fog clearing and forcefield
 * visibility from EnvManPatch.canopyActiveFactor, and plays or stops its own copied snow emitters
 * by player distance. It also ends live particles of the current environment that isPointInRange
 * places inside the zone. addParticlesForAll fills every instance's holder with snow emitters
 * reshaped into a shell just outside the zone.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ValheimMod.Patches;
using ValheimMod.Setup;
using static ValheimMod.Patches.EnvManPatch;

namespace ValheimMod.Monobehaviours
{
	public class CanopyRune : MonoBehaviour
	{
		/// <summary>
		/// Indexed by the canopyRune_visualQuality config value in Awake.
		/// </summary>
		public List<GameObject> forcefieldPrefab;
		GameObject forcefieldObj;
		[HideInInspector]
		public GameObject envParticlesHolder;
		public float effectRadius = 10f;
		float minGlow;
		float maxGlow;
		float minFogDissipationRadius;
		ParticleSystemForceField demisterField;
		/// <summary>
		/// One scratch buffer shared by all instances. It is filled and written back inside one
		/// loop pass and grows when a system holds more live particles.
		/// </summary>
		static ParticleSystem.Particle[] particles = new ParticleSystem.Particle[3000];
		/// <summary>
		/// Live instances used by the static helpers. Awake adds to it and OnDestroy removes from
		/// it.
		/// </summary>
		static List<CanopyRune> allInstances = new List<CanopyRune>();
		public static HashSet<string> relevantEnvSetupParticleHolders = new HashSet<string>() { "SnowStorm", "WhirlWind", "Snow", "AshRain", "LightRain", "Rain", "SlimeRain"};
		public static HashSet<string> relevantParticleSystems = new HashSet<string>() { "snow (1)", "snow", "ash", "Rain", "splash spawner", "RainTest" };
		/// <summary>
		/// Systems with these names are culled even when canopyRune_blockParticles is off.
		/// </summary>
		public static HashSet<string> alwaysBlockParticleSystems = new HashSet<string>() { "zinder" };

        void Awake()
		{
			// Returns before registering or spawning anything, so the ghost copy leaves no
			// forcefield and no holder behind.
			if (PlayerPatch.PlayerCreatingGhost)
			{
				Destroy(this);
				return;
			}

			// A separate root object, not a child of this one. Update moves it onto the rune, and
			// OnDestroy must destroy it explicitly.
			this.envParticlesHolder = new GameObject("EnvParticlesHolder");

			allInstances.Add(this);
			effectRadius = ConfigLoader.getFloat("canopyRuneEffectRadius");
			minFogDissipationRadius = ConfigLoader.getFloat("canopyRune_FogMinDissipationRadius");

			demisterField = GetComponentInChildren<ParticleSystemForceField>();
			this.minGlow = ConfigLoader.getFloat("canopyRune_GlowFactorOff");
			this.maxGlow = ConfigLoader.getFloat("canopyRune_GlowFactorOn");


			int quality = ConfigLoader.getInt("canopyRune_visualQuality");
			// For example, with three prefabs the valid values are 0 to 2, so a configured 5 falls
			// back to 1.
			if (quality < 0 || quality >= forcefieldPrefab.Count)
			{
				Debug.LogWarning($"Invalid canopy quality {quality}, defaulting to 1");
				quality = 1;
			}
			// Spawned unparented at the current position and never moved afterwards.
			this.forcefieldObj = GameObject.Instantiate<GameObject>(this.forcefieldPrefab[quality]);
			this.forcefieldObj.transform.position = transform.position;
		}

		void OnDestroy()
		{
			if (this.forcefieldObj != null)
			{
				Destroy(this.forcefieldObj);
			}
			if (this.envParticlesHolder != null)
			{
				Destroy(this.envParticlesHolder);
			}
			allInstances.Remove(this);
		}

		void Update()
		{
			// Glow is a blend of the two config levels. For example, minGlow 0.2, maxGlow 1 and a
			// factor of 0.5 give 0.6.
			this.gameObject.GetComponentInChildren<RuneProjector>().setIntensity(Mathf.Lerp(minGlow, maxGlow, EnvManPatch.canopyActiveFactor));
			if (demisterField != null)
			{
				// At full factor the fog clearing reaches half a metre past the zone. For example,
				// min 2, radius 10 and factor 0.5 give 2 + 0.5 × 8.5 = 6.25.
				demisterField.endRange = Mathf.Lerp(minFogDissipationRadius, effectRadius + 0.5f, canopyActiveFactor);
			}
			if (this.forcefieldObj != null)
			{
				this.envParticlesHolder.transform.position = transform.position;
				// The dome shows for any factor above zero, not only at full strength.
				this.forcefieldObj.SetActive(canopyActiveFactor > 0f);
			}


            if (Player.m_localPlayer != null && Utils.GetMainCamera() != null)
            {
				// In free-fly camera mode, distance is measured from the camera instead of the
				// player.
				Vector3 ourPosition = GameCamera.InFreeFly() ? Utils.GetMainCamera().transform.position : Player.m_localPlayer.transform.position;
				float distance = Utils.DistanceXZ(transform.position, ourPosition);
				// Horizontal distance only. For example, an active range of 30 and a radius of 10
				// keep the snow shell playing within 40 m.
				if (distance < ConfigLoader.getFloat("CanopyRune-weatherParticleActiveRange") + effectRadius)
				{
					setParticlesActive(true);
				}
				else
                {
					setParticlesActive(false);
				}
			}



			Profiler.start("CanopyRune_particleDelete");
			var currentEnv = EnvMan.instance.GetCurrentEnvironment();
			foreach (var particleHolder in currentEnv.m_psystems)
            {
				if (CanopyRune.relevantEnvSetupParticleHolders.Contains(particleHolder.name))
                {
					ParticleSystem[] particleSystems = particleHolder.GetComponentsInChildren<ParticleSystem>();
					foreach (ParticleSystem particleSystem in particleSystems)
					{
						// A system is culled if its name is always blocked, or if it is a relevant
						// system and blocking is enabled in config.
						if (CanopyRune.alwaysBlockParticleSystems.Contains(particleSystem.name) ||
							(ConfigLoader.getBool("canopyRune_blockParticles") && relevantParticleSystems.Contains(particleSystem.name)))
						{
							// SetParticles keeps only the particles written back, so all are read.
							if (CanopyRune.particles.Length < particleSystem.particleCount)
							{
								CanopyRune.particles = new ParticleSystem.Particle[particleSystem.particleCount];
							}
							int count = particleSystem.GetParticles(CanopyRune.particles);
							for (int i = 0; i < count; i++)
							{
								// Half the start size serves as the particle's radius, so a
								// particle that only touches the zone edge is caught.
								if (isPointInRange(CanopyRune.particles[i].position, CanopyRune.particles[i].startSize / 2f))
								{
									// A lifetime of zero makes the particle system drop the
									// particle once the buffer is written back.
									CanopyRune.particles[i].remainingLifetime = 0f;
								}
							}
							particleSystem.SetParticles(CanopyRune.particles, count);
						}
					}
				}
			}
			Profiler.stop("CanopyRune_particleDelete");
		}

		/// <summary>
		/// First a cheap box rejection: above the top, or beyond either side in x or z. There is no
		/// lower bound, so points far below still pass on. Next comes a sphere test with both radii
		/// summed, then a vertical column below the centre. For example, with the rune at the
		/// origin and radius 10, (0,-50,5) fails the sphere but is inside the column, so it is
		/// true. (0,12,0) is rejected by the box.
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
			bool thingBelowCanopy = location.y <= transform.position.y && Utils.DistanceXZ(location, transform.position) < effectRadius;
			return thingBelowCanopy;
		}

		/// <summary>
		/// except lets a caller ignore its own rune. Points are tested with zero radius.
		/// </summary>
		public static bool isPointInRangeOfAny(Vector3 location, CanopyRune except = null)
		{
			foreach (CanopyRune rune in allInstances)
			{
				if (rune != except && rune != null && rune.isPointInRange(location))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Compares squared distances and returns null when no instance is registered.
		/// </summary>
		public static CanopyRune getClosest(Vector3 location)
        {
			CanopyRune closestRune = null;
			float closestRuneDist = float.MaxValue;
			foreach (CanopyRune rune in allInstances)
			{
				float runeDist = Utils.DistanceSqr(rune.transform.position, location);
				if (runeDist < closestRuneDist)
				{
					closestRune = rune;
					closestRuneDist = runeDist;
				}
			}
			return closestRune;
		}

		/// <summary>
		/// Returns true for wet environments or when any particle holder's name is listed. A null
		/// environment gives false.
		/// </summary>
		public static bool doesEnvironmentNeedCanopy(EnvSetup environment)
		{
			if (environment == null)
			{
				return false;
			}

			if (environment.m_isWet)
			{
				return true;
			}
			foreach (var particleHolder in environment.m_psystems)
			{
				if (particleHolder != null && relevantEnvSetupParticleHolders.Contains(particleHolder.name))
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Only systems whose parent is named after the environment now showing particles are
		/// played. Unity names instantiated copies with a "(Clone)" suffix, which is why the suffix
		/// is appended. Every other system stops emitting.
		/// </summary>
		private void setParticlesActive(bool isActive)
        {
			string visibleEnv = EnvManPatch.activeParticlesEnv.m_name;
			ParticleSystem[] particleSystems = envParticlesHolder.GetComponentsInChildren<ParticleSystem>(true);
			foreach (ParticleSystem particleSystem in particleSystems)
			{
				if (particleSystem != null)
				{
					Transform parent = particleSystem.transform.parent;
					if (isActive && parent != null && parent.name == visibleEnv + "(Clone)")
					{
						if (particleSystem.isStopped)
						{
							ParticleSystem.EmissionModule emission = particleSystem.emission;
							emission.enabled = true;
							particleSystem.Play();
						}
					}
					else
					{
						if (!particleSystem.isStopped)
                        {
							// StopEmitting lets particles already in flight finish their
							// lifetimes.
							particleSystem.Stop(false, ParticleSystemStopBehavior.StopEmitting);
						}
					}
				}
			}
		}

        public static void addParticlesForAll(EnvSetup env)
        {
            if (env == null)
            {
				return;
            }
            foreach (CanopyRune rune in allInstances)
            {
                rune.addParticles(env);
            }
        }

        private void addParticles(EnvSetup env)
		{
			// Skips an environment that already has a child of that name, so repeated calls copy
			// it only once.
			if (envParticlesHolder.transform.Find(env.m_name)) { return; }

			
			Profiler.start("AddParticles");
			// Local sets, narrower than the static ones and hiding the static
			// relevantParticleSystems. Only snow holders and snow systems are copied.
			HashSet<string> relevantEnvSetups = new HashSet<string>() { "SnowStorm", "Snow" };
			HashSet<string> relevantParticleSystems = new HashSet<string>() { "snow (1)", "snow" };

			GameObject envGO = new GameObject(env.m_name);
			envGO.transform.parent = this.envParticlesHolder.transform;
			envGO.transform.localPosition = new Vector3(0f, 0f, 0f);
			
			foreach (var particleHolder in env.m_psystems)
			{
				if (particleHolder == null) continue;
				if (relevantEnvSetups.Contains(particleHolder.name))
				{
					GameObject clone = GameObject.Instantiate(particleHolder, envGO.transform, false);
					clone.transform.localPosition = particleHolder.transform.localPosition;

					ParticleSystem[] particleSystems = clone.GetComponentsInChildren<ParticleSystem>(true);
					foreach (ParticleSystem particleSystem in particleSystems)
					{
						if (particleSystem == null)
						{
							continue;
						}
						particleSystem.transform.localPosition = new Vector3(0f, ConfigLoader.getFloat("CanopyRune-snowVerticalOffset"), 0f);
						// Stopped here, so setParticlesActive alone decides when the copy plays.
						particleSystem.Stop();
						if (particleSystem.gameObject.activeSelf && relevantParticleSystems.Contains(particleSystem.name))
						{
							ParticleSystem.ShapeModule shape = particleSystem.shape;
							ParticleSystem.EmissionModule emission = particleSystem.emission;
							// Keeps the original density. The emission rate divided by the
							// hemisphere volume scaled by the shape gives particles per cubic
							// metre, and that density is applied to the shell's volume. For
							// example, 100 per second over 50 m³ is 2 per m³; a 500 m³ shell then
							// gets 1000 per second.
							float volumeOfInitialSpawnLocation = MathUtils.hemisphereVolume(shape.radius) * shape.scale.x * shape.scale.y * shape.scale.z;
							float particlesPerMeterCubed = emission.rateOverTime.constant / volumeOfInitialSpawnLocation;

							float partialDomeDepth = ConfigLoader.getFloat("CanopyRune-snowRadiusThickness");
							float partialDomeOffset = ConfigLoader.getFloat("CanopyRune-snowRadiusOffset");
							shape.shapeType = ParticleSystemShapeType.Sphere;
							// For example, radius 10, offset 1 and depth 3 give a sphere of radius
							// 14 with thickness 3/14. Emission then spans the outer 3 m, between
							// 11 m and 14 m from the centre.
							shape.radius = this.effectRadius + partialDomeOffset + partialDomeDepth;
							shape.radiusThickness = partialDomeDepth / shape.radius;
							shape.scale = new Vector3(1f, 1f, 1f);
							float volumeAfterResize = MathUtils.sphereVolume(shape.radius) - MathUtils.sphereVolume(this.effectRadius + partialDomeOffset);
							emission.rateOverTime = new ParticleSystem.MinMaxCurve(particlesPerMeterCubed * volumeAfterResize);
						}
						else
						{
							// Any other system in the copy is hidden at once and then destroyed,
							// leaving only the snow emitters.
							particleSystem.gameObject.SetActive(false);
							Destroy(particleSystem.gameObject);
						}
					}
				}
			}
			
			Profiler.stop("AddParticles");
		}
    }
}
