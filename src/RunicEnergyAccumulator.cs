using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using ValheimMod.Monobehaviours;
using ValheimMod.Setup;

namespace ValheimMod
{
    /// <summary>
    /// Lets a runestone store energy over time in its ZDO, hands it to a rune focus, unlocks runes,
    /// and sends rune effects to the player who draws it.
    /// </summary>
    public class RunicEnergyAccumulator : MonoBehaviour
    {
        // Keys used for saving data on the ZDO.
        private const string EnergyLevelKey = "runic_energyLevel";
        private const string SecondsSinceIncreaseKey = "runic_secondsSinceUpdate";
        private const string LastUpdateTimeKey = "runic_lastUpdateTime";
        private const string RuneUnlockKey = "runic_unlock";

        private ZNetView nview;

        private Material runestoneMaterial;
        private Light pointLight;

        private float emissionMultiplier;
        private float maxLightIntensity;

        public int maxEnergy;
        public float secondsPerEnergy;
        public int maxRunesSpawned = 30;

        // Use this for initialization
        void Awake()
        {
            maxEnergy = Math.Max(ConfigLoader.getInt("runestoneMaxStoredEnergy"), 1);
            // maxEnergy is at least 1, so this division and the glow ratio never divide by zero.
            // For example, 600 seconds with a max of 10 gives 60 seconds per point.
            secondsPerEnergy = ConfigLoader.getFloat("runestoneSecondsToFullCharge") / maxEnergy;
            maxRunesSpawned = ConfigLoader.getInt("maxRuneCount");
            initGlow();
           
            // For whatever reason, the ZNetView instance isn't finishing its awake logic
            // at the same time as the object it's assigned to, so I have to
            // "poll" the awake status in a loop until the ZDO is available and execute the
            // vanilla Awake logic
            InvokeRepeating("initNetView", 0, 1);
        }

        private void initGlow()
        {
            MeshRenderer glowMesh = gameObject.GetComponentInChildren<MeshRenderer>();
            pointLight = gameObject.GetComponentInChildren<Light>();
            // Different runestones have different intensity
            emissionMultiplier = 3;

            // Edge case for dragon queen
            if (this.name == "RuneStone_DragonQueen")
            {
                // Hierarchy for the queen's stone is this gameobject -> dragonqueenrunes child -> runestone_scripted -> runestone_01_court
                // So we need to move up the hierarchy to find the light source and mesh for the glow material
                Transform parent = gameObject.transform.parent;
                // On the dragon queen stone the light and glow mesh are found through the parent
                // and grandparent, not this object.
                pointLight = parent.GetComponentInChildren<Light>();
                emissionMultiplier = 1.5f;
                Transform grandparent = parent.parent;
                Transform dragonLocation = grandparent.Find("Dragonlocation");
                glowMesh = dragonLocation.GetComponentInChildren<MeshRenderer>();
            }

            if (glowMesh == null)
            {
                Debug.LogError($"Gameobject {gameObject.name} doesn't have a {nameof(MeshRenderer)}!");
            }

            // Reading .material makes a per-renderer copy, so changing the glow leaves other
            // stones unchanged.
            runestoneMaterial = glowMesh.material;

            // Save what the point light intensity is by default
            if (pointLight != null)
            {
                maxLightIntensity = pointLight.intensity;
            }
        }

        private void initNetView()
        {
            nview = ValheimMod.getComponentInParentAll<ZNetView>(gameObject);
            if (nview != null && nview.GetZDO() != null)
            {
                // Cancels the polling once the ZDO is available, so setup runs only once.
                CancelInvoke();

                nview.ClaimOwnership();
                // A zero last-update time marks a stone never set up, which starts full and with
                // the clock set to now.
                if (nview.IsOwner() && nview.GetZDO().GetLong(LastUpdateTimeKey, 0) == 0)
                {
                    // Init last time update
                    nview.GetZDO().Set(LastUpdateTimeKey, ZNet.instance.GetTime().Ticks);
                    nview.GetZDO().Set(EnergyLevelKey, maxEnergy);
                }

                // Unregistering first keeps the RPC handlers from being registered twice if setup
                // runs again.
                nview.Unregister("Extract");
                nview.Unregister("spawnRunes");

                nview.Register<int>("Extract", RPC_Extract);
                nview.Register<long, int>("spawnRunes", RPC_spawnRunes);

                // The timer runs once per energy step. The elapsed-time math in UpdateEnergyLevel
                // catches up on anything missed.
                InvokeRepeating("UpdateEnergyLevel", 0.1f, secondsPerEnergy);
            }

        }

        void Update()
        {
            updateGlow();
        }

        public bool Interact(Humanoid character, bool repeat)
        {
            return false;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            // Dont hit the stone unless using a magic focus
            if (!ValheimMod.isRuneFocus(item))
            {
                return false;
            }

            Player player = user as Player;
            if (player != null)
            {
                // Try to unlock a rune first, then add energy
                unlockRune(player);

                // Handle focus durability stats on use
                item.m_durability = Mathf.Clamp(item.m_durability, 0, item.GetMaxDurability());
                int energyLevel = GetEnergyLevel();
                // The room left in the focus is its missing durability, rounded up. For example,
                // max 100 and durability 97.5 gives 3.
                int energyLevelToAdd = Mathf.CeilToInt(item.GetMaxDurability() - item.m_durability);
                int extractedAmount = Math.Min(energyLevel, energyLevelToAdd);

                // Update focus durability and stone charge (perform extraction)
                if (extractedAmount > 0)
                {
                    // Spawn some runes if energy was extracted
                    try
                    {
                        // The rune count scales with the share of the stone's max that was drawn,
                        // with at least 1. For example, 5 of 10 with max 30 spawns 15.
                        spawnRunes(player, Math.Max(1, (extractedAmount * maxRunesSpawned) / maxEnergy));
                    }
                    catch (Exception e)
                    {
                        Debug.LogWarning("Error while attempting to spawn runes: ");
                        Debug.LogException(e);
                    }

                    player.Message(MessageHud.MessageType.Center, string.Format(Localization.instance.Localize("$message_runemagic_runestone_extractedrunicenergy"), extractedAmount));
                    Debug.Log($"UseItem added {extractedAmount} energy");
                    // The focus is credited locally. The stone's energy is taken off through the
                    // RPC, which only the owner applies.
                    item.m_durability = Mathf.Clamp(item.m_durability + extractedAmount, 0, item.GetMaxDurability());
                    Extract(extractedAmount);

                }
                // No need to extract nothing from stone (should keep users from waiting for large quantity of energy to accumulate if stone is at 0)
                else
                {
                    if (energyLevel <= 0)
                    {
                        player.Message(MessageHud.MessageType.Center, "$message_runemagic_runestone_exhaustedenergy");
                    } else if (energyLevelToAdd <= 0)
                    {
                        player.Message(MessageHud.MessageType.Center, "$message_runemagic_runefocus_fullenergy");

                    }
                }
            }
            return true;
        }

        void Extract(int extractedAmount)
        {
            nview.InvokeRPC("Extract", extractedAmount);
        }

        void RPC_Extract(long caller, int extractedAmount)
        {
            if (nview.IsOwner())
            {
                var energy = GetEnergyLevel();
                // Clamped to [0, maxEnergy], so a negative amount or an over-extraction still
                // leaves a valid level.
                var newEnergy = Mathf.Clamp(energy - extractedAmount, 0, maxEnergy);
                nview.GetZDO().Set(EnergyLevelKey, newEnergy);
                Debug.Log($"RPC_Extract removed {energy - newEnergy} energy");
            }
        }

        // Get the amount of seconds that have passed since the last update
        private float GetTimeSinceLastUpdateInSeconds()
        {
            // Takes the previously stored DateTime (stored in ticks)
            // and compares it to now, creates a TimeSpan struct for easy arithmetic                        
            DateTime lastUpdateTime = new DateTime(nview.GetZDO().GetLong(LastUpdateTimeKey, ZNet.instance.GetTime().Ticks));
            DateTime now = ZNet.instance.GetTime();
            TimeSpan timeDifference = now - lastUpdateTime;

            // Update the stored time in ticks
            nview.GetZDO().Set(LastUpdateTimeKey, now.Ticks);

            double timeDiffSeconds = timeDifference.TotalSeconds;
            // Corner case where time goes backwards - set to zero when this happens
            if (timeDiffSeconds < 0f)
            {
                timeDiffSeconds = 0;
            }

            return (float)timeDiffSeconds;
        }

        // Step level must be positive or negative to modify the "saved" rune energy level
        private void IncreaseLevel(int i)
        {
            int currentLevel = GetEnergyLevel();
            currentLevel += i;
            currentLevel = Mathf.Clamp(currentLevel, 0, maxEnergy);

            nview.GetZDO().Set(EnergyLevelKey, currentLevel);
        }

        private void updateGlow()
        {
            // This is the fill ratio from 0 to 1, and it drives both the emission and the light.
            float energyLevelDivision = (float) GetEnergyLevel() / (float) maxEnergy;
            runestoneMaterial.SetColor("_EmissionColor", Color.red * energyLevelDivision * emissionMultiplier);

            // Apply the same lerp to pointlight intensity, scaling by pointlight factor if one is present
            if (pointLight != null)
            {
                pointLight.intensity = Mathf.Lerp(0, maxLightIntensity, energyLevelDivision * ConfigLoader.getFloat("runestonePointlightFactor"));
            }
        }

        // Numerical value that corresponds to rune energy level
        private int GetEnergyLevel()
        {
            if (nview != null && nview.IsValid())
            {
                // A stone with no saved value reads as full.
                return nview.GetZDO().GetInt(EnergyLevelKey, maxEnergy);
            } else
            {
                // Without a valid view the stone reads as empty, so no extraction is possible.
                return 0;
            }
        }

        private void UpdateEnergyLevel()
        {
            if (nview.IsOwner())
            {
                float timeSinceLastUpdate = GetTimeSinceLastUpdateInSeconds();
                float secondsSinceEnergyIncrease = nview.GetZDO().GetFloat(SecondsSinceIncreaseKey, 0f);

                // Add up/subtract all of the time that has passed since the last increase
                secondsSinceEnergyIncrease += timeSinceLastUpdate;

                // Determine how many seconds needed to add an increment
                if (secondsSinceEnergyIncrease > secondsPerEnergy)
                {
                    // Whole steps go to the level, and the remainder carries into the next update.
                    // For example, 150 seconds at 60 per step adds 2 and keeps 30.
                    int stepIncrease = (int)(secondsSinceEnergyIncrease / secondsPerEnergy);

                    IncreaseLevel(stepIncrease);

                    // Set the STATIC timer that keeps track of progress towards the NEXT increment
                    secondsSinceEnergyIncrease %= secondsPerEnergy;
                }
                // Record time that hasn't yet moved towards an increment
                nview.GetZDO().Set(SecondsSinceIncreaseKey, secondsSinceEnergyIncrease);
            }
        }

        /// <summary>
        /// Picks or refreshes the rune stored on the stone, then tries to unlock it for the player.
        /// </summary>
        private void unlockRune(Player player)
        {
            // Do nothing if config says all runes unlocked by default
            if (ConfigLoader.getBool("allRunesStartUnlocked"))
            {
                return;
            }

            // Check for existing unlock, if not found then try to get one
            // (Also works if the existing one was from a random rune that is now configured,
            // so this tries to keep up with the underlying change to a rune)
            string curRune;
            if (nview.GetZDO().GetString(RuneUnlockKey, "").Equals(""))
            {
                // Try to get a new one
                string potentialRuneUnlock = UnlockManager.getNewRuneUnlock(player, this);
                // The sentinel NO_VALID_RUNE_UNLOCK means there is nothing to unlock, so the
                // stone's stored value stays as it is.
                if (potentialRuneUnlock == UnlockManager.NO_VALID_RUNE_UNLOCK)
                {
                    return;
                }
                else
                {
                    // Set the stone ZDO unlock
                    nview.GetZDO().Set(RuneUnlockKey, potentialRuneUnlock);
                }
            }

            curRune = nview.GetZDO().GetString(RuneUnlockKey, "");
            // If there is an unlock available, check if it's disabled and fetch a new one if it is
            if (ZNetScene.instance.GetPrefab(curRune) == null)
            {
                // Rune is unrecognized
                Debug.Log($"Rune {curRune} is unrecognized, getting new rune unlock");
                curRune = UnlockManager.getNewRuneUnlock(player, this);
                if (curRune == UnlockManager.NO_VALID_RUNE_UNLOCK)
                {
                    return;
                }
                else
                {
                    // Set the stone ZDO unlock
                    nview.GetZDO().Set(RuneUnlockKey, curRune);
                }
            }
            Piece runePiece = ZNetScene.instance.GetPrefab(curRune).GetComponent<Piece>();
            // A rune that resolves but is disabled in config is replaced too.
            if (!RunemagicPieceConfig.isEnabled(runePiece))
            {
                // Rune has been disabled
                Debug.Log($"Rune {curRune} is disabled, getting new rune unlock");
                curRune = UnlockManager.getNewRuneUnlock(player, this);
                if (curRune == UnlockManager.NO_VALID_RUNE_UNLOCK)
                {
                    return;
                }
                else
                {
                    // Set the stone ZDO unlock
                    nview.GetZDO().Set(RuneUnlockKey, curRune);
                }
            }

            // This will attempt to unlock the rune stored on the stone,
            // or tell the player if the unlock isn't possible for some reason
            UnlockManager.unlockRune(player, curRune);
        }

        public void resetUnlockedRune()
        {
            nview.GetZDO().Set(RuneUnlockKey, "");
        }

        public void resetCharge()
        {
            // Spoof an extraction by the expected max amount, ensures that 
            // charge will stay at 0 rather than filling back up to max level
            Extract(-10000);
        }

        private void spawnRunes(Player target, int count)
        {
            Debug.Log($"Spawning runes for player {target.GetPlayerID()}");
            // Sent to everybody so every client shows the runes flying to the target.
            nview.InvokeRPC(ZNetView.Everybody, "spawnRunes", target.GetPlayerID(), count);
        }

        void RPC_spawnRunes(long caller, long playerId, int count)
        {
            // Determine which RPC handler to delegate to
            if (this.name == "RuneStone_DragonQueen")
            {
                spawnRunesDragonQueen(playerId, count);
            } else {
                spawnRunesStandardRunestone(playerId, count);
            }
        }

        void spawnRunesStandardRunestone(long playerId, int count)
        {
            float height = ConfigLoader.getFloat("runestoneCenterHeight");
            float radius = ConfigLoader.getFloat("runestoneCenterRadius");
            float bounds = ConfigLoader.getFloat("runeBounds");
            float delay = ConfigLoader.getFloat("runeSpawnTime");

            Player target = getPlayerWithId(playerId);
            if (target == null)
            {
                Debug.Log($"Couldn't find player {playerId}");
                return;
            }

            // Check if any terrain is in the way of the runestone, don't allow magic unlimited resource trick
            if (!canPlayerSeeRunes())
            {
                return;
            }

            // Poisson distribution over square area - poisson uses REJECTION algorithm to determine
            // number of points. count = upper limit! Not guaranteed.
            PoissonDiscSampler sampler = new PoissonDiscSampler(radius * 2, radius * 2, bounds, count); // area size
            List<Vector2> localPoints = sampler.getSamples();
            List<Vector3> worldPoints = new List<Vector3>();

            for (int i = 0; i < localPoints.Count; i++)
            {
                // Translate random x,z points to world coordinates
                // Get cross product of forward vec and up vec to get left vector (for translation)
                Vector3 leftVec = Vector3.Cross(this.transform.forward, Vector3.up).normalized;
                Vector3 worldPos = this.transform.position + Vector3.up * height + leftVec * localPoints[i].x + Vector3.up * localPoints[i].y;
                worldPoints.Add(worldPos);
            }

            spawnRunesAtPositions(worldPoints, target);
        }

        void spawnRunesDragonQueen(long playerId, int count)
        {
            Player target = getPlayerWithId(playerId);
            if (target == null)
            {
                Debug.Log($"Couldn't find player {playerId}");
                return;
            }

            // Check if any terrain is in the way of the runestone, don't allow magic unlimited resource trick
            if (!canPlayerSeeRunes())
            {
                return;
            }

            float height = ConfigLoader.getFloat("runestoneDragonQueen_height");
            float radius = ConfigLoader.getFloat("runestoneDragonQueen_radius");

            float angleOffset = ConfigLoader.getFloat("runestoneDragonQueen_angleOffset");
            float angle = ConfigLoader.getFloat("runestoneDragonQueen_angularExtent");

            Transform parentTransform = this.transform.parent;
            List<Vector3> worldPoints = new List<Vector3>();

            // Get areas underneath the overhang of the stone
            for (int i = 0; i < count; i++)
            {
                // Runes are spaced evenly across the angular extent, starting at the offset.
                float angleWithOffset = angleOffset + ((angle / count) * i);

                // Translate random x,z points to world coordinates
                // Get cross product of forward vec and up vec to get left vector (for translation)
                Vector3 leftVec = Vector3.Cross(parentTransform.forward, Vector3.up).normalized;
                Vector3 newOffset = leftVec * radius;
                Vector3 rotatedVector = Quaternion.Euler(0f, angleWithOffset, 0f) * newOffset;
                Vector3 worldPos = parentTransform.position + rotatedVector + new Vector3(0, height, 0);
                worldPoints.Add(worldPos);
            }

            // Reshuffle spawned positions randomly (otherwise angular sort creates
            // spiral with runes starting at highest angle offset)
            for (int i = 0; i < worldPoints.Count; i++)
            {
                var temp = worldPoints[i];
                // This is a Fisher–Yates shuffle, drawing from i to the end of the list.
                int randomIndex = UnityEngine.Random.Range(i, worldPoints.Count);
                worldPoints[i] = worldPoints[randomIndex];
                worldPoints[randomIndex] = temp;
            }

            spawnRunesAtPositions(worldPoints, target);
        }

        private Player getPlayerWithId(long playerId)
        {
            Player target = null;
            foreach (var player in Player.GetAllPlayers())
            {
                Debug.Log($"Checking player {player.GetPlayerID()}");
                if (player.GetPlayerID() == playerId)
                {
                    target = player;
                    break;
                }
            }
            return target;
        }

        private bool canPlayerSeeRunes()
        {
            // The ray is cut 4 units short so the stone itself doesn't count as a blocker, and the
            // length is capped at 1000.
            float distanceToStone = Mathf.Clamp((this.transform.position - GameCamera.instance.transform.position).magnitude - 4, 0, 1000);
            Vector3 directionToStone = (this.transform.position - GameCamera.instance.transform.position).normalized;
            // Optimization - mask to only valheim's built in unit layer names
            // This makes it not check for players between the camera and object when raycasting
            if (Physics.Raycast(GameCamera.instance.transform.position, directionToStone, distanceToStone, LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "viewblock", "vehicle")))
            {
                Debug.Log($"Something is in the way of seeing the runes");
                return false;
            }
            return true;
        }

        private void spawnRunesAtPositions(List<Vector3> positions, Player target)
        {
            GameObject runeEffect = AssetLoader.GetPrefabFromAssetBundle("HomingSpawner_Runestone");

            float runeSpawnTime = ConfigLoader.getFloat("runeSpawnTime");
            for (int i = 0; i < positions.Count; i++)
            {
                // Translate spawn point into world coordinates
                Vector3 position = positions[i];
                GameObject instance = GameObject.Instantiate(runeEffect, position, UnityEngine.Random.rotation);
                HomingSpawner spawner = instance.GetComponent<HomingSpawner>();

                // Set target for homing behavior
                GameObject targetOffset = new GameObject("targetOffset");
                targetOffset.transform.parent = target.transform;
                // A child object at the player's center keeps the homing target on that point as
                // the player moves.
                targetOffset.transform.localPosition = target.GetCenterPoint() - target.transform.position;
                spawner.target = targetOffset.transform;
                // Start times are spread evenly over runeSpawnTime. For example, 10 runes over 2
                // seconds start 0.2 seconds apart.
                spawner.startDelay = i * runeSpawnTime / positions.Count;
            }
        }

    }
}
