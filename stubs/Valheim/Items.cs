// Stand-in for the game's items, inventories, recipes, build pieces and status effects: plain data
// with the small real work the mod relies on (an inventory holds items, a status effect manager
// holds and updates its effects, the object database finds prefabs by name and hash).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public override string ToString() => "(" + x + ", " + y + ")";
}

public class ItemDrop : MonoBehaviour
{
    public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo = 9, Customization, Legs, Hands, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir }

    [Serializable]
    public class SharedData
    {
        public string m_name = "";
        public string m_description = "";
        public Sprite[] m_icons = new Sprite[0];
        public ItemType m_itemType = ItemType.Misc;
        public int m_maxStackSize = 1;
        public int m_maxQuality = 1;
        public float m_weight = 1;
        public bool m_useDurability;
        public float m_useDurabilityDrain = 1;
        public float m_durabilityDrain;
        public float m_maxDurability = 100;
        public float m_durabilityPerLevel = 50;
        public bool m_canBeReparied = true;
        public PieceTable m_buildPieces;
        public StatusEffect m_equipStatusEffect;
    }

    [Serializable]
    public class ItemData
    {
        public int m_stack = 1;
        public float m_durability = 100;
        public int m_quality = 1;
        public int m_variant;
        public SharedData m_shared = new SharedData();
        [NonSerialized] public Vector2i m_gridPos;
        [NonSerialized] public bool m_equipped;
        [NonSerialized] public GameObject m_dropPrefab;
        [NonSerialized] public long m_crafterID;
        [NonSerialized] public string m_crafterName = "";

        /// <summary>A copy that shares the item's shared data, as every item of a kind does.</summary>
        public ItemData Clone() => (ItemData)MemberwiseClone();

        public float GetMaxDurability() => GetMaxDurability(m_quality);
        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;
        public Sprite GetIcon() => m_shared.m_icons.Length > m_variant ? m_shared.m_icons[m_variant] : null;
        public float GetWeight() => m_shared.m_weight * m_stack;
        /// <summary>
        /// Only tools, one- and two-handed weapons, torches and shields count as equipable here.
        /// The game also equips bows and armor such as helmets, chests and legs.
        /// </summary>
        public bool IsEquipable() => m_shared.m_itemType == ItemType.Tool || m_shared.m_itemType == ItemType.OneHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeapon || m_shared.m_itemType == ItemType.Torch || m_shared.m_itemType == ItemType.Shield;
    }

    public ItemData m_itemData = new ItemData();

    private void Awake()
    {
        m_itemData.m_dropPrefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly string m_name;
    private readonly int m_width, m_height;
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public float GetTotalWeight() => m_inventory.Sum(i => i.GetWeight());
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public int NrOfItems() => m_inventory.Count;
    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    private Vector2i FreeSlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (!m_inventory.Any(i => i.m_gridPos.x == x && i.m_gridPos.y == y)) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    public bool AddItem(ItemDrop.ItemData item)
    {
        // Each item takes a new slot, searched row by row from (0, 0). Unlike the game, nothing is
        // merged into an existing stack of the same kind, so a full grid refuses the item.
        Vector2i slot = FreeSlot();
        if (slot.x < 0) return false;
        item.m_gridPos = slot;
        m_inventory.Add(item);
        m_onChanged?.Invoke();
        return true;
    }

    /// <summary>Makes a new item from the prefab of that name and adds it.</summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
        if (prefab == null) return null;
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Math.Min(stack, item.m_shared.m_maxStackSize);
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_durability = item.GetMaxDurability();
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        return AddItem(item) ? item : null;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        bool removed = m_inventory.Remove(item);
        if (removed) m_onChanged?.Invoke();
        return removed;
    }

    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => i.m_shared.m_name == name).ToList())
        {
            int take = Math.Min(item.m_stack, amount);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
            if (amount <= 0) break;
        }
        m_onChanged?.Invoke();
    }
}

public class ObjectDB : MonoBehaviour
{
    private static ObjectDB m_instance;
    public static ObjectDB instance => m_instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    private void Awake()
    {
        m_instance = this;
        UpdateItemHashes();
    }

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    /// <summary>Takes over the items, recipes and effects of another database, as the game does from its main one.</summary>
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = other.m_items;
        m_recipes = other.m_recipes;
        m_StatusEffects = other.m_StatusEffects;
        UpdateItemHashes();
    }

    private void UpdateItemHashes()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items) m_itemByHash[GetPrefabHash(item)] = item;
    }

    public int GetPrefabHash(GameObject prefab) => prefab.name.GetStableHashCode();
    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out GameObject g) ? g : null;
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(s => s.NameHash() == nameHash);
    public Recipe GetRecipe(ItemDrop.ItemData item) => m_recipes.FirstOrDefault(r => r.m_item != null && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];

    public int GetRequiredStationLevel(int quality) => Mathf.Max(1, m_minStationLevel) + (quality - 1);
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public float m_rangeBuild = 20;
    /// <summary>
    /// Always level 1 in this stub, whereas the game raises a station's level with its nearby
    /// extensions.
    /// </summary>
    public int GetLevel() => 1;
}

[Serializable]
public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }

    /// <summary>
    /// baseParent, scale and variant are ignored here, so effects are neither parented nor scaled
    /// as they are in the game.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        return m_effectPrefabs.Where(e => e.m_enabled && e.m_prefab != null).Select(e => UnityEngine.Object.Instantiate(e.m_prefab, basePos, baseRot)).ToArray();
    }
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, BuildingWorkbench, BuildingStonecutter, Furniture, Feasts = 10, Food, Meads, Max = 13, All = 100 }
    public enum ComfortGroup { None, Fire, Bed, Banner, Chair, Table, Carpet }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public int m_extraAmountOnlyOneIngredient;
        public bool m_recover = true;

        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    private static readonly List<Piece> s_allPieces = new List<Piece>();

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public bool m_enabled = true;
    public PieceCategory m_category;
    public bool m_groundPiece;
    public bool m_groundOnly;
    public bool m_clipEverything;
    public bool m_canBeRemoved = true;
    public bool m_noInWater;
    public bool m_notOnWood;
    public bool m_waterPiece;
    public Heightmap.Biome m_onlyInBiome = Heightmap.Biome.None;
    public ComfortGroup m_comfortGroup;
    public int m_comfort;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public EffectList m_placeEffect = new EffectList();
    public EffectList m_destroyedEffect = new EffectList();
    private long m_creator;

    private void Awake()
    {
        s_allPieces.Add(this);
    }

    private void OnDestroy() => s_allPieces.Remove(this);

    public static List<Piece> GetAllPieces() => s_allPieces.Where(p => p != null).ToList();
    public void SetCreator(long uid) => m_creator = uid;
    public long GetCreator() => m_creator;
    public bool IsCreator() => m_creator == Game.instance?.GetPlayerProfileID();

    /// <summary>Marks the placement ghost red or not; nothing is drawn here.</summary>
    public void SetInvalidPlacementHeightlight(bool enabled) { }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public bool m_canRemovePieces = true;
    private List<Piece> m_availablePieces = new List<Piece>();
    private int m_selectedPiece;

    /// <summary>The build menu offers the enabled pieces whose resources the player knows.</summary>
    public void UpdateAvailable(HashSet<string> knownRecipies, Player player, bool hideUnavailable, bool noPlacementCost)
    {
        // knownRecipies and hideUnavailable are ignored, and the pieces are not sorted into
        // categories the way the game's build menu sorts them. If the list shrinks below the
        // current selection, the selection falls back to the first piece.
        m_availablePieces = m_pieces.Where(p => p != null).Select(p => p.GetComponent<Piece>())
            .Where(p => p != null && p.m_enabled && (noPlacementCost || player.HaveRequirements(p, Player.RequirementMode.IsKnown))).ToList();
        if (m_selectedPiece >= m_availablePieces.Count) m_selectedPiece = 0;
    }

    public List<Piece> GetAvailablePieces() => m_availablePieces;

    public Piece GetSelectedPiece() => m_selectedPiece >= 0 && m_selectedPiece < m_availablePieces.Count ? m_availablePieces[m_selectedPiece] : null;

    public void SetSelected(int index) => m_selectedPiece = index;
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    protected Character m_character;
    protected float m_time;

    public int NameHash() => name.GetStableHashCode();
    public virtual void Setup(Character character) { m_character = character; }
    public virtual void UpdateStatusEffect(float dt) { m_time += dt; }
    public virtual bool IsDone() => m_ttl > 0 && m_time > m_ttl;
    public virtual void Stop() { }
    public virtual void ModifyMaxCarryWeight(float baseLimit, ref float limit) { }
    public StatusEffect Clone() => Instantiate(this);
    public float GetDuration() => m_time;
}

/// <summary>The status effects on one character.</summary>
public class SEMan
{
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    private readonly Character m_character;

    public SEMan(Character character) { m_character = character; }

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    /// <summary>Adds a copy of the effect from the object database; a second one of a kind is not added.</summary>
    public StatusEffect AddStatusEffect(int nameHash)
    {
        StatusEffect existing = GetStatusEffect(nameHash);
        if (existing != null) return existing;
        StatusEffect prefab = ObjectDB.instance.GetStatusEffect(nameHash);
        if (prefab == null) return null;
        StatusEffect se = prefab.Clone();
        se.name = prefab.name;
        se.Setup(m_character);
        m_statusEffects.Add(se);
        return se;
    }

    public bool RemoveStatusEffect(int nameHash)
    {
        StatusEffect se = GetStatusEffect(nameHash);
        if (se == null) return false;
        se.Stop();
        m_statusEffects.Remove(se);
        return true;
    }

    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.FirstOrDefault(s => s.NameHash() == nameHash);
    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;
    public bool HaveStatusEffect(string name) => HaveStatusEffect(name.GetStableHashCode());

    public void Update(float dt)
    {
        foreach (StatusEffect se in m_statusEffects.ToList())
        {
            se.UpdateStatusEffect(dt);
            if (se.IsDone())
            {
                se.Stop();
                m_statusEffects.Remove(se);
            }
        }
    }

    public void ModifyMaxCarryWeight(float baseLimit, ref float limit)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyMaxCarryWeight(baseLimit, ref limit);
    }
}

public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1;
    public bool m_triggerOnAwake;

    private void Awake()
    {
        if (m_triggerOnAwake) Trigger();
    }

    public void Trigger() => Trigger(m_timeout);
    public void Trigger(float timeout) => Invoke(nameof(DestroyNow), timeout);

    private void DestroyNow()
    {
        ZNetView view = GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}

public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1;
    }

    public List<Drop> m_drops = new List<Drop>();
}
