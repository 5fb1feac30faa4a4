// Stand-in for the game's characters (Character, Humanoid, Player, BaseAI), damage and the things
// that take it (Destructible, MineRock5, WearNTear), ships and water. Plain: positions, health,
// equipment and the player's build mode do their small real work; nothing is animated.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Gives characters, breakable objects, building pieces, ships and water a small working core.
/// Health lives in each object's ZDO when its ZNetView is valid, and damage passes through
/// HitData.DamageModifiers before it is taken off. For the local Player, equipping an item with
/// build pieces sets the piece table, which rebuilds the placement ghost; Update moves the ghost
/// and sets its status, and ClickPlace places the piece only while that status is Valid. Much of
/// the game's behaviour is left out, as noted below.
/// </summary>
public interface IDestructible
{
    void Damage(HitData hit);
}

public class HitData
{
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak }

    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        internal static float Apply(float damage, DamageModifier mod)
        {
            switch (mod)
            {
                case DamageModifier.Immune: case DamageModifier.Ignore: return 0;
                case DamageModifier.Resistant: return damage * 0.5f;
                case DamageModifier.VeryResistant: return damage * 0.25f;
                case DamageModifier.Weak: return damage * 1.5f;
                case DamageModifier.VeryWeak: return damage * 2f;
                default: return damage;
            }
        }

        /// <summary>The damage left once each type meets its modifier.</summary>
        internal float Total(DamageTypes d)
        {
            return Apply(d.m_blunt, m_blunt) + Apply(d.m_slash, m_slash) + Apply(d.m_pierce, m_pierce) + Apply(d.m_chop, m_chop)
                + Apply(d.m_pickaxe, m_pickaxe) + Apply(d.m_fire, m_fire) + Apply(d.m_frost, m_frost) + Apply(d.m_lightning, m_lightning)
                + Apply(d.m_poison, m_poison) + Apply(d.m_spirit, m_spirit) + d.m_damage;
        }
    }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
    }

    public DamageTypes m_damage;
    public int m_toolTier;
    public Vector3 m_point;
    public Vector3 m_dir;
    public float m_pushForce;
    public Skills.SkillType m_skill;
    public Collider m_hitCollider;
    public ZDOID m_attacker;
}

public class Skills : MonoBehaviour
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed, Pickaxes, WoodCutting, Crossbows, Jump = 100, Sneak, Run, Swim, Fishing, Ride, All = 999 }
}

/// <summary>A breakable object, such as a boulder's hull: health in its ZDO, destroyed at zero.</summary>
public class Destructible : MonoBehaviour, IDestructible
{
    public float m_health = 1;
    public HitData.DamageModifiers m_damages;
    public int m_minToolTier;
    public GameObject m_spawnWhenDestroyed;
    public EffectList m_destroyedEffect = new EffectList();
    private ZNetView m_nview;
    private bool m_destroyed;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("health", m_health) : m_health;

    public void Damage(HitData hit)
    {
        if (m_destroyed || hit.m_toolTier < m_minToolTier) return;
        float damage = m_damages.Total(hit.m_damage);
        if (damage <= 0) return;
        float health = GetHealth() - damage;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("health", health);
        if (health <= 0) Destroy(hit);
    }

    public void DestroyNow() => Destroy(null);

    private void Destroy(HitData hit)
    {
        if (m_destroyed) return;
        m_destroyed = true;
        m_destroyedEffect.Create(transform.position, transform.rotation);
        if (m_spawnWhenDestroyed != null)
        {
            Instantiate(m_spawnWhenDestroyed, transform.position, transform.rotation);
        }
        if (m_nview != null && m_nview.GetZDO() != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}

/// <summary>A mineable rock of parts; here one piece of health.</summary>
public class MineRock5 : MonoBehaviour, IDestructible
{
    public float m_health = 100;
    public HitData.DamageModifiers m_damageModifiers;
    public int m_minToolTier;

    public void Damage(HitData hit)
    {
        if (hit.m_toolTier < m_minToolTier) return;
        m_health -= m_damageModifiers.Total(hit.m_damage);
        if (m_health <= 0) ZNetScene.instance.Destroy(gameObject);
    }
}

public class Projectile : MonoBehaviour
{
    /// <summary>The object a collider belongs to: its damageable parent, its body, or itself.</summary>
    public static GameObject FindHitObject(Collider collider)
    {
        IDestructible destructible = collider.gameObject.GetComponentInParent<IDestructible>();
        if (destructible != null) return ((Component)destructible).gameObject;
        if (collider.attachedRigidbody != null) return collider.attachedRigidbody.gameObject;
        return collider.gameObject;
    }
}

/// <summary>A building piece's health and weathering: rain wears a piece with no roof over it.</summary>
public class WearNTear : MonoBehaviour, IDestructible
{
    private static readonly List<WearNTear> s_allInstances = new List<WearNTear>();

    public float m_health = 100;
    public HitData.DamageModifiers m_damages;
    public bool m_noRoofWear = true;
    public float m_rainWearPerSecond = 1;
    private ZNetView m_nview;
    private readonly List<Collider> m_colliders = new List<Collider>();
    private bool m_destroyed;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_allInstances.Add(this);
        SetupColliders();
        InvokeRepeating(nameof(UpdateWear), 1, 1);
    }

    private void OnDestroy() => s_allInstances.Remove(this);

    public static List<WearNTear> GetAllInstances() => s_allInstances;

    /// <summary>The colliders that make up the piece; their bounds are its shape.</summary>
    private void SetupColliders()
    {
        m_colliders.Clear();
        m_colliders.AddRange(GetComponentsInChildren<Collider>(true));
    }

    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("health", m_health) : m_health;
    public float GetHealthPercentage() => Mathf.Clamp01(GetHealth() / m_health);

    private void SetHealth(float health)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("health", health);
    }

    /// <summary>Takes health off (or gives it back, for a negative amount, up to the maximum).</summary>
    public bool ApplyDamage(float damage)
    {
        float health = GetHealth();
        if (health <= 0) return false;
        health = Math.Min(health - damage, m_health);
        SetHealth(health);
        if (health <= 0) Destroy();
        return true;
    }

    public void Damage(HitData hit) => ApplyDamage(m_damages.Total(hit.m_damage));

    /// <summary>Rain wears the piece while the weather is wet and nothing roofs it.</summary>
    private void UpdateWear()
    {
        // Only rain wear runs here; the game's support checks, which break pieces that lose their
        // footing, are not made.
        if (m_nview == null || !m_nview.IsOwner() || !m_noRoofWear) return;
        if (EnvMan.IsWet() && !HaveRoof()) ApplyDamage(m_rainWearPerSecond);
    }

    /// <summary>Something solid above the piece, other than the piece itself.</summary>
    private bool HaveRoof()
    {
        int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
        foreach (RaycastHit hit in Physics.RaycastAll(transform.position + Vector3.up * 0.1f, Vector3.up, 100, mask))
        {
            if (!ValheimIs(hit.collider.transform, transform)) return true;
        }
        return false;
    }

    private static bool ValheimIs(Transform t, Transform root)
    {
        for (; t != null; t = t.parent) if (t == root) return true;
        return false;
    }

    /// <summary>The player took the piece down: it is gone, and its resources would come back.</summary>
    public void Remove()
    {
        // Removal here only destroys the piece, where in the game a removed piece drops its build
        // resources.
        if (m_destroyed) return;
        Destroy();
    }

    private void Destroy()
    {
        if (m_destroyed) return;
        m_destroyed = true;
        if (m_nview != null && m_nview.GetZDO() != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}

public class Character : MonoBehaviour, IDestructible
{
    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public HitData.DamageModifiers m_damageModifiers;
    public float m_health = 100;
    public float m_jumpForce = 10;
    public float m_swimDepth = 1.4f;
    protected ZNetView m_nview;
    protected SEMan m_seman;
    protected BaseAI m_baseAI;
    protected float m_swimTimer = 999;
    protected Ship m_standingOnShip;
    private bool m_godMode, m_ghostMode;
    private float m_maxStamina = 100, m_stamina = 100;
    private float m_maxEitr, m_eitr;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_seman = new SEMan(this);
        m_baseAI = GetComponent<BaseAI>();
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters.Where(c => c != null).ToList();

    public virtual bool IsPlayer() => false;
    public BaseAI GetBaseAI() => m_baseAI;
    public SEMan GetSEMan() => m_seman;
    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;
    public Ship GetStandingOnShip() => m_standingOnShip;
    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("health", m_health) : m_health;
    public void SetHealth(float health) { if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("health", health); }
    public void SetMaxHealth(float health) => m_health = health;
    public void SetMaxStamina(float stamina) => m_maxStamina = stamina;
    public void AddStamina(float v) => m_stamina = Math.Min(m_maxStamina, m_stamina + v);
    public void AddEitr(float v) => m_eitr = Math.Min(m_maxEitr, m_eitr + v);
    public void SetGodMode(bool god) => m_godMode = god;
    public void SetGhostMode(bool ghost) => m_ghostMode = ghost;

    public void Damage(HitData hit)
    {
        if (m_godMode) return;
        // Health can fall below zero with nothing following, where in the game a character whose
        // health reaches zero dies. Without a valid ZNetView, SetHealth drops the value, so the
        // hit changes nothing.
        SetHealth(GetHealth() - m_damageModifiers.Total(hit.m_damage));
    }

    /// <summary>Deep enough water over the feet, measured from where the character stands.</summary>
    public bool IsSwimming() => Floating.GetLiquidLevel(transform.position) - transform.position.y > m_swimDepth;
    public bool InWater() => Floating.GetLiquidLevel(transform.position) > transform.position.y;
    public bool IsOnGround() => Heightmap.GetHeight(transform.position, out float ground) && transform.position.y - ground < 0.1f;

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }

    /// <summary>
    /// An empty body here: m_jumpForce is never applied, whereas the game's Character.Jump pushes
    /// the character upward.
    /// </summary>
    protected void Jump() { }

    protected virtual void Update()
    {
        m_seman.Update(Time.deltaTime);
        if (IsSwimming() && !IsOnGround()) m_swimTimer = 0;
        else m_swimTimer += Time.deltaTime;
    }
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;
    protected ItemDrop.ItemData m_hiddenRightItem;

    public Inventory GetInventory() => m_inventory;
    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && (item == m_rightItem || item == m_leftItem);

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || IsItemEquiped(item) || !m_inventory.ContainsItem(item)) return false;
        // Every item goes to the right hand and replaces what is there, where the game sends
        // shields to the left hand and armour to its own slots.
        if (m_rightItem != null) UnequipItem(m_rightItem, false);
        m_rightItem = item;
        item.m_equipped = true;
        // Nothing can be taken in hand while swimming.
        if (m_swimTimer < 0.5f) HideHandItems();
        OnEquipmentChanged();
        return m_rightItem == item;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        item.m_equipped = false;
        OnEquipmentChanged();
    }

    protected virtual void OnEquipmentChanged() { }

    /// <summary>Puts the hand items away, as happens when swimming.</summary>
    public void HideHandItems()
    {
        if (m_rightItem == null && m_leftItem == null) return;
        // Only the right-hand item is remembered, where the game keeps the left one as well so
        // that both can be brought back after swimming.
        m_hiddenRightItem = m_rightItem;
        UnequipItem(m_rightItem, false);
        UnequipItem(m_leftItem, false);
    }

    /// <summary>An item that wears while held loses durability, and is put away when worn out.</summary>
    private void DrainEquipedItemDurability(ItemDrop.ItemData item, float dt)
    {
        item.m_durability = Math.Max(0, item.m_durability - item.m_shared.m_durabilityDrain * dt);
        if (item.m_durability <= 0)
        {
            Message(MessageHud.MessageType.TopLeft, Localization.instance.Localize(item.m_shared.m_name) + " $msg_broke", 0, item.GetIcon());
            UnequipItem(item, false);
        }
    }

    protected override void Update()
    {
        base.Update();
        if (m_swimTimer < 0.5f) HideHandItems();
        if (m_rightItem != null && m_rightItem.m_shared.m_useDurability) DrainEquipedItemDurability(m_rightItem, Time.deltaTime);
    }
}

public class Player : Humanoid
{
    public enum PlacementStatus { Valid, Invalid, BlockedbyPlayer, NoBuildZone, PrivateZone, MoreSpace, NoTeleportArea, ExtensiveSupport, WrongBiome, NeedCultivated, NeedDirt, NotInDungeon, NoRayHits }
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }

    private static readonly List<Player> s_players = new List<Player>();
    public static Player m_localPlayer;
    public static bool m_debugMode;

    public Transform m_eye;
    public float m_maxPlaceDistance = 5;
    public float m_maxCarryWeight = 300;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    private long m_playerID;
    private readonly HashSet<string> m_knownMaterial = new HashSet<string>();
    private readonly HashSet<string> m_knownRecipes = new HashSet<string>();
    private readonly HashSet<string> m_shownTutorials = new HashSet<string>();
    private int m_placeRayMask;
    private PieceTable m_buildPieces;
    private GameObject m_placementGhost;
    private GameObject m_placementMarkerInstance;
    private PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    private bool m_noPlacementCost;
    private Ship m_shipControl;
    private Vector3 m_lookDir = Vector3.forward;

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_placeRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");
        m_inventory.m_onChanged += OnInventoryChanged;
        if (m_eye == null)
        {
            m_eye = new GameObject("EyePos").transform;
            m_eye.SetParent(transform, false);
            m_eye.localPosition = new Vector3(0, 1.6f, 0);
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
        if (m_placementGhost != null) Destroy(m_placementGhost);
    }

    public static List<Player> GetAllPlayers() => s_players.Where(p => p != null).ToList();
    public override bool IsPlayer() => true;
    public long GetPlayerID() => m_playerID;
    public void SetPlayerID(long id, string name) { m_playerID = id; m_name = name; }
    public Vector3 GetEyePoint() => m_eye.position;
    public Vector3 GetLookDir() => m_lookDir;
    public Ship GetControlledShip() => m_shipControl;
    public GameObject GetPlacementGhost() => m_placementGhost;
    public PlacementStatus GetPlacementStatus() => m_placementStatus;

    /// <summary>Turns the player to look along the direction (the camera follows).</summary>
    public void SetLookDir(Vector3 dir) => m_lookDir = dir.normalized;

    /// <summary>Takes the steering of the ship, or lets it go with null.</summary>
    public void StartShipControl(Ship ship) => m_shipControl = ship;

    private void SetLocalPlayer()
    {
        m_localPlayer = this;
        UpdateKnownRecipesList();
    }

    public float GetMaxCarryWeight()
    {
        float limit = m_maxCarryWeight;
        m_seman.ModifyMaxCarryWeight(m_maxCarryWeight, ref limit);
        return limit;
    }

    public bool IsEncumbered() => m_inventory.GetTotalWeight() > GetMaxCarryWeight();

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    public void ShowTutorial(string name, bool force = false)
    {
        if (m_shownTutorials.Contains(name) && !force) return;
        if (Tutorial.instance != null && Tutorial.instance.ShowText(name)) m_shownTutorials.Add(name);
    }

    /// <summary>Each item that enters the inventory becomes a known material.</summary>
    private void OnInventoryChanged()
    {
        bool learned = false;
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems()) learned |= m_knownMaterial.Add(item.m_shared.m_name);
        if (learned) UpdateKnownRecipesList();
    }

    /// <summary>A recipe or piece is known once every resource it takes is a known material.</summary>
    private void UpdateKnownRecipesList()
    {
        if (ObjectDB.instance != null)
        {
            foreach (Recipe r in ObjectDB.instance.m_recipes.Where(r => r.m_enabled && r.m_item != null))
            {
                if (r.m_resources.All(req => req.m_resItem == null || m_knownMaterial.Contains(req.m_resItem.m_itemData.m_shared.m_name))) m_knownRecipes.Add(r.m_item.m_itemData.m_shared.m_name);
            }
        }
        UpdateAvailablePiecesList();
    }

    private void UpdateAvailablePiecesList()
    {
        if (m_buildPieces != null) m_buildPieces.UpdateAvailable(m_knownRecipes, this, false, m_noPlacementCost);
        SetupPlacementGhost();
    }

    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        foreach (Piece.Requirement req in piece.m_resources)
        {
            if (req.m_resItem == null) continue;
            if (mode == RequirementMode.IsKnown)
            {
                if (!m_knownMaterial.Contains(req.m_resItem.m_itemData.m_shared.m_name)) return false;
            }
            else if (m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < req.m_amount) return false;
        }
        return true;
    }

    protected override void OnEquipmentChanged()
    {
        PieceTable table = m_rightItem?.m_shared.m_buildPieces;
        if (table == m_buildPieces) return;
        m_buildPieces = table;
        UpdateAvailablePiecesList();
    }

    public bool InPlaceMode() => m_buildPieces != null;
    public PieceTable GetBuildPieces() => m_buildPieces;
    public Piece GetSelectedPiece() => m_buildPieces?.GetSelectedPiece();

    /// <summary>Picks the piece at that place in the build menu.</summary>
    public void SetSelectedPiece(int index)
    {
        if (m_buildPieces == null) return;
        m_buildPieces.SetSelected(index);
        SetupPlacementGhost();
    }

    /// <summary>Makes the see-through copy of the selected piece that shows where it would go.</summary>
    private void SetupPlacementGhost()
    {
        if (m_placementGhost != null)
        {
            Destroy(m_placementGhost);
            m_placementGhost = null;
        }
        Piece piece = GetSelectedPiece();
        if (piece == null || this != m_localPlayer) return;
        ZNetView.m_forceDisableInit = true;
        try
        {
            m_placementGhost = Instantiate(piece.gameObject);
        }
        finally
        {
            ZNetView.m_forceDisableInit = false;
        }
        m_placementGhost.name = piece.gameObject.name;
        foreach (Collider c in m_placementGhost.GetComponentsInChildren<Collider>(true)) c.enabled = false;
        m_placementGhost.layer = LayerMask.NameToLayer("ghost");
    }

    /// <summary>Puts the ghost where the player looks, and says whether it may be placed there.</summary>
    private void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (m_placementGhost == null) return;
        Piece piece = m_placementGhost.GetComponent<Piece>();
        if (PieceRayTest(out Vector3 point, out Vector3 normal, out Piece hitPiece, out Heightmap heightmap))
        {
            m_placementGhost.SetActive(true);
            m_placementGhost.transform.position = point;
            m_placementGhost.transform.rotation = Quaternion.LookRotation(Utils.DirectionXZ(m_lookDir) == Vector3.zero ? Vector3.forward : Utils.DirectionXZ(m_lookDir));
            // Only Valid, Invalid and WrongBiome can come out here; the game's checks for ward
            // areas, blocking players, space and support, which give the other statuses, are not
            // made.
            m_placementStatus = PlacementStatus.Valid;
            if (piece.m_groundOnly && heightmap == null) m_placementStatus = PlacementStatus.Invalid;
            if (piece.m_onlyInBiome != Heightmap.Biome.None && (Heightmap.FindBiome(point) & piece.m_onlyInBiome) == 0) m_placementStatus = PlacementStatus.WrongBiome;
        }
        else
        {
            m_placementGhost.SetActive(false);
            m_placementStatus = PlacementStatus.Invalid;
        }
        piece.SetInvalidPlacementHeightlight(m_placementStatus != PlacementStatus.Valid);
    }

    private bool PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap)
    {
        point = normal = Vector3.zero;
        piece = null;
        heightmap = null;
        Transform cam = GameCamera.instance.transform;
        if (Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, 50f, m_placeRayMask) && hit.collider && !hit.collider.attachedRigidbody
            && Vector3.Distance(m_eye.position, hit.point) < m_maxPlaceDistance)
        {
            point = hit.point;
            normal = hit.normal;
            piece = hit.collider.GetComponentInParent<Piece>();
            heightmap = hit.collider.GetComponent<Heightmap>();
            return true;
        }
        return false;
    }

    /// <summary>The player's build input: places the selected piece where a valid ghost stands.</summary>
    public bool ClickPlace()
    {
        Piece piece = GetSelectedPiece();
        if (piece == null || m_placementGhost == null || !m_placementGhost.activeSelf || m_placementStatus != PlacementStatus.Valid) return false;
        return PlacePiece(piece);
    }

    private bool PlacePiece(Piece piece)
    {
        if (!m_noPlacementCost && !HaveRequirements(piece, RequirementMode.CanBuild))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return false;
        }
        Vector3 pos = m_placementGhost.transform.position;
        Quaternion rot = m_placementGhost.transform.rotation;
        TerrainModifier.SetTriggerOnPlaced(true);
        GameObject placed;
        try
        {
            placed = Instantiate(piece.gameObject, pos, rot);
        }
        finally
        {
            TerrainModifier.SetTriggerOnPlaced(false);
        }
        placed.GetComponent<Piece>()?.SetCreator(GetPlayerID());
        if (!m_noPlacementCost)
        {
            foreach (Piece.Requirement req in piece.m_resources.Where(r => r.m_resItem != null))
            {
                m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.m_amount);
            }
        }
        piece.m_placeEffect.Create(pos, rot);
        return true;
    }

    /// <summary>The player's remove input: takes down the piece they look at, if it may be removed.</summary>
    public bool ClickRemove()
    {
        Transform cam = GameCamera.instance.transform;
        if (!Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, 50f, m_placeRayMask) || Vector3.Distance(m_eye.position, hit.point) > m_maxPlaceDistance) return false;
        Piece piece = hit.collider.GetComponentInParent<Piece>();
        if (piece == null || !piece.m_canBeRemoved) return false;
        WearNTear wear = piece.GetComponent<WearNTear>();
        if (wear != null) wear.Remove();
        else ZNetScene.instance.Destroy(piece.gameObject);
        return true;
    }

    protected override void Update()
    {
        base.Update();
        if (this != m_localPlayer) return;
        if (InPlaceMode()) UpdatePlacementGhost(false);
        else if (m_placementGhost != null) SetupPlacementGhost();
    }
}

/// <summary>A creature's mind: whether it is alerted, and what it targets (shared as a ZDOID).</summary>
public class BaseAI : MonoBehaviour
{
    private ZNetView m_nview;
    private bool m_alerted;
    private Character m_targetCreature;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public bool IsAlerted() => m_alerted;
    public void SetAlerted(bool alert) => m_alerted = alert;
    public Character GetTargetCreature() => m_targetCreature;

    public void SetTarget(Character target)
    {
        m_targetCreature = target;
        SetTargetInfo(target != null ? target.GetZDOID() : ZDOID.None);
    }

    private void SetTargetInfo(ZDOID targetID)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("target", targetID);
    }
}

public class Ship : MonoBehaviour
{
    public enum Speed { Stop, Back, Slow, Half, Full }

    public float m_sailForceFactor = 0.1f;
    public float m_backwardForce = 0.5f;
    public float m_dampingSideway = 0.05f;
    private Rigidbody m_body;
    private ZNetView m_nview;
    private Speed m_speed = Speed.Stop;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>() ?? gameObject.AddComponent<Rigidbody>();
    }

    /// <summary>
    /// Nothing in this stub changes the speed, so it stays Stop, where in the game the steering
    /// player's input steps it through the settings.
    /// </summary>
    public Speed GetSpeedSetting() => m_speed;
}

/// <summary>Water levels: the sea everywhere, and water volumes where there are any.</summary>
public class Floating : MonoBehaviour
{
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f)
    {
        WaterVolume volume = WaterVolume.FindAt(p);
        return volume != null ? volume.GetWaterSurface(p, waveFactor) : ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30;
    }
}

/// <summary>A body of water: its surface height at a point, with waves scaled by the wave factor.</summary>
public class WaterVolume : MonoBehaviour
{
    private static readonly List<WaterVolume> s_instances = new List<WaterVolume>();
    public MeshRenderer m_waterSurface;
    public Collider m_collider;
    public float m_waveHeight = 0.5f;

    private void Awake()
    {
        s_instances.Add(this);
        if (m_collider == null) m_collider = GetComponent<Collider>();
    }

    private void OnDestroy() => s_instances.Remove(this);

    public static List<WaterVolume> Instances => s_instances.Where(v => v != null).ToList();

    internal static WaterVolume FindAt(Vector3 p)
    {
        foreach (WaterVolume v in Instances)
        {
            Bounds b = v.m_collider != null ? v.m_collider.bounds : new Bounds(v.transform.position, Vector3.zero);
            if (p.x >= b.min.x && p.x <= b.max.x && p.z >= b.min.z && p.z <= b.max.z) return v;
        }
        return null;
    }

    /// <summary>The sea level of this water plus its waves at the point.</summary>
    public float GetWaterSurface(Vector3 point, float waveFactor = 1f)
    {
        float level = m_waterSurface != null ? m_waterSurface.transform.position.y : transform.position.y;
        // One sine-cosine pattern takes the place of the game's wave model: at x = z = 0 with
        // Time.time = 0 the sine is 0, so the surface equals the water level.
        return level + waveFactor * m_waveHeight * Mathf.Sin(point.x * 0.3f + Time.time) * Mathf.Cos(point.z * 0.3f + Time.time);
    }
}

public class Demister : MonoBehaviour
{
    public float m_disableForcefieldDelay;
}

public class Fireplace : MonoBehaviour
{
    /// <summary>
    /// Only the fuel capacity is kept; no fuel burns down or is added here as it is in the game.
    /// </summary>
    public float m_maxFuel = 10;
}

public static class Cover
{
    /// <summary>Something solid straight above the point.</summary>
    public static bool IsUnderRoof(Vector3 startPos)
    {
        return Physics.Raycast(startPos, Vector3.up, 100, LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain"));
    }
}
