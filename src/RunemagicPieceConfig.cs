/*
 * Reads per-rune settings from ConfigLoader: whether a rune is enabled and how much energy a piece
 * costs. An instance pairs a biome with a piece name and checks its own enable key. The static
 * helpers build their keys from the prefab name of a placed Piece's game object.
 */
using UnityEngine;
using ValheimMod.Setup;

namespace ValheimMod
{
    public class RunemagicPieceConfig
    {
        public Heightmap.Biome biome { get; }
        public string pieceName { get; }

        public RunemagicPieceConfig(Heightmap.Biome biome, string pieceName)
        {
            this.biome = biome;
            this.pieceName = pieceName;
        }

        public static float getEnergyCost(Piece piece)
        {
            string prefabName = Utils.GetPrefabName(piece.gameObject);
            string costName = "energyCost_" + prefabName;
            // A missing energyCost_ key makes the cost 0.
            float cost = ConfigLoader.containsKey(costName, false) ? ConfigLoader.getFloat(costName, false) : 0f;
            // The match skips both the config cost and size scaling.
            if (prefabName.Equals("runemagic_passive_Decumberance"))
            {
                return ScriptableObjects.SE_Decumberance.getCostPerSecond(Player.m_localPlayer);
            }

            // Resizable runes scale the configured cost by their size: a cost of 5 at size 2 gives
            // 10.
            if (piece.gameObject.GetComponent<ResizableRune>() != null)
            {
                float runeSize = piece.gameObject.GetComponent<ResizableRune>().getSize();
                cost *= runeSize;
            }

            return cost;
        }

        public static bool isPassiveEffect(Piece piece)
        {
            // The check runs on the instance name, and "_passive_" anywhere in it counts.
            return piece.gameObject.name.Contains("_passive_");
        }

        public bool isEnabled()
        {
            string configKey = "enableRune_" + pieceName;
            // A missing enableRune_ key is logged and treated as disabled, not as an error.
            if (!ConfigLoader.containsKey(configKey, false))
            {
                Debug.Log("Missing key " + configKey + ", defaulting to disabled");
                return false;
            }

            return ConfigLoader.getBool(configKey, false);
        }

        public static bool isEnabled(Piece piece)
        {
            string configKey = "enableRune_" + Utils.GetPrefabName(piece.gameObject);
            if (!ConfigLoader.containsKey(configKey, false))
            {
                Debug.Log("Missing key " + configKey + ", defaulting to disabled");
                return false;
            }

            return ConfigLoader.getBool(configKey, false);
        }
    }
}
