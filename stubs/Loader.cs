// Stand-in for the BepInEx mod loader (plugin attributes, loading, logging, config files) and for the
// parts of the Jotunn library mod that the plugin names. Written for this mod's callers only.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    /// <summary>
    /// Plugin attributes, config binding and the loader mirror BepInEx closely enough for the
    /// plugin to start, read its settings and log to the console.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; } public string Name { get; } public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; } public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }

    public static class Paths { public static string ConfigPath { get; set; } }

    public class PluginInfo
    {
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        private void Log(string level, object data) => Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName.PadLeft(10) + "] " + data);
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public BepInEx.Configuration.ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta.Name);
            Config = new BepInEx.Configuration.ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
        internal static GameObject ManagerObject;

        /// <summary>Lists the plugin under its GUID and creates it on the manager object, as the loader does.</summary>
        public static BaseUnityPlugin Load(Type type)
        {
            BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>();
            if (!ManagerObject) ManagerObject = new GameObject("BepInEx_Manager");
            var info = new PluginInfo();
            PluginInfos[meta.GUID] = info;
            return info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(type);
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase { public abstract object Clamp(object value); }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; } public T MaxValue { get; }
        /// <summary>
        /// BepInEx throws when the minimum is not below the maximum; this constructor takes any
        /// pair without a check.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public class ConfigDescription
    {
        public string Description { get; } public AcceptableValueBase AcceptableValues { get; } public object[] Tags { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags) { Description = description; AcceptableValues = acceptableValues; Tags = tags; }
    }

    public class ConfigEntry<T>
    {
        private T value;
        public ConfigDescription Description { get; internal set; }
        /// <summary>
        /// Unlike BepInEx, setting a value here raises no change event and saves nothing.
        /// </summary>
        public T Value { get => value; set => this.value = Description?.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value); }
    }

    public class ConfigFile
    {
        public string ConfigFilePath { get; }
        public ConfigFile(string path) => ConfigFilePath = path;

        /// <summary>Reads key = value under [section] from the file, else the default; clamped to the acceptable range.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Unlike BepInEx, this Bind never writes the file or its defaults and returns a new
            // entry on each call rather than the one already bound to that section and key. It
            // also splits on every '=' and so skips a value that itself contains one.
            var entry = new ConfigEntry<T> { Description = configDescription, Value = defaultValue };
            string current = null;
            foreach (string raw in File.Exists(ConfigFilePath) ? File.ReadAllLines(ConfigFilePath) : new string[0])
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) current = line.Substring(1, line.Length - 2).Trim();
                else if (current == section && line.Split('=') is string[] pair && pair.Length == 2 && pair[0].Trim() == key)
                    entry.Value = (T)Convert.ChangeType(pair[1].Trim(), typeof(T), CultureInfo.InvariantCulture);
            }
            return entry;
        }
    }
}

namespace Jotunn
{
    public static class Main { public const string ModGuid = "com.jotunn.jotunn"; }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibility : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; } public VersionStrictness EnforceSameVersion { get; }
        public NetworkCompatibility(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion) { EnforceModOnClients = enforceModOnClients; EnforceSameVersion = enforceSameVersion; }
    }

    public class ConfigurationManagerAttributes { public bool? IsAdminOnly; }
}
