/*
 * Components implementing this adjust a placement ghost from the player's raycast hit.
 */
using UnityEngine;

namespace ValheimMod
{
    public interface PlacementGhostBehavior
    {
        bool AdjustPlacementGhost(Player player, GameObject ghost, PlayerRaycast ray);
    }
}
