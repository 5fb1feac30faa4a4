// Stand-in for the game's world: its generator, its own prefabs (the vanilla content the mod looks
// up by name: items, recipes, stations, boulders, runestone locations, creatures, ships, the player)
// and the boot of a single-player world, which wakes the game's objects in the order the game does
// and calls each game method that the mod patches where the game would call it.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>The world's ground: a meadow plateau with a forest to the west, mountains to the north, and a shore to the east.</summary>
public static class WorldGenerator
{
    /// <summary>
    /// Heights come from a fixed formula of x and z alone, with no seed, unlike the game's
    /// generator, whose terrain depends on the world's seed. The base is near 32 with a ripple of
    /// at most 1, dropping by up to 12 east of x = 40 and rising by up to 20 north of z = 40. At
    /// (60, 0) that is about 32 + sin(3) − 10 ≈ 22.1.
    /// </summary>
    public static float GetHeight(float x, float z)
    {
        float height = 32 + Mathf.Sin(x * 0.05f) * Mathf.Cos(z * 0.04f);
        if (x > 40) height -= Mathf.Min(12, (x - 40) * 0.5f);
        if (z > 40) height += Mathf.Min(20, (z - 40) * 0.5f);
        return height;
    }

    /// <summary>
    /// Biomes here are four fixed regions that ignore the world's seed, unlike the game's
    /// generator, which places biomes from the seed. North of z = 32 it is Plains where x &gt; 32
    /// and Mountain otherwise. Below that it is Black Forest west of x = −32, Swamp east of x = 32,
    /// and Meadows in between. So (0, 0) is Meadows and (40, 40) is Plains.
    /// </summary>
    public static Heightmap.Biome GetBiome(float x, float z)
    {
        if (z > 32) return x > 32 ? Heightmap.Biome.Plains : Heightmap.Biome.Mountain;
        if (x < -32) return Heightmap.Biome.BlackForest;
        if (x > 32) return Heightmap.Biome.Swamp;
        return Heightmap.Biome.Meadows;
    }
}

/// <summary>
/// Boots a single-player world as the game does: the plugin must be loaded first, as BepInEx loads
/// it before the game's scenes. Returns the local player, standing in the meadow at the origin.
/// </summary>
public static class GameWorld
{
    public static Player Boot()
    {
        VanillaContent content = Frame.CreateAssets(() => new VanillaContent());

        new GameObject("_FejdStartup").AddComponent<FejdStartup>();
        Camera camera = new GameObject("_GameCamera", typeof(Camera)).GetComponent<Camera>();
        camera.tag = "MainCamera";
        camera.gameObject.AddComponent<GameCamera>();

        ZNet.m_startWorld = new World("StandIn", 20261213);
        ZNet.m_startAsServer = true;
        var main = new GameObject("_GameMain");
        main.SetActive(false);
        main.AddComponent<ZNet>();
        ZNetScene scene = main.AddComponent<ZNetScene>();
        scene.m_prefabs.AddRange(content.m_netPrefabs);
        ObjectDB objectDB = main.AddComponent<ObjectDB>();
        Game game = main.AddComponent<Game>();
        game.m_playerPrefab = content.m_player;
        EnvMan envMan = main.AddComponent<EnvMan>();
        envMan.m_environments = content.CreateEnvironments(main.transform);
        ZoneSystem zoneSystem = main.AddComponent<ZoneSystem>();
        zoneSystem.m_zonePrefab = content.m_zone;
        zoneSystem.m_zoneContent.AddRange(content.m_zoneContent);
        main.AddComponent<ClutterSystem>();
        main.AddComponent<Console>();
        main.AddComponent<MessageHud>();
        main.AddComponent<Hud>();
        main.AddComponent<Tutorial>();
        main.AddComponent<InventoryGui>();
        main.SetActive(true);

        objectDB.CopyOtherDB(content.m_objectDB);
        Debug.Log("Valheim version: " + GameVersion.Current);

        // Start runs in the first frame: the zones are generated.
        Frame.Step();
        Heightmap.GetHeight(Vector3.zero, out float ground);
        Player player = (Player)typeof(Game).GetMethod("SpawnPlayer", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
            .Invoke(game, new object[] { new Vector3(0, ground, 0) });
        Frame.Step();
        return player;
    }
}

/// <summary>The game's own prefabs, plain: named objects with the components and fields the mod reads.</summary>
internal class VanillaContent
{
    public readonly List<GameObject> m_netPrefabs = new List<GameObject>();
    public readonly ObjectDB m_objectDB;
    public readonly GameObject m_player;
    public readonly GameObject m_zone;
    public readonly List<(GameObject, Vector3, Quaternion)> m_zoneContent = new List<(GameObject, Vector3, Quaternion)>();

    public static readonly string[] BoulderNames = { "MountainGraveStone01", "Rock_7", "Rock_3", "widestone", "highstone", "rock4_coast", "rock2_mountain", "rock1_mountain", "rock3_mountain", "HeathRockPillar" };

    public VanillaContent()
    {
        var dbObject = new GameObject("_ObjectDB");
        m_objectDB = dbObject.AddComponent<ObjectDB>();

        GameObject wood = Item("Wood", "$item_wood", ItemDrop.ItemType.Material, 50);
        GameObject stone = Item("Stone", "$item_stone", ItemDrop.ItemType.Material, 50);
        Item("Amber", "$item_amber", ItemDrop.ItemType.Material, 20);
        Item("Ruby", "$item_ruby", ItemDrop.ItemType.Material, 20);
        GameObject whetstone = Item("Whetstone", "$item_whetstone", ItemDrop.ItemType.Material, 20);
        GameObject trophy = Item("TrophyGreydwarf", "$item_trophy_greydwarf", ItemDrop.ItemType.Trophy, 20);
        Child(trophy, "attach").AddComponent<MeshFilter>().sharedMesh = Mesh.Box(new Vector3(0.3f, 0.4f, 0.3f), new Vector3(0, 0.2f, 0));

        GameObject workbench = Station("piece_workbench", "$piece_workbench", wood);
        GameObject stonecutter = Station("piece_stonecutter", "$piece_stonecutter", stone);
        var hammerTable = new GameObject("_HammerPieceTable").AddComponent<PieceTable>();
        hammerTable.m_pieces.Add(workbench);
        hammerTable.m_pieces.Add(stonecutter);
        GameObject hammer = Item("Hammer", "$item_hammer", ItemDrop.ItemType.Tool, 1);
        hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = hammerTable;
        Recipe("Recipe_Hammer", hammer, workbench, (wood, 3), (stone, 2));
        Recipe("Recipe_Whetstone", whetstone, stonecutter, (stone, 2));

        foreach (string name in BoulderNames) Boulder(name);
        Runestone("Runestone_Meadows", new Vector3(12, 0, 8));
        Runestone("Runestone_BlackForest", new Vector3(-50, 0, 10));
        Runestone("BossStone_Eikthyr", new Vector3(-10, 0, -20));
        DragonQueenStone(new Vector3(-20, 0, 60));
        m_zoneContent.Add((Net("Rock_7"), new Vector3(6, 0, -8), Quaternion.identity));
        m_zoneContent.Add((Net("Rock_3"), new Vector3(-8, 0, 6), Quaternion.identity));

        GameObject greyling = NetObject("Greyling", "character");
        greyling.AddComponent<Character>().m_name = "$enemy_greyling";
        greyling.AddComponent<BaseAI>();
        greyling.AddComponent<CapsuleCollider>();
        foreach (string ship in new[] { "Karve", "Raft", "VikingShip" })
        {
            GameObject go = NetObject(ship, "vehicle");
            Piece piece = go.AddComponent<Piece>();
            piece.m_name = "$ship_" + ship.ToLower();
            piece.m_canBeRemoved = false;
            go.AddComponent<Rigidbody>();
            go.AddComponent<Ship>();
            go.AddComponent<BoxCollider>().size = new Vector3(3, 2, 8);
        }

        m_player = NetObject("Player", "character");
        m_player.AddComponent<Player>();
        m_player.AddComponent<CapsuleCollider>().center = new Vector3(0, 1, 0);

        GameObject compiler = NetObject("_TerrainCompiler", "Default");
        compiler.AddComponent<TerrainComp>();

        m_zone = new GameObject("_Zone");
        m_zone.AddComponent<Heightmap>();
        GameObject water = Child(m_zone, "WaterVolume");
        water.layer = LayerMask.NameToLayer("WaterVolume");
        var volumeBox = water.AddComponent<BoxCollider>();
        volumeBox.isTrigger = true;
        volumeBox.center = new Vector3(0, 15, 0);
        volumeBox.size = new Vector3(64, 30, 64);
        WaterVolume volume = water.AddComponent<WaterVolume>();
        volume.m_collider = volumeBox;
        GameObject surface = Child(water, "WaterSurface");
        surface.transform.localPosition = new Vector3(0, 30, 0);
        volume.m_waterSurface = surface.AddComponent<MeshRenderer>();
    }

    private static GameObject Child(GameObject parent, string name)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        return child;
    }

    private GameObject NetObject(string name, string layer)
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
        go.AddComponent<ZNetView>();
        m_netPrefabs.Add(go);
        return go;
    }

    private GameObject Net(string name) => m_netPrefabs.First(p => p.name == name);

    private GameObject Item(string name, string token, ItemDrop.ItemType type, int stack)
    {
        GameObject go = NetObject(name, "item");
        ItemDrop.SharedData shared = go.AddComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_name = token;
        shared.m_itemType = type;
        shared.m_maxStackSize = stack;
        shared.m_icons = new[] { Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.zero) };
        m_objectDB.m_items.Add(go);
        return go;
    }

    private GameObject Station(string name, string token, GameObject resource)
    {
        GameObject go = NetObject(name, "piece");
        go.AddComponent<CraftingStation>().m_name = token;
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = token;
        piece.m_resources = new[] { new Piece.Requirement { m_resItem = resource.GetComponent<ItemDrop>(), m_amount = 5 } };
        go.AddComponent<WearNTear>();
        go.AddComponent<BoxCollider>().size = new Vector3(2, 1, 1);
        return go;
    }

    private void Recipe(string name, GameObject item, GameObject station, params (GameObject item, int amount)[] resources)
    {
        Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = name;
        recipe.m_item = item.GetComponent<ItemDrop>();
        recipe.m_craftingStation = station.GetComponent<CraftingStation>();
        recipe.m_resources = resources.Select(r => new Piece.Requirement { m_resItem = r.item.GetComponent<ItemDrop>(), m_amount = r.amount }).ToArray();
        m_objectDB.m_recipes.Add(recipe);
    }

    /// <summary>A boulder's hull: one hit point, breaking only to a pickaxe, leaving its fractured half.</summary>
    private void Boulder(string name)
    {
        GameObject fractured = NetObject(name + "_frac", "static_solid");
        MineRock5 rock = fractured.AddComponent<MineRock5>();
        rock.m_damageModifiers = StoneModifiers();
        fractured.AddComponent<BoxCollider>().size = new Vector3(3, 2, 3);

        GameObject go = NetObject(name, "static_solid");
        Destructible hull = go.AddComponent<Destructible>();
        hull.m_health = 1;
        hull.m_damages = StoneModifiers();
        hull.m_spawnWhenDestroyed = fractured;
        Vector3 size = name == "highstone" || name == "HeathRockPillar" || name == "Rock_7" ? new Vector3(2, 6, 2) : new Vector3(3, 2, 3);
        go.AddComponent<MeshFilter>().sharedMesh = Mesh.Box(size, new Vector3(0, size.y / 2, 0));
        go.AddComponent<MeshRenderer>();
        var box = go.AddComponent<BoxCollider>();
        box.size = size;
        box.center = new Vector3(0, size.y / 2, 0);
    }

    private static HitData.DamageModifiers StoneModifiers()
    {
        var immune = HitData.DamageModifier.Immune;
        return new HitData.DamageModifiers { m_pickaxe = HitData.DamageModifier.Normal, m_blunt = immune, m_slash = immune, m_pierce = immune, m_chop = immune, m_fire = immune, m_frost = immune, m_lightning = immune, m_poison = immune, m_spirit = immune };
    }

    private GameObject RuneStoneObject(GameObject parent, string name)
    {
        GameObject stone = Child(parent, name);
        stone.layer = LayerMask.NameToLayer("static_solid");
        stone.AddComponent<ZNetView>();
        stone.AddComponent<RuneStone>().m_topic = "$lore_" + name.ToLower();
        stone.AddComponent<MeshFilter>().sharedMesh = Mesh.Box(new Vector3(1.5f, 3, 0.5f), new Vector3(0, 1.5f, 0));
        stone.AddComponent<MeshRenderer>();
        var box = stone.AddComponent<BoxCollider>();
        box.size = new Vector3(1.5f, 3, 0.5f);
        box.center = new Vector3(0, 1.5f, 0);
        Child(stone, "Point light").AddComponent<Light>().intensity = 2;
        return stone;
    }

    /// <summary>A location with a runestone in it; a boss stone's name starts with BossStone_.</summary>
    private void Runestone(string name, Vector3 position)
    {
        var location = new GameObject(name);
        location.AddComponent<Location>().m_locationName = name;
        RuneStoneObject(location, name.StartsWith("BossStone_") ? name : "RuneStone");
        m_zoneContent.Add((location, position, Quaternion.identity));
    }

    /// <summary>The dragon queen's runestones sit under her altar, whose texture is red.</summary>
    private void DragonQueenStone(Vector3 position)
    {
        var location = new GameObject("Dragonqueen");
        location.AddComponent<Location>().m_locationName = "Dragonqueen";
        GameObject altar = Child(location, "Dragonlocation");
        var texture = new Texture2D(4, 4);
        for (int y = 0; y < 4; y++)
            for (int x = 0; x < 4; x++)
                texture.SetPixel(x, y, (x + y) % 2 == 0 ? new Color(0.6f, 0.4f, 0.4f) : new Color(0.3f, 0.4f, 0.5f));
        texture.Apply(false, true);
        altar.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { mainTexture = texture };
        GameObject runes = Child(location, "dragonqueenrunes");
        RuneStoneObject(runes, "RuneStone_DragonQueen");
        m_zoneContent.Add((location, position, Quaternion.identity));
    }

    /// <summary>Clear weather, rain and snow, each with its particle holder in the scene.</summary>
    public List<EnvSetup> CreateEnvironments(Transform parent)
    {
        EnvSetup env(string name, bool wet, string holder, string system)
        {
            var setup = new EnvSetup { m_name = name, m_isWet = wet, m_default = name == "Clear" };
            if (holder != null)
            {
                var go = new GameObject(holder);
                go.transform.SetParent(parent, false);
                new GameObject(system, typeof(ParticleSystem)).transform.SetParent(go.transform, false);
                go.SetActive(false);
                setup.m_psystems = new[] { go };
            }
            return setup;
        }
        return new List<EnvSetup> { env("Clear", false, null, null), env("Rain", true, "Rain", "Rain"), env("Snow", false, "Snow", "snow") };
    }
}
