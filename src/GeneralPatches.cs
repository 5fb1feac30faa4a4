/*
 * Injects the mod's custom content into the game's startup through Harmony patches. The ZNetScene
 * Awake prefix adds registered prefabs to the scene's prefab list. The ObjectDB Awake and
 * CopyOtherDB postfixes add items, recipes, status effects and boulder features. The ZoneSystem
 * Start postfix does world setup: rune stones, water colliders, materials, vehicle removal and
 * terrain height bounds. CustomContentSetupHandler keeps static lists that Register calls fill,
 * and the patched methods read them, so content must be registered before those game methods run
 * or it is not injected.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace ValheimMod
{
    [HarmonyPatch(typeof(ZoneSystem), "Start")]
    public static class ZoneSystem_Start_Patch
    {
        public static void Postfix()
        {
            Debug.Log("ZoneSystem_Start_Patch ran");
            // Passes the mod's enabled flag, so rune stones get their accumulator set or cleared
            // to match it.
            Patches.RuneStonePatch.setAccumulatorOnRuneStones(ValheimMod.isModEnabled);
            // set up colliders in every water
            Monobehaviours.WaterSurfaceManager.addToWaterVolumes();

            //register materials here. not the most elegant place probably but it works
            Monobehaviours.MaterialReplacer.RegisterMaterials();

            
            // FindObjectsOfTypeAll also returns loaded prefabs and inactive objects, not just
            // Piece objects active in the scene.
            var pieces = Resources.FindObjectsOfTypeAll<Piece>();
            foreach (Piece p in pieces)
            {
                //Set viking vehicles as removable independent of their workbench status, so they are not owner-protected 
                // (They are automatically set as child pieces to their workbench which causes this)

                //ideally i just remove the privateArea script, neccesitating the re-associatation of every piece with its parent area, but that seems a lot harder
                if(p.gameObject.name.Equals("Karve") || p.gameObject.name.Equals("Raft") || p.gameObject.name.Equals("VikingShip"))
                {
                    // The names are compared exactly. Instances created with Instantiate get a
                    // "(Clone)" suffix and won't match, so only objects named exactly Karve, Raft
                    // or VikingShip are changed.
                    p.m_canBeRemoved = true;
                }
            }

            TerrainHolder.determineTerrainHeightBounds();
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    public static class ZNetScene_Awake_Patch
    {
        /// <summary>
        /// Runs before the original Awake, so the added prefabs are already in m_prefabs when Awake
        /// executes.
        /// </summary>
        public static bool Prefix(ZNetScene __instance)
        {
            Debug.Log("ZNetScene_Awake_Patch ran");
            CustomContentSetupHandler.TryRegisterPrefabs(__instance);

            return true; // let the original method run
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    public static class ObjectDB_CopyOtherDB_Patch
    {
        /// <summary>
        /// CopyOtherDB and Awake run the same sequence. The item and status effect steps skip
        /// entries that already exist, so running both adds nothing twice.
        /// </summary>
        public static void Postfix()
        {
            Debug.Log("ObjectDB_CopyOtherDB_Patch ran");
            CustomContentSetupHandler.TryRegisterItems();
            CustomContentSetupHandler.TryRegisterRecipes();
            CustomContentSetupHandler.TryRegisterStatusEffects();
            BoulderSetupHandler.SetUpCustomBoulderFeatures();
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    public static class ObjectDB_Awake_Patch
    {
        /// <summary>
        /// Priority 600 is above Harmony's default of 400, so this postfix runs ahead of other
        /// postfixes that use the default priority.
        /// </summary>
        [HarmonyPriority(600)]
        public static void Postfix()
        {
            Debug.Log("ObjectDB_Awake_Patch ran");
            CustomContentSetupHandler.TryRegisterItems();
            CustomContentSetupHandler.TryRegisterRecipes();
            CustomContentSetupHandler.TryRegisterStatusEffects();
            BoulderSetupHandler.SetUpCustomBoulderFeatures();
        }

    }

    public static class CustomContentSetupHandler
    {
        /// <summary>
        /// These lists only grow. The Try methods read them each time they are called, so a later
        /// call also picks up content registered since the last one.
        /// </summary>
        public static readonly List<GameObject> RegisteredItemPrefabs = new List<GameObject>();
        public static readonly List<GameObject> RegisteredNonItemPrefabs = new List<GameObject>();
        public static readonly List<ItemRecipeConfig> RegisteredRecipes = new List<ItemRecipeConfig>();
        public static readonly List<Setup.PieceRecipeConfig> RegisteredPieceRecipes = new List<Setup.PieceRecipeConfig>();
        public static readonly List<StatusEffect> RegisteredStatusEffects = new List<StatusEffect>();

        public static GameObject RegisterItem(string prefabName)
        {
            GameObject prefab = AssetLoader.GetPrefabFromAssetBundle(prefabName);
            RegisteredItemPrefabs.Add(prefab);
            return prefab;
        }
        /// <summary>
        /// The components are attached to the prefab asset itself before it is registered. Because
        /// of that, every instance spawned from it carries them.
        /// </summary>
        public static GameObject RegisterPrefab(string prefabName, params Type[] components)
        {
            var prefab = AssetLoader.GetPrefabFromAssetBundle(prefabName);
            if (prefab == null)
            {
                throw new System.Exception("Missing prefab " + prefabName);
            }

            foreach (var component in components)
            {
                prefab.AddComponent(component);
            }
            return RegisterPrefab(prefab);
        }
        public static GameObject RegisterPrefab(GameObject prefab)
        {
            var renderers = prefab.GetComponentsInChildren<MeshRenderer>();

            foreach (var r in renderers)
            {
                // Reading r.material gives the renderer its own material instance, so the shader
                // swap below affects only this renderer.
                Material mat = r.material;
                if(mat.shader.name.Equals("Standard")){
                    // Looks up the shader again by its name at runtime and puts the result in
                    // place of the reference the bundle loaded.
                    mat.shader = Shader.Find(mat.shader.name);
                }
            }
            RegisteredNonItemPrefabs.Add(prefab);
            return prefab;
        }

        public static void RegisterRecipe(ItemRecipeConfig recipe)
        {
            RegisteredRecipes.Add(recipe);
        }
        public static void RegisterRecipe(Setup.PieceRecipeConfig recipe)
        {
            RegisteredPieceRecipes.Add(recipe);
        }
        public static void RegisterStatusEffect(StatusEffect effect)
        {
            RegisteredStatusEffects.Add(effect);
        }

        /// <summary>
        /// Contains is a linear search, and it stops a prefab from being added again when Awake
        /// runs more than once.
        /// </summary>
        public static void TryRegisterPrefabs(ZNetScene zNetScene)
        {
            if (zNetScene == null) return;

            foreach (var prefab in RegisteredItemPrefabs)
            {
                if (!zNetScene.m_prefabs.Contains(prefab))
                {
                    zNetScene.m_prefabs.Add(prefab);
                }
            }

            foreach (var prefab in RegisteredNonItemPrefabs)
            {
                if (!zNetScene.m_prefabs.Contains(prefab))
                {
                    zNetScene.m_prefabs.Add(prefab);
                }
            }
        }
        public static bool IsObjectDBReady()
        {
            // Ready means an instance exists, its item list is not empty, and the item "Amber"
            // resolves.
            return ObjectDB.instance != null &&
                ObjectDB.instance.m_items.Count > 0 &&
                ObjectDB.instance.GetItemPrefab("Amber") != null;
        }

        public static void TryRegisterItems()
        {
            if (!IsObjectDBReady()) return;

            foreach (var prefab in RegisteredItemPrefabs)
            {
                var itemDrop = prefab.GetComponent<ItemDrop>();
                // An item is added only if it has an ItemDrop and its hash isn't known yet. For
                // example, a second call after CopyOtherDB finds every item present and adds none.
                if (itemDrop != null && ObjectDB.instance.GetItemPrefab(ObjectDB.instance.GetPrefabHash(prefab)) == null)
                {
                    ObjectDB.instance.m_items.Add(prefab);
                }
            }

            // UpdateItemHashes is not public, so it is reached through reflection. If GetMethod
            // finds nothing, the Invoke call below throws.
            var updateItemHashes = typeof(ObjectDB).GetMethod("UpdateItemHashes", BindingFlags.NonPublic | BindingFlags.Instance);
            updateItemHashes.Invoke(ObjectDB.instance, new object[] { });
        }

        public static void TryRegisterRecipes()
        {
            if (!IsObjectDBReady()) return;

            // The true flag registers the recipes, while TryUnregisterRecipes passes false for the
            // same lists.
            RecipeHandler.setupItemRecipes(RegisteredRecipes, true);
            RecipeHandler.setupPieceRecipes(RegisteredPieceRecipes, true);
        }
        public static void TryUnregisterRecipes()
        {
            if (!IsObjectDBReady()) return;

            RecipeHandler.setupItemRecipes(RegisteredRecipes, false);
            RecipeHandler.setupPieceRecipes(RegisteredPieceRecipes, false);
        }

        public static void TryRegisterStatusEffects()
        {
            if (!IsObjectDBReady()) return;

            foreach (var effect in RegisteredStatusEffects)
            {
                // Effects are matched by name, so an existing effect with the same name blocks the
                // add.
                StatusEffect existingEffect = ExtensionMethods.GetStatusEffect(ObjectDB.instance, effect.name);
                if (existingEffect == null)
                {
                    ObjectDB.instance.m_StatusEffects.Add(effect);
                }
            }
        }

        public static void DropItems(List<GameObject> loot, Vector3 centerPos, float dropHemisphereRadius = 0.5f)
        {
            foreach (var item in loot)
            {
                // Set position and rotation
                Vector3 insideUnitSphere = UnityEngine.Random.insideUnitSphere * dropHemisphereRadius;
                // Flipping y keeps each drop in the upper hemisphere. For example, (0.4, -0.6,
                // 0.2) scaled by 0.5 becomes (0.2, 0.3, 0.1).
                insideUnitSphere.y = Mathf.Abs(insideUnitSphere.y);
                item.transform.position = centerPos + insideUnitSphere;
                // Only the yaw is randomised, and the integer Range gives whole degrees from 0 to
                // 359.
                item.transform.rotation = Quaternion.Euler(0, UnityEngine.Random.Range(0, 360), 0);

                // Add some physics
                Rigidbody rigidbody = item.GetComponent<Rigidbody>();
                if (rigidbody != null)
                {
                    Vector3 force = UnityEngine.Random.insideUnitSphere;
                    force.y = Mathf.Abs(force.y);
                    // VelocityChange ignores mass, so each body gains up to 5 m/s in a random
                    // upward direction.
                    rigidbody.AddForce(force * 5f, ForceMode.VelocityChange);
                }
            }
        }

    }
}
