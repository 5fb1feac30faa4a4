using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace ValheimMod.Monobehaviours
{
    //puts an arbitrary text field on a gameobject. Handy for documenting markup or sharing notes with collaborators

    public class Documentation : MonoBehaviour
    {
        /// <summary>
        /// Holds notes only; no code reads it.
        /// </summary>
        public string comment;
    }
}
