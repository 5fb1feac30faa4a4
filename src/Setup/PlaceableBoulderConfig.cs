/*
 * Pairs a boulder prefab name with its display name; isPlaceableBoulder scans
 * ValheimMod.BoulderConfigs in order for an exact, case-sensitive prefab-name match and returns
 * false when none matches.
 */
using System;
using ValheimMod;

namespace ValheimMod.Setup
{
    public class PlaceableBoulderConfig
    {
        public string prefabName;
        public string displayName;

        public PlaceableBoulderConfig(string prefabName, string displayName)
        {
            this.prefabName = prefabName;
            this.displayName = displayName;
        }

        public static bool isPlaceableBoulder(string prefabName)
        {
            foreach (PlaceableBoulderConfig bc in ValheimMod.BoulderConfigs)
            {
                if (bc.prefabName.Equals(prefabName))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
