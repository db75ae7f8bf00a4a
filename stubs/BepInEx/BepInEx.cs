// Stand-in for BepInEx 5: plugins (BaseUnityPlugin with Logger and Config; BepInPlugin and
// BepInDependency), the chainloader that loads them in dependency order, config files read in
// BepInEx's format, and log sources that print "[Info   : Name] text".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        /// <summary>
        /// Settable here so a caller such as Peer.Boot can point it at a per-peer folder; in
        /// BepInEx the loader sets this path and the setter is not public.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
        static readonly ManualLogSource Log = new("BepInEx");

        /// <summary>
        /// Loads the given plugin types the way BepInEx loads the plugin folder: each after the
        /// plugins it depends on (soft dependencies only when present), a plugin whose hard
        /// dependency is missing not at all.
        /// </summary>
        public static void Start(IEnumerable<Type> plugins)
        {
            var infos = plugins.Select(t => new PluginInfo
            {
                Metadata = t.GetCustomAttribute<BepInPlugin>(),
                Dependencies = t.GetCustomAttributes<BepInDependency>().ToList(),
            }).ToDictionary(i => i.Metadata.GUID);
            var types = plugins.ToDictionary(t => t.GetCustomAttribute<BepInPlugin>().GUID);
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            var done = new HashSet<string>();
            void Load(string guid, HashSet<string> visiting)
            {
                if (done.Contains(guid) || !visiting.Add(guid)) return;
                var info = infos[guid];
                foreach (var d in info.Dependencies)
                {
                    if (infos.ContainsKey(d.DependencyGUID)) Load(d.DependencyGUID, visiting);
                    else if ((d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0)
                    {
                        Log.LogError($"Could not load [{info.Metadata.Name} {info.Metadata.Version}] because it has missing dependencies: {d.DependencyGUID}");
                        done.Add(guid);
                        return;
                    }
                }
                if (!done.Add(guid)) return;
                Log.LogInfo($"Loading [{info.Metadata.Name} {info.Metadata.Version}]");
                PluginInfos[guid] = info;
                info.Instance = (BaseUnityPlugin)manager.AddComponent(types[guid]);
            }
            foreach (var guid in infos.Keys.OrderBy(g => g, StringComparer.Ordinal)) Load(guid, new HashSet<string>());
            Log.LogInfo("Chainloader startup complete");
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        void Log(string level, object data) => Engine.Print($"[{level,-7}: {SourceName}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public override string ToString() => Section + "." + Key;
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public class ConfigDescription
    {
        public AcceptableValueBase AcceptableValues { get; }
        /// <summary>
        /// The description text and tags are dropped here; BepInEx keeps them as Description and
        /// Tags.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        { AcceptableValues = acceptableValues; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigDefinition definition, Type type, ConfigDescription description)
        { Definition = definition; SettingType = type; Description = description; }

        protected object Clamp(object v) => Description?.AcceptableValues != null ? Description.AcceptableValues.Clamp(v) : v;

        public string GetSerializedValue() => Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);
        public void SetSerializedValue(string value)
        {
            // Only format, cast and overflow errors are caught here; BepInEx catches any exception
            // while parsing and logs the same warning.
            try { BoxedValue = SettingType == typeof(bool) ? bool.Parse(value) : Convert.ChangeType(value, SettingType, CultureInfo.InvariantCulture); }
            catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException)
            { new ManualLogSource("BepInEx").LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}"); }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;

        internal ConfigEntry(ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(definition, typeof(T), description) { _value = (T)Clamp(defaultValue); }

        /// <summary>
        /// Setting Value only clamps and stores here; BepInEx also raises SettingChanged when the
        /// value changes.
        /// </summary>
        public T Value { get => _value; set => _value = (T)Clamp(value); }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        readonly Dictionary<(string, string), string> _read = new();
        readonly Dictionary<(string, string), ConfigEntryBase> _entries = new();

        // Reads "[Section]" headers and "Key = Value" lines; "#" starts a comment.
        public ConfigFile(string configPath, bool saveOnInit)
        {
            // saveOnInit is ignored, and this stub never writes the file. BepInEx creates the file
            // when saveOnInit is set and, by default, saves it again after each Bind and each
            // change of a value.
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(configPath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && line.IndexOf('=') is int eq and > 0)
                    _read[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (_entries.TryGetValue((section, key), out var had)) return (ConfigEntry<T>)had;
            var e = new ConfigEntry<T>(new ConfigDefinition(section, key), defaultValue, configDescription);
            if (_read.TryGetValue((section, key), out var text)) e.SetSerializedValue(text);
            _entries[(section, key)] = e;
            return e;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));
    }
}
