/*
 * Keeps a static registry of live blockers, each with a radius; instances add themselves in Awake
 * and remove themselves in OnDestroy.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValheimMod.Monobehaviours
{
    class RuneProjectorBlocker : MonoBehaviour
    {
        public float radius = 0;
        public static HashSet<RuneProjectorBlocker> allInstances = new HashSet<RuneProjectorBlocker>();

        void Awake()
        {
            allInstances.Add(this);
        }

        void OnDestroy()
        {
            allInstances.Remove(this);
        }
    }


    
}
