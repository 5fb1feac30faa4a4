using System;
using System.Collections;
using UnityEngine;

namespace ValheimMod
{
    /// <summary>
    /// Runs callbacks after a delay, through a coroutine on the owner, so they stop with it.
    /// </summary>
    class DelayedExecutor
    {
        private readonly MonoBehaviour owner;

        public DelayedExecutor(MonoBehaviour owner)
        {
            this.owner = owner;
        }

        /// <summary>
        /// The callback gets the same handle that this returns.
        /// </summary>
        public InvokeId DelayExecute(float seconds, Action<InvokeId> callback)
        {
            InvokeId id = null;
            id = new InvokeId(owner.StartCoroutine(executeAfter(seconds, () => callback(id))));
            return id;
        }

        private static IEnumerator executeAfter(float seconds, Action action)
        {
            yield return new WaitForSeconds(seconds);
            action();
        }
    }
}
