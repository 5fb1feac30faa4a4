/*
 * Checks the transform's world position on each SUpdate tick from the SlowUpdate base. When the
 * position differs from the last recorded value, every registered delegate is called with the
 * GameObject, the old position and the new position. Several moves between ticks produce a single
 * notification.
 */
using System.Collections.Generic;
using UnityEngine;
using ValheimMod.Setup;

namespace ValheimMod.Monobehaviours
{
    class MovementListener : SlowUpdate
    {
        List<OnMovementDetected> listeners = new List<OnMovementDetected>();
        Vector3 position;

        public delegate void OnMovementDetected(GameObject source, Vector3 prevPos, Vector3 newPos);

        public override void Awake()
        {
            base.Awake();
            // The starting position is the baseline, so the initial placement raises no callback.
            position = transform.position;
        }

        public override void OnDestroy()
        {
            base.OnDestroy();
        }

        public override void SUpdate()
        {
            base.SUpdate();
            if (this.transform.position != position)
            {
                foreach (var listener in listeners)
                {
                    listener.Invoke(this.gameObject, position, this.transform.position);
                }
                // The position is recorded only after the callbacks, so listeners receive both the
                // old and the new position.
                position = transform.position;
            }
        }

        public void addListener(OnMovementDetected listener)
        {
            // Duplicates are not checked, so a delegate added twice is called twice per move.
            listeners.Add(listener);
        }
    }
}
