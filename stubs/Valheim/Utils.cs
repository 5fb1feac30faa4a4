// Stand-in for the game's small helpers: Utils, ZLog, GameVersion and the stable string hash.
using System;
using UnityEngine;

public static class Utils
{
    public static Camera GetMainCamera() => Camera.main;
    public static float DistanceXZ(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;
    public static float DistanceSqr(Vector3 a, Vector3 b) => (a - b).sqrMagnitude;
    public static Vector3 DirectionXZ(Vector3 dir) { dir.y = 0; return dir.normalized; }

    /// <summary>The prefab's name of an object: its name up to a "(Clone)" suffix.</summary>
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);
    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }
}

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same in every process, as prefab and ZDO keys need.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int h1 = 5381, h2 = h1;
            for (int i = 0; i < str.Length; i += 2)
            {
                h1 = ((h1 << 5) + h1) ^ str[i];
                if (i == str.Length - 1) break;
                h2 = ((h2 << 5) + h2) ^ str[i + 1];
            }
            return h1 + h2 * 1566083941;
        }
    }
}

public static class ZLog
{
    public static void Log(object o) => Debug.Log(o);
    public static void LogWarning(object o) => Debug.LogWarning(o);
    public static void LogError(object o) => Debug.LogError(o);
}

public struct GameVersion : IEquatable<GameVersion>
{
    public int m_major, m_minor, m_patch;

    /// <summary>The version this stand-in plays.</summary>
    public static readonly GameVersion Current = new GameVersion(0, 218, 15);

    public GameVersion(int major, int minor, int patch) { m_major = major; m_minor = minor; m_patch = patch; }

    public static bool TryParseGameVersion(string versionString, out GameVersion version)
    {
        version = default;
        string[] parts = versionString.Split('.');
        if (parts.Length < 2 || parts.Length > 3) return false;
        int[] n = new int[3];
        for (int i = 0; i < parts.Length; i++)
        {
            if (!int.TryParse(parts[i], out n[i])) return false;
        }
        version = new GameVersion(n[0], n[1], n[2]);
        return true;
    }

    public override string ToString() => m_major + "." + m_minor + "." + m_patch;

    private int CompareTo(GameVersion o) => m_major != o.m_major ? m_major.CompareTo(o.m_major) : m_minor != o.m_minor ? m_minor.CompareTo(o.m_minor) : m_patch.CompareTo(o.m_patch);
    public static bool operator <(GameVersion a, GameVersion b) => a.CompareTo(b) < 0;
    public static bool operator >(GameVersion a, GameVersion b) => a.CompareTo(b) > 0;
    public static bool operator ==(GameVersion a, GameVersion b) => a.CompareTo(b) == 0;
    public static bool operator !=(GameVersion a, GameVersion b) => a.CompareTo(b) != 0;
    public bool Equals(GameVersion o) => this == o;
    public override bool Equals(object o) => o is GameVersion v && this == v;
    public override int GetHashCode() => HashCode.Combine(m_major, m_minor, m_patch);
}
