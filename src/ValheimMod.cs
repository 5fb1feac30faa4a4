/*
 * Sets up a BepInEx plugin for the game that registers the RuneFocus item, its rune pieces,
 * terrain-modifier and effect prefabs, status effects and recipes in Awake, then applies every
 * Harmony patch in the assembly. The static piece table captured in Awake is shared state:
 * enableMod, disableMod, the analytics cache and isPiecePlaceableByRuneFocus all read it, so Awake
 * must run before any of them. enableMod and disableMod switch the whole feature set on and off at
 * runtime by editing pieces, item instances, recipes and rune stones together. Nested patch
 * classes add debug behaviour to the player and to jumping, each returning at once unless DEV_MODE
 * is set. The remaining static helpers search and tag GameObject hierarchies.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;
using Valheim.UI;
using ValheimMod.Monobehaviours;
using ValheimMod.ScriptableObjects;
using ValheimMod.Setup;
using ValheimMod.Util;
using static Terminal;
using static ValheimMod.Patches.WearNTearPatch;

namespace ValheimMod
{
  /// <summary>
  /// The plugin attribute takes its identity from the constants below, and the two process
  /// attributes let the plugin load in both the client and the dedicated server executables.
  /// </summary>
  [BepInPlugin(GUID, NAME, VERSION)]
  [BepInProcess("valheim.exe"), BepInProcess("valheim_server.exe")]
  public class ValheimMod : BaseUnityPlugin
  {

    public const string VERSION = "1.1.22";
    public const string GUID = "oblatix.RuneMagic";
    public const string NAME = "RuneMagic";

    public static readonly bool DEV_MODE = false;
    public static readonly Platform PLATFORM = Platform.THUNDERSTORE;

    /// <summary>
    /// Harmony instance keyed by the plugin GUID; Awake calls PatchAll on it last, which applies
    /// every HarmonyPatch class in this assembly, including the nested debug patches below.
    /// </summary>
    readonly Harmony harmony = new Harmony(GUID);

    /// <summary>
    /// Each name appears twice, once plain and once with the "(Clone)" suffix Unity appends to
    /// instantiated copies, so a lookup by GameObject.name matches both a prefab and its spawned
    /// instances.
    /// </summary>
    public static readonly HashSet<string> resizableTerrainModifierNames = new HashSet<string>{"runemagic_raise", "runemagic_lower", "runemagic_flatten", "runemagic_reset", "runemagic_raise(Clone)", "runemagic_lower(Clone)", "runemagic_flatten(Clone)", "runemagic_reset(Clone)", "runemagic_LevelTerrain", "runemagic_LevelTerrain(Clone)", "runemagic_LowerTerrain", "runemagic_LowerTerrain(Clone)", "runemagic_LowerTerrainAnimated", "runemagic_LowerTerrainAnimated(Clone)", "runemagic_RaiseTerrain", "runemagic_RaiseTerrain(Clone)", "runemagic_RestoreTerrain", "runemagic_RestoreTerrain(Clone)"};

    /// <summary>
    /// Each entry pairs a boulder prefab name with a localization token; cacheDataForAnalytics adds
    /// every prefabName here to the analytics piece names.
    /// </summary>
    public static readonly List<PlaceableBoulderConfig> BoulderConfigs = new List<PlaceableBoulderConfig>
    {
      new PlaceableBoulderConfig("MountainGraveStone01", "$piece_runemagic_stone_waystone"),
      new PlaceableBoulderConfig("Rock_7", "$piece_runemagic_stone_menhir"),
      new PlaceableBoulderConfig("Rock_3", "$piece_runemagic_stone_boulder"),
      new PlaceableBoulderConfig("widestone", "$piece_runemagic_stone_capstone"),
      new PlaceableBoulderConfig("highstone", "$piece_runemagic_stone_monolith"),
      new PlaceableBoulderConfig("rock4_coast", "$piece_runemagic_stone_slab"),
      new PlaceableBoulderConfig("rock2_mountain", "$piece_runemagic_stone_tor"),
      new PlaceableBoulderConfig("rock1_mountain", "$piece_runemagic_stone_batholith"),
      new PlaceableBoulderConfig("rock3_mountain", "$piece_runemagic_stone_arete"),
      new PlaceableBoulderConfig("HeathRockPillar", "$piece_runemagic_stone_megalith"),
    };

    public static readonly List<string> standingStoneNames = new List<string>()
    {
      "runemagic_StandingStone",
      "Rock_7",
      "MountainGraveStone01",
    };

    /// <summary>
    /// Assigns each piece or prefab name to a biome. Only the reference is readonly: Awake appends
    /// one more Plains entry to this list in dev mode.
    /// </summary>
    public static readonly List<RunemagicPieceConfig> runemagicPieceConfigs = new List<RunemagicPieceConfig>
    {
      new RunemagicPieceConfig(Heightmap.Biome.Meadows, "runemagic_RestoreTerrain"),
      new RunemagicPieceConfig(Heightmap.Biome.Meadows, "runemagic_passive_Alertness"),
      new RunemagicPieceConfig(Heightmap.Biome.Meadows, "MountainGraveStone01"),
      new RunemagicPieceConfig(Heightmap.Biome.Meadows, "Rock_3"),

      new RunemagicPieceConfig(Heightmap.Biome.BlackForest, "runemagic_LevelTerrain"),
      new RunemagicPieceConfig(Heightmap.Biome.BlackForest, "runemagic_CanopyRune"),
      new RunemagicPieceConfig(Heightmap.Biome.BlackForest, "Rock_7"),
      new RunemagicPieceConfig(Heightmap.Biome.BlackForest, "widestone"),
      new RunemagicPieceConfig(Heightmap.Biome.BlackForest, "runemagic_passive_BoatPropulsion"),
      new RunemagicPieceConfig(Heightmap.Biome.BlackForest, "runemagic_ShatteringRune"),

      new RunemagicPieceConfig(Heightmap.Biome.Swamp, "runemagic_DryLandRune"),
      new RunemagicPieceConfig(Heightmap.Biome.Swamp, "runemagic_CalmWatersRune"),
      new RunemagicPieceConfig(Heightmap.Biome.Swamp, "runemagic_BlastingRune"),
      new RunemagicPieceConfig(Heightmap.Biome.Swamp, "highstone"),

      new RunemagicPieceConfig(Heightmap.Biome.Mountain, "runemagic_passive_WaterWalking"),
      new RunemagicPieceConfig(Heightmap.Biome.Mountain, "runemagic_passive_Decumberance"),
      new RunemagicPieceConfig(Heightmap.Biome.Mountain, "rock4_coast"),
      new RunemagicPieceConfig(Heightmap.Biome.Mountain, "rock2_mountain"),
      new RunemagicPieceConfig(Heightmap.Biome.Mountain, "rock1_mountain"),
      new RunemagicPieceConfig(Heightmap.Biome.Mountain, "rock3_mountain"),
      
      new RunemagicPieceConfig(Heightmap.Biome.Plains, "runemagic_RepairRune"),
      new RunemagicPieceConfig(Heightmap.Biome.Plains, "HeathRockPillar"),
    };

    /// <summary>
    /// m_name identifies the tutorial, while the label, text and topic fields hold localization
    /// tokens rather than display text.
    /// </summary>
    public static Tutorial.TutorialText RuneFocusTutorial = new Tutorial.TutorialText
    {
      m_name = "runeFocusTutorial",
      m_label = "$item_runemagic_runefocus",
      m_text = "$tutorial_runemagic_runefocus_text",
      m_topic = "$tutorial_runemagic_runefocus_topic"
    };

    public static Tutorial.TutorialText RuneDiscoveredTutorial = new Tutorial.TutorialText
    {
      m_name = "runeDiscoveredTutorial",
      m_label = "$tutorial_runemagic_runicmagic_topic",
      m_text = "$tutorial_runemagic_runicmagic_text",
      m_topic = "$tutorial_runemagic_runicmagic_topic"
    };

    /// <summary>
    /// Only enableMod and disableMod change this flag; it starts true, matching the state Awake
    /// leaves the mod in.
    /// </summary>
    public static bool isModEnabled {get; private set;} = true;
    
    /// <summary>
    /// Created near the end of Awake; DevModeLog(Exception) adds to its exceptions list in every
    /// mode, so the instance has to exist before that overload is called.
    /// </summary>
    public static Analytics analytics;
    
    /// <summary>
    /// isRuneFocus compares item m_shared.m_name against this token to recognise both RuneFocus
    /// prefabs and item instances.
    /// </summary>
    public const string RuneFocusItemDropName = "$item_runemagic_runefocus";
    /// <summary>
    /// Null until Awake registers the RuneFocus item; enableMod assigns this same table back to
    /// every RuneFocus item it finds.
    /// </summary>
    private static PieceTable runeFocusPieceTable;

    /// <summary>
    /// Both lists are rebuilt by cacheDataForAnalytics and returned as-is by the getters below.
    /// </summary>
    private static List<string> analyticsPieceNames = new List<string>();
    private static List<string> engravedRunePrefabNames = new List<string>();

    void Awake()
    {
      // Config files are upgraded and translations loaded before any content is registered.
      ConfigLoader.UpgradeConfigFiles();
      LocalizationManager.LoadTranslations();
      
      // Takes the build piece table of the registered RuneFocus item and empties it, so the table
      // holds exactly the rune prefabs added below.
      runeFocusPieceTable = CustomContentSetupHandler.RegisterItem("RuneFocus").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
      runeFocusPieceTable.m_pieces.Clear();

      runeFocusPieceTable.m_pieces.Add(CustomContentSetupHandler.RegisterPrefab("Runes/runemagic_RestoreTerrain"));
      runeFocusPieceTable.m_pieces.Add(CustomContentSetupHandler.RegisterPrefab("Runes/runemagic_LevelTerrain"));
      runeFocusPieceTable.m_pieces.Add(CustomContentSetupHandler.RegisterPrefab("Runes/runemagic_ShatteringRune"));
      runeFocusPieceTable.m_pieces.Add(CustomContentSetupHandler.RegisterPrefab("Runes/runemagic_BlastingRune"));
      runeFocusPieceTable.m_pieces.Add(CustomContentSetupHandler.RegisterPrefab("Runes/runemagic_passive_Alertness"));
      runeFocusPieceTable.m_pieces.Add(CustomContentSetupHandler.RegisterPrefab("Runes/runemagic_passive_BoatPropulsion"));
      runeFocusPieceTable.m_pieces.Add(CustomContentSetupHandler.RegisterPrefab("Runes/runemagic_passive_WaterWalking"));
      runeFocusPieceTable.m_pieces.Add(CustomContentSetupHandler.RegisterPrefab("Runes/runemagic_passive_Decumberance"));
      runeFocusPieceTable.m_pieces.Add(CustomContentSetupHandler.RegisterPrefab("Runes/runemagic_CanopyRune"));
      runeFocusPieceTable.m_pieces.Add(CustomContentSetupHandler.RegisterPrefab("Runes/runemagic_DryLandRune"));
      runeFocusPieceTable.m_pieces.Add(CustomContentSetupHandler.RegisterPrefab("Runes/runemagic_CalmWatersRune"));
      runeFocusPieceTable.m_pieces.Add(CustomContentSetupHandler.RegisterPrefab("Runes/runemagic_RepairRune"));
      
      
      // DEV_MODE is a static readonly false, so this block only runs when that value is changed;
      // it adds debug pieces to the table and one extra biome entry.
      if(DEV_MODE)
      {
        runeFocusPieceTable.m_pieces.Add(CustomContentSetupHandler.RegisterPrefab("runemagic_debugdelete"));
        runeFocusPieceTable.m_pieces.Add(CustomContentSetupHandler.RegisterPrefab("Runes/runemagic_RaiseTerrain"));
        runeFocusPieceTable.m_pieces.Add(CustomContentSetupHandler.RegisterPrefab("Runes/runemagic_LowerTerrain"));
        runeFocusPieceTable.m_pieces.Add(CustomContentSetupHandler.RegisterPrefab("Runes/runemagic_LowerTerrainAnimated"));
        runeFocusPieceTable.m_pieces.Add(CustomContentSetupHandler.RegisterPrefab("Runes/runemagic_VentilationRune"));
        runemagicPieceConfigs.Add(new RunemagicPieceConfig(Heightmap.Biome.Plains, "runemagic_LowerTerrainAnimated"));
      }
      
      // These terrain modifier prefabs are registered but not added to the piece table; their
      // names, with and without "(Clone)", are in resizableTerrainModifierNames.
      CustomContentSetupHandler.RegisterPrefab("runemagic_raise");
      CustomContentSetupHandler.RegisterPrefab("runemagic_lower");
      CustomContentSetupHandler.RegisterPrefab("runemagic_flatten");
      CustomContentSetupHandler.RegisterPrefab("runemagic_reset");


      CustomContentSetupHandler.RegisterPrefab("vfx_Decumberance");

      CustomContentSetupHandler.RegisterPrefab("vfx_OceanCurrents");

      // Four status effects are loaded as scriptable objects from the asset bundle and registered.
      CustomContentSetupHandler.RegisterStatusEffect(AssetLoader.GetScriptableObject("SE_WaterWalking"));
      CustomContentSetupHandler.RegisterStatusEffect(AssetLoader.GetScriptableObject("SE_Decumberance"));
      CustomContentSetupHandler.RegisterStatusEffect(AssetLoader.GetScriptableObject("SE_Alertness"));
      CustomContentSetupHandler.RegisterStatusEffect(AssetLoader.GetScriptableObject("SE_BoatPropulsion"));

      // The returned standing stone prefab is kept so its recipe can be built two lines below.
      var standingStonePrefab = CustomContentSetupHandler.RegisterPrefab("runemagic_StandingStone");

      // RuneFocus costs 6 Ruby and 1 Stone at piece_workbench; the standing stone costs 8 Stone,
      // is built with the Hammer and takes piece_stonecutter as its last argument.
      CustomContentSetupHandler.RegisterRecipe(new ItemRecipeConfig("RuneFocus", "piece_workbench", new Dictionary<string, int>(){{"Ruby", 6}, {"Stone", 1}}));
      CustomContentSetupHandler.RegisterRecipe(new PieceRecipeConfig(standingStonePrefab, "Hammer", new Dictionary<string, int>(){{"Stone", 8}}, "piece_stonecutter"));

      SE_WaterWalking.SetupIcebergs();
      
      // Must come after the piece table is filled, because cacheDataForAnalytics reads m_pieces;
      // the Analytics object is created only after this cache exists.
      cacheDataForAnalytics();
      
      analytics = new Analytics();

      ConfigLoader.cacheConfig();
      
      // Patching comes last, so no patch, the debug ones included, takes effect before all content
      // above is registered.
      harmony.PatchAll();
    }

    /// <summary>
    /// Reverses disableMod: re-enables every piece in the table, gives each RuneFocus ItemData
    /// found by getAllRuneFocusReferences its piece table and normal icon back, re-registers
    /// recipes and turns rune stone accumulators on. Only icon slot 0 is replaced, so each item
    /// needs at least one icon.
    /// </summary>
    public static void enableMod()
    {
      foreach(GameObject piece in runeFocusPieceTable.m_pieces) {
        piece.GetComponent<Piece>().m_enabled = true;
      }

      foreach (ItemDrop.ItemData item in getAllRuneFocusReferences()) {
        item.m_shared.m_buildPieces = runeFocusPieceTable;
        item.m_shared.m_icons[0] = AssetLoader.GetSpriteFromAssetBundle("RuneFocusIcon.png");
      }
      
      CustomContentSetupHandler.TryRegisterRecipes();
      
      Patches.RuneStonePatch.setAccumulatorOnRuneStones(true);
      
      isModEnabled = true;
    }

    /// <summary>
    /// Disables every rune piece, sets m_buildPieces to null so RuneFocus items lose their build
    /// menu, swaps icon slot 0 to the disabled sprite and unregisters recipes. Only items reached
    /// by getAllRuneFocusReferences, meaning loaded ItemDrop objects and the local player's
    /// inventory, are changed.
    /// </summary>
    public static void disableMod()
    {
      foreach(GameObject piece in runeFocusPieceTable.m_pieces) {
        piece.GetComponent<Piece>().m_enabled = false;
      }
      
      foreach (ItemDrop.ItemData item in getAllRuneFocusReferences()) {
        item.m_shared.m_buildPieces = null;
        item.m_shared.m_icons[0] = AssetLoader.GetSpriteFromAssetBundle("RuneFocusIconDisabled.png");
      }
      
      CustomContentSetupHandler.TryUnregisterRecipes();

      Patches.RuneStonePatch.setAccumulatorOnRuneStones(false);
      
      isModEnabled = false;
    }

    /// <summary>
    /// Postfix on Player.SetLocalPlayer; outside dev mode it returns at once. Otherwise it enables
    /// the console, debug mode, ghost mode and god mode for the local player.
    /// </summary>
    [HarmonyPatch(typeof(Player), "SetLocalPlayer")]
    class SetupDebugState
    {
      static void Postfix(Player __instance)
      {
        if(!DEV_MODE) {
          return;
        }

        Console.SetConsoleEnabled(true);
        Player.m_debugMode = true;

        if (Player.m_localPlayer)
        {
          Player.m_localPlayer.SetGhostMode(true);
          Player.m_localPlayer.SetGodMode(true);

          GameObject playerOBJ = Player.m_localPlayer.gameObject;

          // The Demister check keeps a second force field and demister from being added when
          // SetLocalPlayer runs again for the same player object.
          if (!playerOBJ.GetComponent<Demister>()) 
          {
            ParticleSystemForceField forceField = playerOBJ.AddComponent<ParticleSystemForceField>();
            forceField.shape = ParticleSystemForceFieldShape.Sphere;
            forceField.startRange = 0;
            // The range comes from config here, and Update_Patch re-reads it on every update so
            // config changes apply live.
            forceField.endRange = ConfigLoader.getFloat("debug_playerDemisterRange");
            forceField.gravity = 0f;
            forceField.vectorFieldSpeed = 0f;
            forceField.multiplyDragByParticleSize = false;
            forceField.multiplyDragByParticleVelocity = false;

            Demister demister = playerOBJ.AddComponent<Demister>();
            demister.m_disableForcefieldDelay = 0.1f;
          }
        }

        if(Console.instance != null) {
          // m_cheat is a non-public Terminal field, so reflection sets it on the console instance
          // to turn cheats on; the flags match it whether it is static or instance.
          FieldInfo field = typeof (Terminal).GetField("m_cheat", BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic);
          field.SetValue(Console.instance, true);
        }

      }

    }

    /// <summary>
    /// Postfix on every Player.Update call, for any player, although the body only touches the
    /// local player and does nothing outside dev mode.
    /// </summary>
    [HarmonyPatch(typeof(Player), "Update")]
    class Update_Patch
    {
      static void Postfix()
      {
        if (!DEV_MODE) {
          return;
        }

        if(Player.m_localPlayer) {
          if (ConfigLoader.getBool("debug_infiniteStamina")) {
            // With debug_infiniteStamina on, stamina and eitr are refilled to 500 and health to
            // 101 each update; the max eitr field is written through Traverse because it has no
            // setter call here.
            Player.m_localPlayer.SetMaxStamina(500);
            Player.m_localPlayer.AddStamina(500);
            Player.m_localPlayer.SetMaxHealth(101);
            Player.m_localPlayer.SetHealth(101);
            Traverse.Create(Player.m_localPlayer).Field("m_maxEitr").SetValue(500);
            Player.m_localPlayer.AddEitr(500);
          }
          
          if(Player.m_localPlayer.gameObject.GetComponent<ParticleSystemForceField>()) {
            ParticleSystemForceField forceField = Player.m_localPlayer.gameObject.GetComponent<ParticleSystemForceField>();
            forceField.endRange = ConfigLoader.getFloat("debug_playerDemisterRange");
          }
        }
      }
    }
    
    /// <summary>
    /// Prefix on Character.Jump, so it runs for any character's jump, not only the player's. In dev
    /// mode it can send analytics, then raycasts from the local player and, when enabled, prints
    /// the hit GameObject.
    /// </summary>
    [HarmonyPatch(typeof(Character), "Jump")]
    class Jump_Patch
    {
      static void Prefix(ref float ___m_jumpForce)
      {
        if(!DEV_MODE) {
          return;
        }

        if (ConfigLoader.getBool("debug_printAnalytics"))
        {
          analytics.sendAnalytics();
        }


        PlayerRaycast playerRaycast = new PlayerRaycast(Player.m_localPlayer);

        // Without a hit there is no collider to print, so the method stops here.
        if(!playerRaycast.hit)
          return;

        if (ConfigLoader.getBool("debug_printGameObjectOnJump"))
        {
          DebugUtils.printCompleteGameObject(playerRaycast.hitInfo.collider.gameObject);
          return;
        }
      }
    }

    /// <summary>
    /// Rebuilds both lists: every piece name in the table goes into the analytics list, and a piece
    /// also goes into the engraved list when a RuneProjector in it or its active children uses
    /// StandingStoneOnly placement. The boulder prefab names and runemagic_StandingStone are then
    /// added, so a StandingStoneOnly rune appears in both lists.
    /// </summary>
    private static void cacheDataForAnalytics()
    {
      analyticsPieceNames = new List<string>();
      engravedRunePrefabNames = new List<string>();
      
      foreach(GameObject piece in runeFocusPieceTable.m_pieces) {
        analyticsPieceNames.Add(piece.name);

        if (piece.GetComponentInChildren<RuneProjector>() != null && piece.GetComponentInChildren<RuneProjector>().placementBehavior==RuneProjector.RunePlacementBehavior.StandingStoneOnly)
        {
          engravedRunePrefabNames.Add(piece.name);
        }
      }
      
      BoulderConfigs.ForEach(custom => analyticsPieceNames.Add(custom.prefabName));

      analyticsPieceNames.Add("runemagic_StandingStone");
    }

    /// <summary>
    /// Returns the live list, not a copy, so callers that change it change the cache.
    /// </summary>
    public static List<string> getAnalyticsPieceNames()
    {
      return analyticsPieceNames;
    }

    public static List<string> getEngravedRunePrefabNames()
    {
      return engravedRunePrefabNames;
    }
    
    /// <summary>
    /// Matches on Piece.m_name, the localization token, not on the GameObject name, so a placed
    /// "(Clone)" instance still matches its table entry; the table is scanned linearly.
    /// </summary>
    public static bool isPiecePlaceableByRuneFocus(Piece piece) {
      foreach(GameObject placeablePiece in runeFocusPieceTable.m_pieces) {
        if (piece.m_name.Equals(placeablePiece.GetComponent<Piece>().m_name)) {
          return true;
        }
      }

      return false;
    }
    
        
    /// <summary>
    /// A null item makes the ?. chain yield null, and "== true" turns that into false; a null
    /// m_shared is not guarded.
    /// </summary>
    public static bool isRuneFocus(ItemDrop.ItemData item) {
      return item?.m_shared.m_name.Equals(RuneFocusItemDropName) == true;
    }

    /// <summary>
    /// Resources.FindObjectsOfTypeAll also returns loaded assets that are not in a scene, so prefab
    /// ItemData is found along with spawned drops; the local inventory is searched separately
    /// because inventory items are not ItemDrop components.
    /// </summary>
    private static List<ItemDrop.ItemData> getAllRuneFocusReferences() {
      List<ItemDrop.ItemData> references = new List<ItemDrop.ItemData>();
          
    //Search Prefabs
      ItemDrop[] itemDrops = Resources.FindObjectsOfTypeAll<ItemDrop>();

      foreach (ItemDrop itemDrop in itemDrops) {
        if (isRuneFocus(itemDrop.m_itemData)) {
          references.Add(itemDrop.m_itemData);
        }
      }
          
    // Search inventory
      if (Player.m_localPlayer != null) {
        Inventory inventory = Player.m_localPlayer.GetInventory();
        
        foreach (ItemDrop.ItemData item in inventory.GetAllItems()) {
          if (isRuneFocus(item)) {
            references.Add(item);
          }
        }
        
      }
        
      return references;
    }
    
    /// <summary>
    /// Passes includeInactive true and returns the first result, which is obj itself if it has a T,
    /// then its nearest parent; returns default(T), null for reference types, when nothing is
    /// found.
    /// </summary>
    public static T getComponentInParentAll<T>(GameObject obj) {
      T[] components = obj.GetComponentsInParent<T>(true);
      if (components.Length == 0) {
        return default(T);
      }

      return components[0];
    }
    
    /// <summary>
    /// Same as above but searches obj and its descendants, inactive ones included.
    /// </summary>
    public static T getComponentInChildrenAll<T>(GameObject obj) {
      T[] components = obj.GetComponentsInChildren<T>(true);
      if (components.Length == 0) {
        return default(T);
      }

      return components[0];
    }

    /// <summary>
    /// Logs only in dev mode; otherwise the message is dropped.
    /// </summary>
    public static void DevModeLog(string message)
    {
      if (DEV_MODE)
      {
        Debug.Log(message);
      }
    }

    /// <summary>
    /// Logs only in dev mode, but the exception text is always recorded in analytics.exceptions.
    /// </summary>
    public static void DevModeLog(Exception ex)
    {
      if (DEV_MODE)
      {
        Debug.LogException(ex);
      }

      analytics.exceptions.Add(ex.ToString());
    }

    public static void addTagRecursively(GameObject obj, string tag)
    {
      addTagRecursively(obj.transform, tag);
    }

    /// <summary>
    /// Sets the tag on this transform and, recursively, on every descendant; Unity throws if the
    /// tag is not defined in the project's tag list.
    /// </summary>
    public static void addTagRecursively(Transform trans, string tag)
    {
      trans.gameObject.tag = tag;
      if (trans.childCount > 0)
      {
        foreach (Transform child in trans)
        {
          addTagRecursively(child, tag);
        }
      }
    }

    /// <summary>
    /// Walks upward from child through its parents, so an object counts as its own child:
    /// isChild(a, a) is true, and a grandchild of parent is found after two steps.
    /// </summary>
    public static bool isChild(Transform parent, Transform child)
    {
      while(child!=null)
      {
        if(child == parent)
          return true;

        child = child.parent;
      }
      return false;
    }

    // Walks up the parent chain of obj and checks each name against the prefixes
    public static bool anyPrefixInTree(GameObject obj, List<string> prefixes)
    {
      // The walk begins at obj itself; StartsWith is case-sensitive. An empty prefix list returns
      // false, while an empty string prefix matches every name.
      while(obj != null) 
      {
        if(prefixes.Exists(v => obj.name.StartsWith(v)))
          return true;

        // Moves to the parent GameObject, or to null at the root, which ends the loop.
        obj = obj.transform.parent != null ? obj.transform.parent.gameObject : null;
      }
          
      return false;
    }
    
    /// <summary>
    /// PLATFORM above holds one of these two values.
    /// </summary>
    public enum Platform
    {
      NEXUS_MODS,
      THUNDERSTORE
    }
    
  }
}
