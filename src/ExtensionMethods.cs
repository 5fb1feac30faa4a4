using UnityEngine;

namespace ValheimMod
{
    public static class ExtensionMethods
    {
        /// <summary>
        /// The status effect of that name in the object database, or null; the game itself looks
        /// them up by name hash.
        /// </summary>
        public static StatusEffect GetStatusEffect(this ObjectDB objectDB, string name)
        {
            return objectDB.m_StatusEffects.Find(effect => effect != null && effect.name == name);
        }

        /// <summary>
        /// ValheimMod.getComponentInChildrenAll as an extension: inactive children included, default
        /// when nothing is found.
        /// </summary>
        public static T getComponentInChildrenAll<T>(this GameObject obj)
        {
            return ValheimMod.getComponentInChildrenAll<T>(obj);
        }
    }
}
