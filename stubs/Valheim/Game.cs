// Stand-in for the game session (Game) and the weather (EnvMan): the player spawns, the session
// shuts down, and the environment changes with a timed transition.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance { get; private set; }
    public GameObject m_playerPrefab;
    private bool m_shuttingDown;
    private long m_playerProfileID = 1;
    /// <summary>The map pins that DiscoverClosestLocation added: "name at (x, z)".</summary>
    public readonly List<string> m_pins = new List<string>();

    private void Awake() => instance = this;

    public long GetPlayerProfileID() => m_playerProfileID;
    public bool IsShuttingDown() => m_shuttingDown;

    private Player SpawnPlayer(Vector3 spawnPoint)
    {
        GameObject go = Instantiate(m_playerPrefab, spawnPoint, Quaternion.identity);
        Player player = go.GetComponent<Player>();
        player.SetPlayerID(m_playerProfileID, "Player");
        typeof(Player).GetMethod("SetLocalPlayer", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(player, null);
        return player;
    }

    private void Shutdown()
    {
        if (m_shuttingDown) return;
        m_shuttingDown = true;
        ZNet.instance?.Shutdown();
    }

    private void OnApplicationQuit() => Shutdown();

    /// <summary>
    /// Leaves the session on the side that calls it: the host's own session shuts down; a
    /// connected client's ends, and the main menu shows why its connection failed.
    /// </summary>
    public void Logout(bool save = true, bool changeToStartScene = true)
    {
        // save and changeToStartScene are ignored in this stub: unlike the game, no profile is
        // saved and no scene is loaded.
        ZNet side = ZNet.instance;
        ZNet.ConnectionStatus status = side != null ? side.GetConnectionStatus() : ZNet.ConnectionStatus.None;
        if (side == null || side.IsServer())
        {
            Shutdown();
        }
        else
        {
            side.Shutdown();
            Destroy(side.gameObject);
        }
        if (FejdStartup.instance != null && status >= ZNet.ConnectionStatus.ErrorVersion)
        {
            FejdStartup.instance.ShowConnectError(status);
        }
    }

    /// <summary>
    /// Unlike the game, which marks the nearest such location on the minimap, this stub only
    /// searches the Location objects in the scene and appends a line of text to m_pins. pinType,
    /// showMap and discoverAll are ignored.
    /// </summary>
    public bool DiscoverClosestLocation(string name, Vector3 point, string pinName, int pinType, bool showMap = true, bool discoverAll = false)
    {
        Location closest = FindObjectsOfType<Location>().Where(l => l.m_locationName == name).OrderBy(l => Vector3.Distance(l.transform.position, point)).FirstOrDefault();
        if (closest == null) return false;
        m_pins.Add(pinName + " at " + closest.transform.position);
        return true;
    }
}

[Serializable]
public class EnvSetup
{
    public string m_name = "";
    public bool m_default;
    public bool m_isWet;
    public bool m_isFreezing;
    public GameObject[] m_psystems = new GameObject[0];
}

/// <summary>The weather: one environment at a time; a change fades over the transition time.</summary>
public class EnvMan : MonoBehaviour
{
    private static EnvMan s_instance;
    public static EnvMan instance => s_instance;

    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public float m_transitionDuration = 2;
    public string m_debugEnv = "";
    private string m_forceEnv = "";
    private EnvSetup m_currentEnv;
    private EnvSetup m_prevEnv;
    private float m_transitionTimer;

    private void Awake() => s_instance = this;

    public EnvSetup GetEnv(string name) => m_environments.FirstOrDefault(e => e.m_name == name);
    public EnvSetup GetCurrentEnvironment() => m_currentEnv;
    public void SetForceEnvironment(string env) => m_forceEnv = env;
    public static bool IsWet() => s_instance != null && s_instance.m_currentEnv != null && s_instance.m_currentEnv.m_isWet;

    private void Update()
    {
        string wanted = !string.IsNullOrEmpty(m_debugEnv) ? m_debugEnv : m_forceEnv;
        EnvSetup next = GetEnv(wanted) ?? m_environments.FirstOrDefault(e => e.m_default) ?? m_environments.FirstOrDefault();
        if (next == null) return;
        if (next != m_currentEnv)
        {
            m_prevEnv = m_currentEnv;
            m_currentEnv = next;
            m_transitionTimer = 0;
        }
        m_transitionTimer += Time.deltaTime;
        if (m_transitionTimer >= m_transitionDuration) m_prevEnv = null;
        InterpolateEnvironment(Mathf.Clamp01(m_transitionTimer / m_transitionDuration));
        SetEnv(m_currentEnv, 1, 0, 0, 0, Time.deltaTime);
    }

    private void InterpolateEnvironment(float t) { }

    /// <summary>
    /// This stub only switches particle systems on or off and ignores the four intensities and dt.
    /// The game's version also sets the light and the fog.
    /// </summary>
    private void SetEnv(EnvSetup env, float dayInt, float nightInt, float morningInt, float eveningInt, float dt)
    {
        foreach (EnvSetup e in m_environments)
        {
            foreach (GameObject ps in e.m_psystems.Where(p => p != null)) ps.SetActive(e == env);
        }
    }
}
