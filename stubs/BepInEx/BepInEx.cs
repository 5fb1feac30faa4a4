// Stand-in for BepInEx, the loader that puts the plugin into the game: its attributes, paths and
// the plugin base class, and a chainloader that starts a plugin the way BepInEx does (a component
// on a manager object, so Unity calls its Awake).
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public string ProcessName { get; }
        public BepInProcess(string ProcessName) { this.ProcessName = ProcessName; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public Configuration.ConfigFile Config { get; } = new Configuration.ConfigFile();
        public Logging.ManualLogSource Logger { get; }
        protected BaseUnityPlugin() { Logger = new Logging.ManualLogSource(GetType().Name); }
    }

    public static class Paths
    {
        /// <summary>The game's folder: BepInEx/config and BepInEx/plugins are under it.</summary>
        public static string GameRootPath { get; private set; } = Directory.GetCurrentDirectory();
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string BepInExConfigPath => Path.Combine(ConfigPath, "BepInEx.cfg");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
        public static string ProcessName { get; private set; } = "valheim.exe";

        internal static void SetRoot(string root, string processName)
        {
            GameRootPath = Path.GetFullPath(root);
            ProcessName = processName;
        }
    }

    public static class Utility
    {
        public static bool IsNullOrWhiteSpace(string self) => self == null || self.Trim().Length == 0;
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile { }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string name) { SourceName = name; }
        public void LogInfo(object data) => Debug.Log("[Info   :" + SourceName + "] " + data);
        public void LogWarning(object data) => Debug.LogWarning("[" + SourceName + "] " + data);
        public void LogError(object data) => Debug.LogError("[" + SourceName + "] " + data);
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static GameObject ManagerObject { get; private set; }

        /// <summary>Sets the game folder, makes BepInEx's config and plugin folders there.</summary>
        public static void Initialize(string gameRoot, string processName = "valheim.exe")
        {
            Paths.SetRoot(gameRoot, processName);
            Directory.CreateDirectory(Paths.ConfigPath);
            Directory.CreateDirectory(Paths.PluginPath);
            ManagerObject = new GameObject("BepInEx_Manager");
        }

        /// <summary>Starts each plugin of the assembly that this process may run; returns them.</summary>
        public static BaseUnityPlugin[] LoadPlugins(Assembly assembly)
        {
            return assembly.GetTypes()
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null)
                .Where(t => !t.GetCustomAttributes<BepInProcess>().Any() || t.GetCustomAttributes<BepInProcess>().Any(p => string.Equals(p.ProcessName, Paths.ProcessName, StringComparison.OrdinalIgnoreCase)))
                .Select(t => (BaseUnityPlugin)ManagerObject.AddComponent(t))
                .ToArray();
        }
    }
}
