/*
 * Plain data for one buildable piece: its prefab, piece table item name, resource costs as
 * name-to-amount pairs, and a crafting station name that defaults to empty.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValheimMod.Setup
{
    public class PieceRecipeConfig
    {
        public GameObject prefab;
        public string pieceTableItem;
        public string craftingStation;
        public Dictionary<string, int> resources;

        public PieceRecipeConfig(GameObject prefab, string pieceTableItem, Dictionary<string, int> resources, string craftingStation = "")
        {
            this.prefab = prefab;
            this.pieceTableItem = pieceTableItem;
            this.resources = resources;
            this.craftingStation = craftingStation;
        }
    }
}
