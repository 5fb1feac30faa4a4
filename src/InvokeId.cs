/*
 * Holds one Unity Coroutine handle, fixed at construction in a readonly field.
 */
using UnityEngine;

namespace ValheimMod
{
    class InvokeId
    {
        public readonly Coroutine coroutine;

        public InvokeId(Coroutine coroutine)
        {
            this.coroutine = coroutine;
        }
    }
}
