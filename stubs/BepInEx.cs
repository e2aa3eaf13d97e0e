// Stand-in for BepInEx, the plug-in loader: BaseUnityPlugin with Logger, Info and Config, the
// BepInPlugin attribute, log sources and listeners, config files with bound entries, and the
// Chainloader that loads a plug-in dll and starts its component on a kept GameObject.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        public static string PluginPath { get; internal set; } = "";
        public static string ConfigPath { get; internal set; } = "";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException("Plugin " + GetType().Name + " has no BepInPlugin attribute.");
            Info = new PluginInfo { Metadata = metadata, Location = GetType().Assembly.Location, Instance = this };
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static readonly Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        /// <summary>Loads the plug-in dll and adds each BaseUnityPlugin it holds to the kept manager object, which wakes it.</summary>
        public static List<BaseUnityPlugin> LoadPlugin(string dllPath)
        {
            dllPath = Path.GetFullPath(dllPath);
            Paths.PluginPath = Path.GetDirectoryName(dllPath);
            // BepInEx itself keeps ConfigPath at BepInEx/config under the game folder. This stub
            // puts it in a config folder beside the loaded dll.
            Paths.ConfigPath = Path.Combine(Paths.PluginPath, "config");
            Directory.CreateDirectory(Paths.ConfigPath);
            if (BepInEx.Logging.Logger.Listeners.Count == 0) BepInEx.Logging.Logger.Listeners.Add(new ConsoleLogListener());
            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            AppDomain.CurrentDomain.AssemblyResolve += (sender, e) =>
            {
                // A plug-in's own dependencies sit beside it in the plugins folder.
                string candidate = Path.Combine(Paths.PluginPath, new AssemblyName(e.Name).Name + ".dll");
                return File.Exists(candidate) ? Assembly.LoadFrom(candidate) : null;
            };
            Assembly assembly = Assembly.LoadFrom(dllPath);
            var loaded = new List<BaseUnityPlugin>();
            // BepInEx's Chainloader scans the whole plugins folder and orders plug-ins by their
            // declared dependencies. This stub loads only the given dll and adds its plug-ins in
            // reflection order, with no dependency checks.
            foreach (Type type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null))
            {
                var plugin = (BaseUnityPlugin)ManagerObject.AddComponent(type);
                PluginInfos[plugin.Info.Metadata.GUID] = plugin.Info;
                loaded.Add(plugin);
            }
            return loaded;
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public sealed class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }
        public LogEventArgs(object data, LogLevel level, ILogSource source) { Data = data; Level = level; Source = source; }
        public override string ToString() => "[" + Level.ToString().PadRight(7) + ":" + Source.SourceName.PadLeft(10) + "] " + Data;
    }
    public interface ILogSource { string SourceName { get; } }
    public interface ILogListener { void LogEvent(object sender, LogEventArgs eventArgs); }

    public sealed class ConsoleLogListener : ILogListener
    {
        /// <summary>
        /// Prints every level, whereas BepInEx's console listener drops levels outside its
        /// configured display setting.
        /// </summary>
        public void LogEvent(object sender, LogEventArgs eventArgs) => Console.WriteLine(eventArgs.ToString());
    }

    public static class Logger
    {
        public static readonly List<ILogListener> Listeners = new List<ILogListener>();
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
        internal static void Dispatch(object sender, LogEventArgs e) { foreach (ILogListener listener in Listeners.ToArray()) listener.LogEvent(sender, e); }
    }

    public sealed class ManualLogSource : ILogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void Log(LogLevel level, object data) => Logger.Dispatch(this, new LogEventArgs(data, level, this));
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public override bool Equals(object obj) => obj is ConfigDefinition d && d.Section == Section && d.Key == Key;
        public override int GetHashCode() => HashCode.Combine(Section, Key);
    }
    public sealed class ConfigDescription { public string Description { get; } public ConfigDescription(string description) { Description = description; } }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, object defaultValue, ConfigDescription description) { ConfigFile = file; Definition = definition; DefaultValue = defaultValue; Description = description; }
        internal string Serialized() => Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);
        internal abstract void Parse(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        public event EventHandler SettingChanged;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description) : base(file, definition, defaultValue, description) { value = defaultValue; }
        /// <summary>Setting a new value saves the file when the file saves on set.</summary>
        public T Value
        {
            get => value;
            set
            {
                if (Equals(this.value, value)) return;
                this.value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }
        public override object BoxedValue { get => value; set => Value = (T)value; }
        /// <summary>
        /// Parses with Convert.ChangeType, so an enum setting throws here, while BepInEx's TOML
        /// converter reads enum names.
        /// </summary>
        internal override void Parse(string text) { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
    }

    /// <summary>An ini-style file: [Section] headers, "# " description lines, "Key = Value" lines.</summary>
    public sealed class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(ConfigDefinition definition, T defaultValue, ConfigDescription description)
        {
            if (entries.TryGetValue(definition, out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, description);
            if (orphans.TryGetValue(definition, out string text)) { entry.Parse(text); orphans.Remove(definition); }
            entries[definition] = entry;
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int equals = line.IndexOf('=');
                if (equals < 0) continue;
                var definition = new ConfigDefinition(section, line.Substring(0, equals).Trim());
                string value = line.Substring(equals + 1).Trim();
                if (entries.TryGetValue(definition, out ConfigEntryBase entry)) entry.Parse(value); else orphans[definition] = value;
            }
        }

        public void Save()
        {
            string folder = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            var lines = new List<string>();
            foreach (var group in entries.Values.GroupBy(e => e.Definition.Section))
            {
                lines.Add("[" + group.Key + "]"); lines.Add("");
                foreach (ConfigEntryBase entry in group)
                {
                    // BepInEx also writes a file header plus "# Setting type" and "# Default
                    // value" lines for each entry. This stub writes only the description line.
                    if (entry.Description != null && entry.Description.Description.Length > 0) lines.Add("## " + entry.Description.Description);
                    lines.Add(entry.Definition.Key + " = " + entry.Serialized()); lines.Add("");
                }
            }
            foreach (var orphan in orphans) { lines.Add("[" + orphan.Key.Section + "]"); lines.Add(orphan.Key.Key + " = " + orphan.Value); }
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}
