/*
 * Each update, looks for characters within maxDistance that have a trophy model and gives each one
 * a floating copy of that trophy around the player's eye, placed toward the creature and shrinking
 * as it moves away. The copy and a small indicator share one parent object kept in
 * trackedTrophies, and the indicator is also stored in indicators for coloring. Settings are
 * re-read from ConfigLoader on every update. After positioning, the shared grace period is drained
 * and, once it is spent, player energy is charged per second. Stop destroys every parent object
 * and clears both tables.
 */
using System.Collections.Generic;
using UnityEngine;
using ValheimMod.Monobehaviours;
using ValheimMod.Patches;
using ValheimMod.Setup;

namespace ValheimMod.ScriptableObjects
{
    [CreateAssetMenu(fileName = "SE_Alertness", menuName = "ScriptableObjects/SE_Alertness", order = 4)]
    public class SE_Alertness : StatusEffect
    {
        private float hoverRadiusMin;
        private float hoverRadiusMax;
        private float maxDistance;
        private float trophyMaxScale;

        /// <summary>
        /// The value is the empty parent holding the trophy copy and its indicator, so destroying
        /// it removes both.
        /// </summary>
        private Dictionary<Character, GameObject> trackedTrophies = new Dictionary<Character, GameObject>();
        /// <summary>
        /// Points straight at each indicator under the matching parent, so coloring needs no
        /// search; entries are removed only together with trackedTrophies.
        /// </summary>
        private Dictionary<Character, GameObject> indicators = new Dictionary<Character, GameObject>();
        private GameObject vfxPrefab = AssetLoader.GetPrefabFromAssetBundle("vfx_AlertnessIndicator");

        /// <summary>
        /// Prefab names with no usable trophy drop, mapped to bundled models; every Dverger variant
        /// shares one model.
        /// </summary>
        private static readonly Dictionary<string, string> CustomTrophies = new Dictionary<string, string>
        {
            { "Ghost", "vfx_TrophyGhost" },
            { "Hare", "vfx_TrophyHare" },
            { "Dverger", "vfx_TrophyDverger" },
            { "DvergerMage", "vfx_TrophyDverger" },
            { "DvergerMageFire", "vfx_TrophyDverger" },
            { "DvergerMageIce", "vfx_TrophyDverger" },
            { "DvergerMageSupport", "vfx_TrophyDverger" },
            { "SeekerBrood", "vfx_TrophySeekerBrood" }
        };

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);

            // Read again each update so reloaded settings apply; getFloat caches parsed values, so
            // each call is a lookup.
            hoverRadiusMin = ConfigLoader.getFloat("AlertnessHoverRadiusMin");
            hoverRadiusMax = ConfigLoader.getFloat("AlertnessHoverRadiusMax");
            maxDistance = ConfigLoader.getFloat("AlertnessMaxDistance");
            trophyMaxScale = ConfigLoader.getFloat("AlertnessMaxTrophyScale");

            List<Character> chars = Character.GetAllCharacters();
            foreach (Character c in chars)
            {
                // Only untracked characters are checked against maxDistance; once tracked, a
                // character stays until it is destroyed, and past maxDistance its trophy only
                // shrinks to zero scale.
                if (!trackedTrophies.ContainsKey(c))
                {
                    float distance = (c.transform.position - m_character.transform.position).magnitude;
                    if ((distance < maxDistance) && (isTrackable(c)))
                    {
                        trackNewChar(c);
                    }
                }
            }

            updateTrophies();

            // Runs on every update whether or not anything is tracked, so this effect always uses
            // up the shared grace allowance.
            GracePeriodManager.drainGracePeriod(this, dt);

            if (!GracePeriodManager.inGracePeriod())
            {
                // The cast assumes the effect sits on a Player; on any other character it throws
                // InvalidCastException.
                Player p = (Player)m_character;
                PlayerPatch.ExpendEnergy(p, dt * ConfigLoader.getFloat("energyCost_runemagic_passive_Alertness"));
            }
        }

        private void trackNewChar(Character npc)
        {
            Debug.Log($"Tracking new target: {npc.m_name}");

            // Scale and positional adjustments
            float scaleFactor = ConfigLoader.containsKey("AlertnessScaleOverride_" + npc.m_name) ? ConfigLoader.getFloat("AlertnessScaleOverride_" + npc.m_name) : 1f;
            // Overrides are keyed by m_name, not by the prefab name getTrophy uses; absent keys
            // fall back to scale 1 and offset 0.
            float yOffset = ConfigLoader.containsKey("AlertnessOffsetOverride_" + npc.m_name) ? ConfigLoader.getFloat("AlertnessOffsetOverride_" + npc.m_name) : 0;

            float indicatorYOffset = ConfigLoader.getFloat("AlertnessIndicatorYOffset") + yOffset;

            // Empty parent at the world origin; updateTrophies moves, turns and scales it, while
            // the trophy and indicator keep fixed local poses under it.
            GameObject parentObj = new GameObject();

            GameObject trophy = UnityEngine.Object.Instantiate(getTrophy(npc));
            // Everything but mesh filters, renderers and transforms is destroyed, so the copy is
            // display-only.
            removeNonMeshComponents(trophy);
            trophy.transform.parent = parentObj.transform;
            trophy.transform.localPosition = Vector3.zero;
            trophy.transform.localRotation = Quaternion.identity;

            if (ConfigLoader.containsKey("AlertnessRotationOverride_" + npc.m_name))
            {
                Vector3 rotation = ConfigLoader.getVector3("AlertnessRotationOverride_" + npc.m_name);
                trophy.transform.localRotation = Quaternion.Euler(rotation);
            }

            // Multiplies rather than assigns, keeping the prefab's own scale; it sits on the child
            // because the parent's scale is overwritten every update.
            trophy.transform.localScale *= scaleFactor * findTrophyScale(trophy);

            // Measured after scaling, so the offset fits the scaled mesh; the parent is still at
            // the origin with no rotation, so this world offset equals the local one.
            Vector3 indicatorOffset = findIndicatorOffset(trophy);
            GameObject indicator = createIndicator();
            indicator.transform.parent = parentObj.transform;
            indicator.transform.localPosition = indicatorOffset + new Vector3(0f, indicatorYOffset, 0f);

            trackedTrophies[npc] = parentObj;
            indicators[npc] = indicator;
        }

        private bool isTrackable(Character npc)
        {
            return getTrophy(npc) != null;
        }

        /// <summary>
        /// Returns a template object for the creature's trophy, not an instance, or null;
        /// isTrackable treats null as untrackable.
        /// </summary>
        private GameObject getTrophy(Character npc)
        {
            // Unity names spawned copies with a "(Clone)" suffix, so removing it gives the prefab
            // name the checks below compare.
            string prefabName = npc.name.Replace("(Clone)", "");

            // Trophy lookup is not at present a general Valheim feature.
            if (prefabName.Equals("Greyling"))
            {
                // Greylings borrow the attach child of the Greydwarf trophy.
                return ObjectDB.instance.GetItemPrefab("TrophyGreydwarf").transform.Find("attach").gameObject;
            }
            else if (CustomTrophies.ContainsKey(prefabName))
            {
                return AssetLoader.GetPrefabFromAssetBundle(CustomTrophies[prefabName]);
            }

            // We assume creature drops wont change after instance creation
            // If this isn't true, we'll need to recalculate target trophies somehow
            CharacterDrop charDrops = npc.gameObject.GetComponent<CharacterDrop>();
            if (charDrops == null || charDrops.m_drops == null)
            {
                return null;
            }

            // The first drop whose prefab name contains "Trophy" decides; if it lacks an attach
            // child the creature is untrackable, even if later drops would qualify.
            foreach (CharacterDrop.Drop drop in charDrops.m_drops)
            {
                if (drop.m_prefab != null && drop.m_prefab.name.Contains("Trophy"))
                {
                    if (drop.m_prefab.transform.Find("attach") == null)
                    {
                        Debug.Log($"Trophy for {npc.m_name} missing attach point");
                        return null; // Attachment point was missing
                    }
                    return drop.m_prefab.transform.Find("attach").gameObject;
                }
            }

            return null;
        }

        /// <summary>
        /// Recurses through the whole hierarchy. Transform is kept because Unity cannot destroy it,
        /// and c.name is the GameObject's name, so everything on objects named _TrophyOverride
        /// survives.
        /// </summary>
        private void removeNonMeshComponents(GameObject obj)
        {
            Component[] components = obj.GetComponents<Component>();
            foreach (Component c in components)
            {
                if (!(c is MeshFilter) && !(c is MeshRenderer) && !(c is Transform) && !c.name.Equals("_TrophyOverride"))
                {
                    UnityEngine.Object.Destroy(c);
                }
            }

            foreach (Transform child in obj.transform)
            {
                removeNonMeshComponents(child.gameObject);
            }
        }

        /// <summary>
        /// Puts every trophy on a sphere around the eye in the creature's direction. Example:
        /// hoverRadiusMin 0.5, hoverRadiusMax 1.5, maxDistance 40 and a creature 10 away give t
        /// 0.25, radius 0.75 and scale 0.75 × trophyMaxScale; Lerp clamps t, so beyond 40 the
        /// trophy sits at 1.5 with scale 0.
        /// </summary>
        private void updateTrophies()
        {
            List<Character> deadCharsToRemove = new List<Character>();
            foreach (var kvp in trackedTrophies)
            {
                // A destroyed character equals null through Unity's overloaded ==; removal waits
                // until after the loop because the dictionary cannot change while it is being
                // enumerated.
                if (kvp.Key == null)
                {
                    deadCharsToRemove.Add(kvp.Key);
                    continue;
                }
                Character npc = kvp.Key;
                GameObject trophyObj = kvp.Value;

                Player p = (Player)m_character;
                Vector3 localPlayerEye = p.GetEyePoint();
                Vector3 offset = npc.GetCenterPoint() - localPlayerEye;
                float distance = offset.magnitude;
                offset = offset.normalized;

                trophyObj.transform.position = localPlayerEye + (offset * Mathf.Lerp(hoverRadiusMin, hoverRadiusMax, distance / maxDistance));
                float scale = Mathf.Lerp(trophyMaxScale, 0f, distance / maxDistance);
                trophyObj.transform.localScale = new Vector3(scale, scale, scale);
                // If the creature's center is exactly at the eye, normalized gives zero and the
                // rotation is left unchanged.
                if (offset != Vector3.zero)
                {
                    // Turns the trophy to face back toward the player.
                    trophyObj.transform.rotation = Quaternion.LookRotation(offset * -1, Vector3.up);
                }

                setIndicatorColor(npc);
            }

            foreach (Character c in deadCharsToRemove)
            {
                // Destroying the parent also destroys its indicator child, so indicators only
                // needs the entry removed.
                UnityEngine.Object.Destroy(trackedTrophies[c]);
                trackedTrophies.Remove(c);
                indicators.Remove(c);
            }
        }

        /// <summary>
        /// Casts a ray from 20 units out along up, tilted about X by AlertnessIndicatorAngle, back
        /// toward the pivot; the hit point is where the indicator sits. With no hit, the indicator
        /// goes at the pivot.
        /// </summary>
        private Vector3 findIndicatorOffset(GameObject trophy)
        {
            MeshFilter[] trophyMeshes = trophy.GetComponentsInChildren<MeshFilter>();
            Vector3 up = Quaternion.Euler(ConfigLoader.getFloat("AlertnessIndicatorAngle"), 0, 0) * Vector3.up;
            var hit = MathUtils.findRayMeshIntersection(new Ray(trophy.transform.position + (up * 20), -up), trophyMeshes);
            if (!hit.hit)
            {
                Debug.Log("No mesh hit");
                return Vector3.zero;
            }

            return hit.closest.point - trophy.transform.position;
        }

        /// <summary>
        /// Returns the factor that brings the trophy's vertical extent to
        /// AlertnessTargetTrophyHeight; the ray is cast before any scaling is applied.
        /// </summary>
        private float findTrophyScale(GameObject trophy)
        {
            MeshFilter[] trophyMeshes = trophy.GetComponentsInChildren<MeshFilter>();
            Vector3 up = Quaternion.Euler(ConfigLoader.getFloat("AlertnessIndicatorAngle"), 0, 0) * Vector3.up;
            var hit = MathUtils.findRayMeshIntersection(new Ray(trophy.transform.position + (up * 20), -up), trophyMeshes);
            bool anyReadable = false;

            // Starting at the pivot height keeps the pivot inside the measured range.
            float max = trophy.transform.position.y;
            float min = trophy.transform.position.y;
            foreach (MeshFilter mf in trophyMeshes)
            {
                Mesh trophyMesh = mf.sharedMesh;

                // Vertex data of non-readable meshes cannot be read on the CPU, so they are
                // skipped; if none are readable the scale stays 1.
                if (trophyMesh.isReadable)
                {
                    anyReadable = true;
                    Vector3[] vertices = trophyMesh.vertices;
                    foreach (Vector3 v in vertices)
                    {
                        Vector3 globalV = mf.transform.TransformPoint(v);
                        if (globalV.y > max)
                        {
                            max = globalV.y;
                        }
                        if (globalV.y < min)
                        {
                            min = globalV.y;
                        }
                    }
                }
            }

            if (!anyReadable)
            {
                return 1;
            }

            if (hit.hit)
            {
                // Pulls the measured top toward the tilted ray's hit point. Example: mesh from y 0
                // to 2, hit at 1.5 and adjustment 0.5 give a top of 1.75; a target of 0.35 then
                // returns 0.35 / 1.75 = 0.2.
                max = Mathf.Lerp(hit.closest.point.y, max, ConfigLoader.getFloat("AlertnessAntlerAdjustment"));
            }

            float currentHeight = max - min;
            float targetHeight = ConfigLoader.getFloat("AlertnessTargetTrophyHeight");
            return targetHeight / currentHeight;
        }

        private GameObject createIndicator()
        {
            float indicatorScale = ConfigLoader.getFloat("AlertnessIndicatorScale");
            GameObject indicator = UnityEngine.Object.Instantiate(vfxPrefab);
            indicator.transform.localScale = new Vector3(indicatorScale, indicatorScale, indicatorScale);
            return indicator;
        }

        /// <summary>
        /// Later checks override earlier ones, so the order of priority is local-player target
        /// (red), any player target (orange), then alerted (yellow); a green result hides the
        /// indicator.
        /// </summary>
        private void setIndicatorColor(Character npc)
        {
            // Colors
            float indicatorBrightness = ConfigLoader.getFloat("AlertnessIndicatorEmissiveBrightness");
            Color becomeAlertedColor = Color.yellow;
            Color targetingPlayerColor = new Color(1f, 0.30588f, 0f);
            Color targetingLocalPlayerColor = Color.red;

            Color indicatorColor = Color.green;
            if (npc.GetBaseAI().IsAlerted())
            {
                indicatorColor = becomeAlertedColor;
            }
            if (BaseAIPatch.isTargetingPlayer(npc.GetBaseAI()))
            {
                indicatorColor = targetingPlayerColor;
            }
            if (BaseAIPatch.isTargetingLocalPlayer(npc.GetBaseAI()))
            {
                indicatorColor = targetingLocalPlayerColor;
            }
            indicators[npc].SetActive(!indicatorColor.Equals(Color.green));

            // A property block sets emission per renderer without making material copies; passing
            // true finds the renderer even while the indicator is hidden.
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            block.SetColor("_EmissionColor", ColorUtils.applyIntensity(indicatorColor, indicatorBrightness));
            indicators[npc].GetComponentInChildren<MeshRenderer>(true).SetPropertyBlock(block);
        }

        /// <summary>
        /// Destroying each parent removes its trophy and indicator together.
        /// </summary>
        private void endEffect()
        {
            foreach (var kvp in trackedTrophies)
            {
                UnityEngine.Object.Destroy(kvp.Value);
            }

            trackedTrophies.Clear();
            indicators.Clear();
        }

        public override void Stop()
        {
            base.Stop();
            endEffect();
        }
    }
}
