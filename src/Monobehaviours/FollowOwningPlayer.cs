/*
 * Each frame after the other updates, the client that owns this object's network view moves it
 * onto the local player's position, with the height pinned to lockYAt while m_lockYPos is set.
 */
using UnityEngine;

namespace ValheimMod.Monobehaviours
{
    class FollowOwningPlayer : MonoBehaviour
    {
        public bool m_lockYPos = true;
        public float lockYAt = 0;

        private ZNetView netView;

        private void Awake()
        {
            netView = GetComponent<ZNetView>();
        }
        private void LateUpdate()
        {
            if (netView.IsOwner() && Player.m_localPlayer != null)
            {
                Vector3 pos = Player.m_localPlayer.transform.position;
                if (m_lockYPos)
                {
                    pos.y = lockYAt;
                }
                transform.position = pos;
            }
        }
    }
}
