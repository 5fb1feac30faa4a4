using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Events;
using ValheimMod.Patches;
using static MessageHud;
using System.Text;

namespace ValheimMod.Monobehaviours
{
    /// <summary>
    /// Rune component that tints its own material copy, enforces surface rules and spacing while it
    /// is a placement ghost, and logs placed runes.
    /// </summary>
    public class RuneProjector : MonoBehaviour, PlacementGhostBehavior, ZNetViewHook
    {
        public bool usingCommonRuneMaterial = true;
        [ColorUsage(true, true)]
        public Color runeColor = Color.white;
        public Texture runeTexture;

        public RunePlacementBehavior placementBehavior = RunePlacementBehavior.Anywhere;
        public bool normalToSurface = true;
        public float minDistance = 2f;

        /// <summary>
        /// Holds every projector that got through Awake, including the ghost's own copy while
        /// placing. The distance check skips itself, so the ghost never blocks itself.
        /// </summary>
        private static HashSet<RuneProjector> allProjectors = new HashSet<RuneProjector>();

        /// <summary>
        /// Runes this close to a destroyed standing stone may have been engraved on it; one is held
        /// while a standing stone's collider is within SupportReach of it. The check waits until the
        /// stone is gone.
        /// </summary>
        private const float SupportCheckRadius = 10f;
        private const float SupportReach = 0.5f;
        private const float SupportCheckDelay = 0.1f;

        public enum RunePlacementBehavior { PieceOnly, StandingStoneOnly, BreakableStoneOnly, GroundOnly, Anywhere };

        private Vector3 originalScale;
        private Material projectorMaterial;

        void Awake()
        {
            Piece piece = gameObject.GetComponent<Piece>();
            // Disabled runes are destroyed before being added to allProjectors or getting a
            // material, so they never take part in spacing checks.
            if ((piece != null) && !RunemagicPieceConfig.isEnabled(piece))
            {
                Debug.Log("Rune " + Utils.GetPrefabName(gameObject) + " is disabled, destroying.");
                // Networked objects go through ZNetScene. Plain Unity destroy is used only when no
                // scene instance exists.
                if (ZNetScene.instance != null)
                {
                    ZNetScene.instance.Destroy(gameObject);
                }
                else
                {
                    UnityEngine.Object.Destroy(gameObject);
                }

                return;
            }

            MeshRenderer meshRenderer = gameObject.GetComponentInChildren<MeshRenderer>(true);
            if (meshRenderer == null)
            {
                Debug.LogError("Gameobject " + gameObject.name + " doesn't have a MeshRenderer!");
                ZNetScene.instance.Destroy(gameObject);
                return;
            }

            //THIS WAS VERY IMPORTANT!!! instance.material gets a copy of the material so we can modify it without affecting all of the other stones.
            projectorMaterial = meshRenderer.material;
            // runeColor is the baseline that the invalid highlight restores and that setIntensity
            // scales.
            projectorMaterial.SetColor("_Color", runeColor);

            if (usingCommonRuneMaterial)
            {
                projectorMaterial.SetTexture("_MainTex", runeTexture);
            }

            // Added only after the material is set, so every projector in the set has a
            // projectorMaterial.
            allProjectors.Add(this);
            originalScale = this.transform.localScale;
        }

        void OnDestroy()
        {
            allProjectors.Remove(this);
        }

        public void PostZNetViewAwake(ZNetView view)
        {
            try
            {
                // Logs only while loaded objects are changing or a player is placing, so other
                // awakes are not counted.
                if (ZNetScenePatch.ChangingLoadedObjects || PlayerPatch.PlayerPlacing)
                {
                    if (view != null)
                    {
                        ValheimMod.analytics.registerUniqueRune(Utils.GetPrefabName(gameObject), view.GetZDO());
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged and swallowed so an analytics failure cannot break the
                // object's awake.
                ValheimMod.DevModeLog(e);
            }
        }

        public void setInvalidPlacementHeightlight(bool enabled)
        {
            if (enabled)
            {
                // Multiplies every channel, alpha too: (1,0,0,1) * 0.5 = (0.5,0,0,0.5).
                projectorMaterial.SetColor("_Color", (Color.red * 0.5f));
            }
            else
            {
                projectorMaterial.SetColor("_Color", runeColor);
            }
        }

        private bool isTooNearOtherRunes()
        {
            foreach (RuneProjector projector in allProjectors)
            {
                if (projector != this)
                {
                    float distance = Vector3.Distance(projector.transform.position, this.transform.position);
                    // The larger of the two minimum distances wins. With 2 here, 5 on the other
                    // rune and 3 apart, this counts as too near.
                    if (distance < minDistance || distance < projector.minDistance)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private bool isTooNearBlockers()
        {
            foreach (RuneProjectorBlocker projectorBlocker in RuneProjectorBlocker.allInstances)
            {
                float distance = Vector3.Distance(projectorBlocker.transform.position, this.transform.position);
                // Only the blocker's own radius counts here; this rune's minDistance plays no
                // part.
                if (distance < projectorBlocker.radius)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Called as a standing stone is destroyed, while it still stands: each rune engraved near
        /// the position checks, once the stone is gone, whether a standing stone still holds it,
        /// and removes itself if none does.
        /// </summary>
        public static void checkSupportDestroyedNearPosition(Vector3 position)
        {
            foreach (RuneProjector projector in allProjectors)
            {
                ZNetView view = projector.GetComponent<ZNetView>();
                if (projector.placementBehavior == RunePlacementBehavior.StandingStoneOnly && view != null && view.IsValid() &&
                    Vector3.Distance(projector.transform.position, position) < SupportCheckRadius)
                {
                    projector.Invoke(nameof(removeIfUnsupported), SupportCheckDelay);
                }
            }
        }

        private void removeIfUnsupported()
        {
            foreach (Collider collider in Physics.OverlapSphere(transform.position, SupportReach))
            {
                if (!ValheimMod.isChild(transform, collider.transform) && ValheimMod.anyPrefixInTree(collider.gameObject, ValheimMod.standingStoneNames))
                {
                    return;
                }
            }
            Debug.Log("Rune " + Utils.GetPrefabName(gameObject) + " lost its standing stone, removing.");
            ZNetScene.instance.Destroy(gameObject);
        }

        public void setIntensity(float intensity)
        {
            // Scales alpha as well: white * 0.5 gives (0.5,0.5,0.5,0.5).
            projectorMaterial.SetColor("_Color", runeColor * intensity);
        }

        /// <summary>
        /// Order: orient, hide the vanilla marker, surface rule, rune spacing, blockers. Any false
        /// return sets the player's placement status first.
        /// </summary>
        public bool AdjustPlacementGhost(Player player, GameObject ghost, PlayerRaycast ray)
        {
            //place the sign flush with the surface
            if (normalToSurface)
            {
                // A normal pointing straight up keeps identity, because LookRotation along the up
                // vector is degenerate. Other surfaces face along the normal, tipped -90 on X and
                // 180 on Y.
                Quaternion tilt = (ray.hitInfo.normal.y == 1.0) ? Quaternion.identity : Quaternion.Euler(-90f, 180f, 0.0f);
                Quaternion facing = (ray.hitInfo.normal.y == 1.0) ? Quaternion.identity : Quaternion.LookRotation(ray.hitInfo.normal, Vector3.up);
                ghost.transform.rotation = facing * tilt;
            }

            //the *green wireframe outline when there are no blocking colliders near it.
            GameObject placementMarkerInstance = Traverse.Create(player).Field("m_placementMarkerInstance").GetValue() as GameObject;
            if (placementMarkerInstance != null)
            {
                placementMarkerInstance.SetActive(false);
            }

            //disallow if this is a placementBehavior:piece, and we didn't hit a rune
            if (placementBehavior == RunePlacementBehavior.PieceOnly)
            {
                // PieceOnly fails without a message and leaves the ghost visible.
                Piece piece = ray.hitInfo.collider.GetComponentInParent<Piece>();
                if (piece == null)
                {
                    setPlacementStatus(player, PlayerPatch.PLACEMENT_STATUS_INVALID);
                    return false;
                }
            }
            else if (placementBehavior == RunePlacementBehavior.StandingStoneOnly)
            {
                bool validPlacement = ValheimMod.anyPrefixInTree(ray.hitInfo.collider.gameObject, ValheimMod.standingStoneNames);
                // Runs on success too, where it fades out the same message if it is still on
                // screen.
                handleInvalidPlacementMessage(player, "$message_runemagic_onlyonstandingstone", !validPlacement);

                //disallow if this is a placementBehavior:standingstone, and we aren't on a standingstone.
                if (!validPlacement)
                {
                    setPlacementStatus(player, PlayerPatch.PLACEMENT_STATUS_INVALID);
                    return false;
                }
            }
            else if (placementBehavior == RunePlacementBehavior.GroundOnly)
            {
                bool validPlacement = ray.hitInfo.collider.GetComponent<Heightmap>() != null;
                handleInvalidPlacementMessage(player, "$message_runemagic_onlyonground", !validPlacement);

                //disallow if this is a placementBehavior:groundonly, and we aren't on the ground.
                if (!validPlacement)
                {
                    // GroundOnly, BreakableStoneOnly and blocker failures hide the ghost. The
                    // other failures leave it shown.
                    ghost.SetActive(false);
                    setPlacementStatus(player, PlayerPatch.PLACEMENT_STATUS_INVALID);
                    return false;
                }
            }
            else if (placementBehavior == RunePlacementBehavior.BreakableStoneOnly)
            {
                bool validPlacement = RockDestroyer.isDestructibleStone(ray.hitInfo.collider.gameObject);

                //hide the ghost if this is a placementBehavior:breakablestone, and we aren't on a breakable stone.
                if (!validPlacement)
                {
                    ghost.SetActive(false);
                    setPlacementStatus(player, PlayerPatch.PLACEMENT_STATUS_INVALID);
                    return false;
                }
            }

            // check for other nearby projectors
            if (ghost.GetComponentInChildren<RuneProjector>() != null && ghost.GetComponentInChildren<RuneProjector>().isTooNearOtherRunes())
            {
                // A status separate from INVALID, so being too close can be told apart from a bad
                // surface.
                setPlacementStatus(player, PlayerPatch.PLACEMENT_STATUS_TOO_CLOSE);
                return false;
            }

            // check for blocking projectors
            if (ghost.GetComponentInChildren<RuneProjector>() != null && ghost.GetComponentInChildren<RuneProjector>().isTooNearBlockers())
            {
                ghost.SetActive(false);
                setPlacementStatus(player, PlayerPatch.PLACEMENT_STATUS_INVALID);
                return false;
            }

            return true;
        }

        private void setPlacementStatus(Player player, int status)
        {
            // GetField returns null if the private field is absent, and SetValue then throws.
            var fieldInfo = player.GetType().GetField("m_placementStatus", BindingFlags.NonPublic | BindingFlags.Instance);
            fieldInfo.SetValue(player, status);
        }

        private void handleInvalidPlacementMessage(Player player, string message, bool show)
        {
            /**
             * Players wearing the helmet of pinning carry a constant help message that says
             * "Place sign", which interferes with messages like "only works on standing stone"
             *
             * By the time the message reaches here, there is no way to know if the message is the
             * vanilla one or one of ours, they are all just Localizable strings to the game
             *
             * So we fade out the text for vanilla messages to allow our message to display at full
             * opacity even though two are trying to share the same space
             */
            if (show)
            {
                player.Message(MessageType.TopLeft, message);
            }
            else
            {
                // Compares against the localized text of the same key. A 0.01 s fade that ignores
                // time scale hides our stale message almost at once.
                string localizedMessage = Localization.instance.Localize(message);
                if (MessageHud.instance.m_messageText.text == localizedMessage)
                {
                    MessageHud.instance.m_messageText.CrossFadeAlpha(0, 0.01f, true);
                }
            }
        }
    }
}
