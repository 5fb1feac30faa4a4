// Stand-in for the game's terrain: heightmaps (a square grid of heights over the generated base),
// the terrain compiler that holds a zone's height and paint edits, terrain operations and the old
// terrain modifiers, clutter, zones, locations and runestones. The heights are real numbers that a
// test can read before and after; nothing is rendered.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public class HeightmapBuilder
{
    public class HMBuildData
    {
        public Vector3 m_center;
        public int m_width;
        public float m_scale;
        public List<float> m_baseHeights = new List<float>();
        public Heightmap.Biome m_biome;
    }
}

public class Heightmap : MonoBehaviour, IRaycastShape
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }

    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();

    public int m_width = 64;
    public float m_scale = 1;
    public Biome m_biome = Biome.Meadows;
    private List<float> m_heights = new List<float>();
    private HeightmapBuilder.HMBuildData m_buildData;
    private TerrainComp m_terrainCompiler;
    private Mesh m_collisionMesh;
    private Mesh m_renderMesh;

    private void Awake()
    {
        s_heightmaps.Add(this);
        gameObject.layer = LayerMask.NameToLayer("terrain");
        if (GetComponent<Collider>() == null) gameObject.AddComponent<MeshCollider>();
        Regenerate();
    }

    private void OnDestroy() => s_heightmaps.Remove(this);

    public static List<Heightmap> GetAllHeightmaps() => s_heightmaps.Where(h => h != null).ToList();

    /// <summary>Builds the base heights from the generator, then applies the edits.</summary>
    public void Regenerate()
    {
        m_biome = WorldGenerator.GetBiome(transform.position.x, transform.position.z);
        m_buildData = new HeightmapBuilder.HMBuildData { m_center = transform.position, m_width = m_width, m_scale = m_scale, m_biome = m_biome };
        for (int y = 0; y <= m_width; y++)
        {
            for (int x = 0; x <= m_width; x++)
            {
                Vector3 v = VertexPosition(x, y);
                m_buildData.m_baseHeights.Add(WorldGenerator.GetHeight(v.x, v.z));
            }
        }
        Poke(false);
    }

    private Vector3 VertexPosition(int x, int y) => transform.position + new Vector3((x - m_width / 2f) * m_scale, 0, (y - m_width / 2f) * m_scale);

    /// <summary>Rebuilds the current heights: base, plus the compiler's deltas, then the old modifiers.</summary>
    public void Poke(bool delayed)
    {
        // In this stub the delayed flag is ignored and the heights are always rebuilt at once. The
        // game, given true, schedules the rebuild for a moment later instead.
        if (m_buildData == null) return;
        int n = (m_width + 1) * (m_width + 1);
        m_heights = new List<float>(m_buildData.m_baseHeights);
        TerrainComp comp = m_terrainCompiler != null ? m_terrainCompiler : TerrainComp.FindFor(this);
        for (int i = 0; i < n; i++)
        {
            if (comp != null && comp.IsModified(i)) m_heights[i] += comp.GetDelta(i);
        }
        foreach (TerrainModifier mod in TerrainModifier.GetAllInstances()) ApplyModifier(mod);
    }

    private void ApplyModifier(TerrainModifier mod)
    {
        if (!mod.m_level) return;
        Vector3 center = mod.transform.position;
        for (int y = 0; y <= m_width; y++)
        {
            for (int x = 0; x <= m_width; x++)
            {
                Vector3 v = VertexPosition(x, y);
                float d = mod.m_square ? Math.Max(Math.Abs(v.x - center.x), Math.Abs(v.z - center.z)) : Utils.DistanceXZ(v, center);
                if (d <= mod.m_levelRadius) m_heights[y * (m_width + 1) + x] = center.y + mod.m_levelOffset;
            }
        }
    }

    public float GetHeight(int x, int y)
    {
        int w = m_width + 1;
        x = Mathf.Clamp(x, 0, m_width);
        y = Mathf.Clamp(y, 0, m_width);
        return m_heights.Count > y * w + x ? m_heights[y * w + x] : 0;
    }

    public void WorldToVertex(Vector3 worldPos, out int x, out int y)
    {
        Vector3 local = worldPos - transform.position;
        x = Mathf.FloorToInt(local.x / m_scale + 0.5f) + m_width / 2;
        y = Mathf.FloorToInt(local.z / m_scale + 0.5f) + m_width / 2;
    }

    private bool Contains(Vector3 p)
    {
        float half = m_width * m_scale / 2;
        return p.x >= transform.position.x - half && p.x <= transform.position.x + half && p.z >= transform.position.z - half && p.z <= transform.position.z + half;
    }

    /// <summary>The height at a world point, bilinear between the vertices.</summary>
    public bool GetWorldHeight(Vector3 p, out float height)
    {
        height = 0;
        if (!Contains(p) || m_heights.Count == 0) return false;
        Vector3 local = p - transform.position;
        float fx = local.x / m_scale + m_width / 2f, fy = local.z / m_scale + m_width / 2f;
        int x0 = Mathf.Clamp(Mathf.FloorToInt(fx), 0, m_width - 1), y0 = Mathf.Clamp(Mathf.FloorToInt(fy), 0, m_width - 1);
        float tx = fx - x0, ty = fy - y0;
        float a = Mathf.LerpUnclamped(GetHeight(x0, y0), GetHeight(x0 + 1, y0), tx);
        float b = Mathf.LerpUnclamped(GetHeight(x0, y0 + 1), GetHeight(x0 + 1, y0 + 1), tx);
        height = Mathf.LerpUnclamped(a, b, ty);
        return true;
    }

    public static bool GetHeight(Vector3 worldPos, out float height)
    {
        Heightmap h = FindHeightmap(worldPos);
        height = 0;
        return h != null && h.GetWorldHeight(worldPos, out height);
    }

    public static Heightmap FindHeightmap(Vector3 point) => GetAllHeightmaps().FirstOrDefault(h => h.Contains(point));

    public static void FindHeightmap(Vector3 point, float radius, List<Heightmap> heightmaps)
    {
        foreach (Heightmap h in GetAllHeightmaps())
        {
            float half = h.m_width * h.m_scale / 2;
            float dx = Math.Max(0, Math.Abs(point.x - h.transform.position.x) - half);
            float dz = Math.Max(0, Math.Abs(point.z - h.transform.position.z) - half);
            if (dx * dx + dz * dz <= radius * radius) heightmaps.Add(h);
        }
    }

    public static Biome FindBiome(Vector3 point) => FindHeightmap(point)?.m_biome ?? Biome.Ocean;
    /// <summary>
    /// In this stub the point is ignored, so the whole heightmap reports one biome. The game picks
    /// among the heightmap's corner biomes by where the point lies.
    /// </summary>
    public Biome GetBiome(Vector3 point) => m_biome;

    /// <summary>The zone's terrain compiler, made (as a networked object) the first time it is needed.</summary>
    public TerrainComp GetAndCreateTerrainCompiler()
    {
        if (m_terrainCompiler != null) return m_terrainCompiler;
        m_terrainCompiler = TerrainComp.FindFor(this);
        if (m_terrainCompiler == null)
        {
            m_terrainCompiler = Instantiate(ZNetScene.instance.GetPrefab("_TerrainCompiler"), transform.position, Quaternion.identity).GetComponent<TerrainComp>();
        }
        return m_terrainCompiler;
    }

    public Vector3 VertexWorldPosition(int x, int y) => VertexPosition(x, y) + Vector3.up * GetHeight(x, y);

    Bounds IRaycastShape.WorldBounds
    {
        get
        {
            float half = m_width * m_scale / 2;
            float min = m_heights.Count > 0 ? m_heights.Min() : 0, max = m_heights.Count > 0 ? m_heights.Max() : 0;
            var b = new Bounds();
            b.SetMinMax(transform.position + new Vector3(-half, min, -half), transform.position + new Vector3(half, max, half));
            return b;
        }
    }

    Vector3 IRaycastShape.ClosestPoint(Vector3 p)
    {
        float half = m_width * m_scale / 2;
        var q = new Vector3(Mathf.Clamp(p.x, transform.position.x - half, transform.position.x + half), 0, Mathf.Clamp(p.z, transform.position.z - half, transform.position.z + half));
        GetWorldHeight(q, out float h);
        q.y = Math.Min(p.y, h);
        return q.y < h ? new Vector3(q.x, p.y, q.z) : new Vector3(q.x, h, q.z);
    }

    /// <summary>Marches along the ray until it passes below the ground, then refines the crossing.</summary>
    bool IRaycastShape.Raycast(Ray ray, float maxDistance, out RaycastHit hit)
    {
        hit = default;
        float step = m_scale * 0.25f;
        float limit = Math.Min(maxDistance, 2000);
        float prevT = 0;
        bool prevAbove = !GetWorldHeight(ray.origin, out float h0) || ray.origin.y >= h0;
        for (float t = step; t <= limit + step; t += step)
        {
            float tt = Math.Min(t, limit);
            Vector3 p = ray.GetPoint(tt);
            if (GetWorldHeight(p, out float h))
            {
                bool above = p.y >= h;
                if (prevAbove && !above)
                {
                    float lo = prevT, hi = tt;
                    for (int i = 0; i < 20; i++)
                    {
                        float mid = (lo + hi) / 2;
                        Vector3 m = ray.GetPoint(mid);
                        if (GetWorldHeight(m, out float hm) && m.y >= hm) lo = mid; else hi = mid;
                    }
                    hit.distance = hi;
                    hit.point = ray.GetPoint(hi);
                    hit.normal = Normal(hit.point);
                    return true;
                }
                prevAbove = above;
            }
            prevT = tt;
            if (tt >= limit) break;
        }
        return false;
    }

    private Vector3 Normal(Vector3 p)
    {
        float e = m_scale;
        GetWorldHeight(p + new Vector3(-e, 0, 0), out float l);
        GetWorldHeight(p + new Vector3(e, 0, 0), out float r);
        GetWorldHeight(p + new Vector3(0, 0, -e), out float d);
        GetWorldHeight(p + new Vector3(0, 0, e), out float u);
        if (!GetWorldHeight(p + new Vector3(-e, 0, 0), out _)) l = r;
        return new Vector3(l - r, 2 * e, d - u).normalized;
    }
}

/// <summary>
/// The height and paint edits of one heightmap: per vertex a level delta and a smooth delta (with a
/// flag saying the vertex is edited), and a paint colour (with a flag). Saved into its ZDO.
/// </summary>
public class TerrainComp : MonoBehaviour
{
    private static readonly List<TerrainComp> s_instances = new List<TerrainComp>();
    private const float MaxDelta = 8f;

    private Heightmap m_hmap;
    private ZNetView m_nview;
    private int m_width;
    private float m_size;
    private bool[] m_modifiedHeight;
    private float[] m_levelDelta;
    private float[] m_smoothDelta;
    private bool[] m_modifiedPaint;
    private Color[] m_paintMask;
    private int m_operations;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_hmap = Heightmap.FindHeightmap(transform.position);
        if (m_hmap == null) return;
        m_width = m_hmap.m_width;
        m_size = m_width * m_hmap.m_scale;
        int n = (m_width + 1) * (m_width + 1);
        m_modifiedHeight = new bool[n];
        m_levelDelta = new float[n];
        m_smoothDelta = new float[n];
        m_modifiedPaint = new bool[n];
        m_paintMask = new Color[n];
        s_instances.Add(this);
        Load();
        m_hmap.Poke(false);
    }

    private void OnDestroy() => s_instances.Remove(this);

    internal static TerrainComp FindFor(Heightmap hmap) => s_instances.FirstOrDefault(c => c != null && c.m_hmap == hmap);
    public static List<TerrainComp> GetAllInstances() => s_instances.Where(c => c != null).ToList();

    public bool IsOwner() => m_nview != null && m_nview.IsOwner();
    public Heightmap GetHeightmap() => m_hmap;
    internal bool IsModified(int i) => m_modifiedHeight != null && i < m_modifiedHeight.Length && m_modifiedHeight[i];
    internal float GetDelta(int i) => m_levelDelta[i] + m_smoothDelta[i];
    public bool IsPaintModified(int x, int y) => m_modifiedPaint[y * (m_width + 1) + x];
    public Color GetPaint(int x, int y) => m_modifiedPaint[y * (m_width + 1) + x] ? m_paintMask[y * (m_width + 1) + x] : Color.clear;

    /// <summary>Applies a terrain operation here, if this client owns the compiler.</summary>
    public void DoOperation(Vector3 pos, TerrainOp.Settings modifier)
    {
        // In this stub a client that does not own the compiler drops the operation. The game
        // instead sends it to the owner by RPC, and the owner applies it.
        if (!IsOwner()) return;
        InternalDoOperation(pos, modifier);
        Save();
        m_hmap.Poke(false);
    }

    private void InternalDoOperation(Vector3 pos, TerrainOp.Settings modifier)
    {
        if (modifier.m_level) LevelTerrain(pos + Vector3.up * modifier.m_levelOffset, modifier.m_levelRadius, modifier.m_square);
        if (modifier.m_raise) RaiseTerrain(pos, modifier.m_raiseRadius, modifier.m_raiseDelta, modifier.m_square, modifier.m_raisePower);
        if (modifier.m_smooth) SmoothTerrain(pos + Vector3.up * modifier.m_levelOffset, modifier.m_smoothRadius, modifier.m_square, modifier.m_smoothPower);
        if (modifier.m_paintCleared) PaintCleared(pos, modifier.m_paintRadius, modifier.m_paintType, modifier.m_paintHeightCheck, false);
        m_operations++;
    }

    private IEnumerable<(int x, int y, int index, float dist)> Vertices(Vector3 worldPos, float radius, bool square)
    {
        m_hmap.WorldToVertex(worldPos, out int cx, out int cy);
        float r = radius / m_hmap.m_scale;
        int ir = Mathf.CeilToInt(r);
        for (int y = Math.Max(cy - ir, 0); y <= Math.Min(cy + ir, m_width); y++)
        {
            for (int x = Math.Max(cx - ir, 0); x <= Math.Min(cx + ir, m_width); x++)
            {
                float dist = new Vector2(x - cx, y - cy).magnitude;
                if (!square && dist > r) continue;
                yield return (x, y, y * (m_width + 1) + x, dist / Math.Max(r, 1E-05f));
            }
        }
    }

    /// <summary>Brings the vertices to the height of the point, within the delta bounds.</summary>
    private void LevelTerrain(Vector3 worldPos, float radius, bool square)
    {
        foreach (var v in Vertices(worldPos, radius, square))
        {
            float height = m_hmap.GetHeight(v.x, v.y);
            float delta = Mathf.Clamp(m_levelDelta[v.index] + m_smoothDelta[v.index] + (worldPos.y - height), -MaxDelta, MaxDelta);
            m_levelDelta[v.index] = delta;
            m_smoothDelta[v.index] = 0;
            m_modifiedHeight[v.index] = true;
        }
    }

    private void RaiseTerrain(Vector3 worldPos, float radius, float delta, bool square, float power)
    {
        foreach (var v in Vertices(worldPos, radius, square))
        {
            float amount = delta * (square ? 1 : Mathf.Pow(1 - v.dist, power));
            m_levelDelta[v.index] = Mathf.Clamp(m_levelDelta[v.index] + amount, -MaxDelta, MaxDelta);
            m_modifiedHeight[v.index] = true;
        }
    }

    private void SmoothTerrain(Vector3 worldPos, float radius, bool square, float power)
    {
        foreach (var v in Vertices(worldPos, radius, square))
        {
            float height = m_hmap.GetHeight(v.x, v.y);
            float t = square ? 1 : Mathf.Pow(1 - v.dist, power);
            m_smoothDelta[v.index] = Mathf.Clamp(m_smoothDelta[v.index] + (worldPos.y - height) * t, -MaxDelta, MaxDelta);
            m_modifiedHeight[v.index] = true;
        }
    }

    /// <summary>Paints the vertices; a reset takes them back to the generated paint.</summary>
    private void PaintCleared(Vector3 worldPos, float radius, TerrainModifier.PaintType paintType, bool heightCheck, bool apply)
    {
        foreach (var v in Vertices(worldPos, radius, false))
        {
            if (heightCheck && m_hmap.GetHeight(v.x, v.y) > worldPos.y) continue;
            switch (paintType)
            {
                case TerrainModifier.PaintType.Reset:
                    m_modifiedPaint[v.index] = false;
                    m_paintMask[v.index] = Color.clear;
                    break;
                default:
                    m_modifiedPaint[v.index] = true;
                    m_paintMask[v.index] = TerrainModifier.PaintColor(paintType);
                    break;
            }
        }
        if (apply) m_hmap.Poke(false);
    }

    /// <summary>Writes the edits into the ZDO, so a reload finds them.</summary>
    private void Save()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        var pkg = new ZPackage();
        pkg.Write(m_modifiedHeight.Length);
        for (int i = 0; i < m_modifiedHeight.Length; i++)
        {
            pkg.Write(m_modifiedHeight[i]);
            pkg.Write(m_levelDelta[i]);
            pkg.Write(m_smoothDelta[i]);
            pkg.Write(m_modifiedPaint[i]);
            pkg.Write(new Vector3(m_paintMask[i].r, m_paintMask[i].g, m_paintMask[i].b));
        }
        m_nview.GetZDO().Set("TCData", Convert.ToBase64String(pkg.GetArray()));
        m_nview.GetZDO().Set("operations", m_operations);
    }

    private void Load()
    {
        string data = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString("TCData", "") : "";
        if (data == "") return;
        var pkg = new ZPackage(Convert.FromBase64String(data));
        int n = pkg.ReadInt();
        for (int i = 0; i < n && i < m_modifiedHeight.Length; i++)
        {
            m_modifiedHeight[i] = pkg.ReadBool();
            m_levelDelta[i] = pkg.ReadSingle();
            m_smoothDelta[i] = pkg.ReadSingle();
            m_modifiedPaint[i] = pkg.ReadBool();
            Vector3 c = pkg.ReadVector3();
            m_paintMask[i] = new Color(c.x, c.y, c.z, 1);
        }
    }

    /// <summary>Turns the old terrain modifiers into edits of the compilers, and removes them.</summary>
    public static void UpgradeTerrain()
    {
        foreach (TerrainModifier mod in TerrainModifier.GetAllInstances())
        {
            var settings = new TerrainOp.Settings
            {
                m_level = mod.m_level, m_levelRadius = mod.m_levelRadius, m_levelOffset = mod.m_levelOffset, m_square = mod.m_square,
                m_smooth = mod.m_smooth, m_smoothRadius = mod.m_smoothRadius, m_paintCleared = mod.m_paintCleared, m_paintRadius = mod.m_paintRadius, m_paintType = mod.m_paintType,
            };
            var heightmaps = new List<Heightmap>();
            Heightmap.FindHeightmap(mod.transform.position, mod.GetRadius(), heightmaps);
            ZNetView view = mod.GetComponent<ZNetView>();
            if (view != null && view.GetZDO() != null) ZNetScene.instance.Destroy(mod.gameObject);
            else Destroy(mod.gameObject);
            mod.Unregister();
            foreach (Heightmap h in heightmaps)
            {
                TerrainComp comp = h.GetAndCreateTerrainCompiler();
                // Heights without the modifier, so the op makes its change in the compiler.
                h.Poke(false);
                comp.InternalDoOperation(mod.transform.position, settings);
                comp.Save();
                h.Poke(false);
            }
        }
    }
}

/// <summary>A one-off terrain edit: placed, it applies its settings to the terrain and is gone.</summary>
public class TerrainOp : MonoBehaviour
{
    public static bool m_forceDisableTerrainOps;

    [Serializable]
    public class Settings
    {
        public float m_levelOffset;
        public bool m_level;
        public float m_levelRadius = 2;
        public bool m_square = true;
        public bool m_raise;
        public float m_raiseRadius = 2;
        public float m_raisePower;
        public float m_raiseDelta;
        public bool m_smooth;
        public float m_smoothRadius = 2;
        public float m_smoothPower = 3;
        public bool m_paintCleared = true;
        public bool m_paintHeightCheck;
        public TerrainModifier.PaintType m_paintType;
        public float m_paintRadius = 2;

        public float GetRadius()
        {
            float radius = 0;
            if (m_level && m_levelRadius > radius) radius = m_levelRadius;
            if (m_raise && m_raiseRadius > radius) radius = m_raiseRadius;
            if (m_smooth && m_smoothRadius > radius) radius = m_smoothRadius;
            if (m_paintCleared && m_paintRadius > radius) radius = m_paintRadius;
            return radius;
        }
    }

    public Settings m_settings = new Settings();

    private void Awake()
    {
        if (m_forceDisableTerrainOps || ZNetView.m_forceDisableInit) return;
        OnPlaced();
        ZNetView view = GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }

    public float GetRadius() => m_settings.GetRadius();

    private void OnPlaced()
    {
        var heightmaps = new List<Heightmap>();
        Heightmap.FindHeightmap(transform.position, GetRadius(), heightmaps);
        foreach (Heightmap h in heightmaps) h.GetAndCreateTerrainCompiler().DoOperation(transform.position, m_settings);
    }
}

/// <summary>The old kind of terrain edit: an object that levels the ground around it while it exists.</summary>
public class TerrainModifier : MonoBehaviour
{
    public enum PaintType { Dirt, Cultivate, Paved, Reset, Hoe }

    private static readonly List<TerrainModifier> s_instances = new List<TerrainModifier>();
    private static bool m_triggerOnPlaced;

    public bool m_level;
    public float m_levelRadius = 2;
    public float m_levelOffset;
    public bool m_square = true;
    public bool m_smooth;
    public float m_smoothRadius = 2;
    public bool m_paintCleared = true;
    public float m_paintRadius = 2;
    public PaintType m_paintType;
    private ZNetView m_nview;

    internal static void SetTriggerOnPlaced(bool trigger) => m_triggerOnPlaced = trigger;

    internal static Color PaintColor(PaintType type)
    {
        switch (type)
        {
            case PaintType.Dirt: return new Color(1, 0, 0, 1);
            case PaintType.Cultivate: return new Color(0, 1, 0, 1);
            case PaintType.Paved: return new Color(0, 0, 1, 1);
            default: return new Color(0, 0, 0, 1);
        }
    }

    private void Awake()
    {
        if (ZNetView.m_forceDisableInit) return;
        m_nview = GetComponent<ZNetView>();
        s_instances.Add(this);
        if (m_triggerOnPlaced) OnPlaced();
        PokeHeightmaps();
    }

    private void OnDestroy()
    {
        Unregister();
        PokeHeightmaps();
    }

    internal void Unregister() => s_instances.Remove(this);

    private void PokeHeightmaps()
    {
        var heightmaps = new List<Heightmap>();
        Heightmap.FindHeightmap(transform.position, GetRadius(), heightmaps);
        foreach (Heightmap h in heightmaps) h.Poke(false);
    }

    public static List<TerrainModifier> GetAllInstances() => s_instances.Where(m => m != null).ToList();

    public float GetRadius()
    {
        float radius = 0;
        if (m_level && m_levelRadius > radius) radius = m_levelRadius;
        if (m_smooth && m_smoothRadius > radius) radius = m_smoothRadius;
        if (m_paintCleared && m_paintRadius > radius) radius = m_paintRadius;
        return radius;
    }

    /// <summary>Runs when the player places the modifier.</summary>
    private void OnPlaced() { }

    private static void GetModifiers(Vector3 point, float range, List<TerrainModifier> modifiers, TerrainModifier ignore = null)
    {
        foreach (TerrainModifier m in GetAllInstances())
        {
            if (m != ignore && Utils.DistanceXZ(point, m.transform.position) < m.GetRadius() + range) modifiers.Add(m);
        }
    }
}

public class InstanceRenderer : MonoBehaviour
{
    private Matrix4x4[] m_instances = new Matrix4x4[0];
    private int m_instanceCount;
}

/// <summary>Grass and small clutter; resetting an area regrows it.</summary>
public class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance { get; private set; }
    private GameObject m_grassRoot;

    private void Awake()
    {
        instance = this;
        m_grassRoot = new GameObject("grassroot");
        m_grassRoot.transform.SetParent(transform, false);
    }

    /// <summary>Grass is not grown here, so there is nothing to regrow.</summary>
    public void ResetGrass(Vector3 center, float radius) { }
}

/// <summary>Generates the world's zones: each a heightmap with its water, and what the world spawns in it.</summary>
public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance { get; private set; }
    public float m_waterLevel = 30;
    public float m_zoneSize = 64;
    /// <summary>A zone's ground and water; its heightmap takes its heights from the world generator.</summary>
    public GameObject m_zonePrefab;
    /// <summary>Zones from -m_activeArea to m_activeArea around the origin are generated.</summary>
    public int m_activeArea = 1;
    /// <summary>What the world spawns: prefab, position (its height is put on the ground when below it), rotation.</summary>
    public List<(GameObject prefab, Vector3 position, Quaternion rotation)> m_zoneContent = new List<(GameObject, Vector3, Quaternion)>();

    private void Awake() => instance = this;

    private void Start()
    {
        for (int z = -m_activeArea; z <= m_activeArea; z++)
        {
            for (int x = -m_activeArea; x <= m_activeArea; x++)
            {
                SpawnZone(new Vector2Int(x, z));
            }
        }
    }

    public Vector2Int GetZone(Vector3 point) => new Vector2Int(Mathf.FloorToInt((point.x + m_zoneSize / 2) / m_zoneSize), Mathf.FloorToInt((point.z + m_zoneSize / 2) / m_zoneSize));
    public Vector3 GetZonePos(Vector2Int zone) => new Vector3(zone.x * m_zoneSize, 0, zone.y * m_zoneSize);

    private void SpawnZone(Vector2Int zone)
    {
        Instantiate(m_zonePrefab, GetZonePos(zone), Quaternion.identity);
        foreach (var c in m_zoneContent.Where(c => GetZone(c.position) == zone))
        {
            Vector3 pos = c.position;
            if (Heightmap.GetHeight(pos, out float ground) && pos.y < ground) pos.y = ground;
            Instantiate(c.prefab, pos, c.rotation);
        }
    }
}

/// <summary>A place the world generates, such as a ruin with a runestone.</summary>
public class Location : MonoBehaviour
{
    public string m_locationName = "";

    private void Awake() { }
}

/// <summary>A stone with a text; using an item on it does nothing in the game itself.</summary>
public class RuneStone : MonoBehaviour
{
    public string m_name = "$piece_lore";
    public string m_topic = "";
    public string m_text = "";

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (Tutorial.instance != null) Tutorial.instance.ShowLore(m_topic, m_text);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
