/*
 * Turns recipe config objects into Valheim crafting recipes and build-piece costs, and installs
 * them into ObjectDB. Both setup methods first fill a static map from station name to crafting
 * station, taken from the recipes already in ObjectDB. Then, for each config, they either build a
 * new Recipe or rewrite an existing Piece's cost and station, and they resolve resource names to
 * item prefabs through constructRequirements. The enabled flag decides whether item recipes are
 * re-added after any old ones are removed, and whether pieces are added to or removed from the
 * build table of a named item. The station map is built on the first call and then reused as it
 * is.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ValheimMod.Setup;

namespace ValheimMod
{
    /// <summary>
    /// Describes one item recipe. A null station leaves the recipe without a crafting station, and
    /// null resources give an empty requirement list.
    /// </summary>
    public class ItemRecipeConfig
    {
        public string itemName;
        public string stationName;
        public Dictionary<string, int> resources;
        public int quantity;
        public int minStationLevel;

        /// <summary>
        /// Only itemName is needed; the defaults give a recipe that yields one unit, with no
        /// station, no cost and a minimum station level of 0.
        /// </summary>
        public ItemRecipeConfig(string itemName, string stationName = null, Dictionary<string, int> requiredResources = null, int quantity = 1, int minStationLevel = 0)
        {
            this.itemName = itemName;
            this.stationName = stationName;
            this.resources = requiredResources;
            this.quantity = quantity;
            this.minStationLevel = minStationLevel;

        }
    }

    class RecipeHandler
    {
        /// <summary>
        /// Maps a station prefab name to its station and stays null until the first setup call. It
        /// only holds stations that at least one recipe in ObjectDB used at that time.
        /// </summary>
        public static Dictionary<string, CraftingStation> craftingStations;

        // Configure item recipes by setting up data for each ItemRecipeConfig instance
        public static void setupItemRecipes(List<ItemRecipeConfig> recipes, bool enabled)
        {
            cacheCraftingStations();

            foreach (ItemRecipeConfig recipeConfig in recipes)
            {
                Recipe recipe = createRecipe(recipeConfig);

                // createRecipe returns null only when the item prefab is not found, so that config
                // is logged and skipped.
                if (recipe == null)
                {
                    Debug.LogError($"[RecipeHandler] Recipe creation failed for item {recipeConfig.itemName}");
                }
                else
                {

                    // Delete recipe if one already exists
                    int removedRecipes = ObjectDB.instance.m_recipes.RemoveAll(x => x.name == recipe.name);
                    // RemoveAll runs before the enabled check. With enabled false, a recipe named
                    // Recipe_<item> is deleted and nothing replaces it. With enabled true, any
                    // existing copy is replaced, so repeated calls leave exactly one.
                    if (removedRecipes > 0)
                    {
                        Debug.Log($"[RecipeHandler] Removed recipe ({recipe.name}): {removedRecipes}");
                    }

                    if (enabled)
                    {
                        ObjectDB.instance.m_recipes.Add(recipe);
                        Debug.Log($"[RecipeHandler] Added recipe: {recipe.name}");
                    }
                }
            }
        }

        public static void setupPieceRecipes(List<PieceRecipeConfig> recipes, bool enabled)
        {
            cacheCraftingStations();

            foreach (PieceRecipeConfig recipeConfig in recipes)
            {
                Piece piece = recipeConfig.prefab.GetComponent<Piece>();
                // Prefabs without a Piece are skipped before their cost is touched.
                if (piece == null)
                {
                    Debug.LogError($"Prefab {recipeConfig.prefab.name} doesn't have a {typeof(Piece)} component");
                    continue;
                }

                // The cost is overwritten whether enabled is true or false.
                piece.m_resources = constructRequirements(recipeConfig.resources);

                if (!string.IsNullOrEmpty(recipeConfig.craftingStation))
                {
                    // An unknown station name is logged together with the known keys, and the
                    // piece's current station is left unchanged.
                    if (!craftingStations.ContainsKey(recipeConfig.craftingStation))
                    {
                        Debug.LogWarning($"[RecipeHandler] Could not find crafting station for {recipeConfig.prefab.name}: {recipeConfig.craftingStation}");
                        string availableStations = string.Join(", ", craftingStations.Keys);
                        Debug.Log("[RecipeHandler] Available Stations: " + availableStations);
                    }
                    else
                    {
                        piece.m_craftingStation = craftingStations[recipeConfig.craftingStation];
                    }
                }

                // Configure the piece table for this object so that it's available from a build menu

                GameObject pieceTableItem = ObjectDB.instance.GetItemPrefab(recipeConfig.pieceTableItem);
                // The build menu shows the pieces in the PieceTable stored in this item's shared
                // data.
                ItemDrop pieceTableItemDropComponent = pieceTableItem.GetComponent<ItemDrop>();

                PieceTable pieceTable = pieceTableItemDropComponent.m_itemData.m_shared.m_buildPieces;
                // The Contains checks make both branches idempotent: enabling twice adds the
                // prefab once, and disabling a prefab that is not in the table does nothing.
                if (enabled && !pieceTable.m_pieces.Contains(recipeConfig.prefab))
                {
                    pieceTable.m_pieces.Add(recipeConfig.prefab);
                }
                else if (!enabled && pieceTable.m_pieces.Contains(recipeConfig.prefab))
                {
                    pieceTable.m_pieces.Remove(recipeConfig.prefab);
                }
            }
        }

        private static void cacheCraftingStations()
        {
            // Caches all the crafting stations in the game so that runestones can require other stations
            if (craftingStations == null)
            {
                craftingStations = new Dictionary<string, CraftingStation>();

                foreach (Recipe r in ObjectDB.instance.m_recipes)
                {
                    // The first recipe seen for each station name wins; the ContainsKey check
                    // keeps Add from throwing on later duplicates.
                    if (r.m_craftingStation != null && !craftingStations.ContainsKey(r.m_craftingStation.name))
                    {
                        craftingStations.Add(r.m_craftingStation.name, r.m_craftingStation);
                    }
                }
            }
        }

        private static Recipe createRecipe(ItemRecipeConfig recipeConfig)
        {
            // The instance is created before the item lookup and is simply dropped when the method
            // returns null.
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            GameObject item = ObjectDB.instance.GetItemPrefab(recipeConfig.itemName);

            if (item == null)
            {
                Debug.LogWarning($"[RecipeHandler] Could not find item prefab ({recipeConfig.itemName})");
                return null;
            }

            // Configure recipe - this gets a prefab
            recipe.name = "Recipe_" + recipeConfig.itemName;
            // The recipe produces the ItemDrop of the looked-up prefab, and m_amount units are
            // crafted at once.
            recipe.m_item = item.GetComponent<ItemDrop>();
            recipe.m_amount = recipeConfig.quantity;
            recipe.m_enabled = true;
            recipe.m_minStationLevel = recipeConfig.minStationLevel;

            // As for pieces, an unknown station is only logged, which leaves this recipe with no
            // station.
            if (!string.IsNullOrEmpty(recipeConfig.stationName))
            {
                if (!craftingStations.ContainsKey(recipeConfig.stationName))
                {
                    Debug.LogWarning($"[RecipeHandler] Could not find crafting station for {recipeConfig.itemName}: {recipeConfig.stationName}");
                    string availableStations = string.Join(", ", craftingStations.Keys);
                    Debug.Log("[RecipeHandler] Available Stations: " + availableStations);
                }
                else
                {
                    recipe.m_craftingStation = craftingStations[recipeConfig.stationName];
                }
            }

            recipe.m_resources = constructRequirements(recipeConfig.resources);

            return recipe;
        }

        private static Piece.Requirement[] constructRequirements(Dictionary<string, int> resources)
        {
            List<Piece.Requirement> requirements = new List<Piece.Requirement>();

            // Null resources give an empty array, which makes the recipe or piece free.
            if (resources != null)
            {
                foreach (KeyValuePair<string, int> pair in resources)
                {
                    GameObject req = ObjectDB.instance.GetItemPrefab(pair.Key);
                    // Unknown names are logged and dropped, so the array can be shorter than the
                    // dictionary.
                    if (req == null)
                    {
                        Debug.LogError($"[RecipeHandler] Could not find requirement ({pair.Key})");
                        continue;
                    }
                    ItemDrop item = req.GetComponent<ItemDrop>();
                    // This writes to the shared prefab's item data, setting its drop prefab to the
                    // prefab itself.
                    item.m_itemData.m_dropPrefab = req;
                    // The per-level amount equals the base amount. For example, {"Stone": 5} costs
                    // 5 stone, plus 5 more per level.
                    requirements.Add(new Piece.Requirement()
                    {
                        m_amount = pair.Value,
                        m_amountPerLevel = pair.Value,
                        m_resItem = req.GetComponent<ItemDrop>()
                    });
                }
            }

            return requirements.ToArray();
        }
    }
}
