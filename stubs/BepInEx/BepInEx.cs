// Stand-in for BepInEx, the plugin loader: the plugin base class and attributes, the list of
// loaded plugins, a config file kept as a plain text file, and a log that writes to the console.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }

        public string Name { get; }

        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }

        public DependencyFlags Flags { get; }
    }

    /// <summary>
    /// A plugin: its config file is BepInEx/config/&lt;GUID&gt;.cfg under the working folder, and
    /// its log is named after it.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            // Passes saveOnInit as true, so the file is written as soon as a plugin is built;
            // BepInEx passes false here and takes the folder from its own paths, not the working
            // folder.
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", meta.GUID + ".cfg"), true);
            Logger = new ManualLogSource(meta.Name);
        }

        public ConfigFile Config { get; }

        protected ManualLogSource Logger { get; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }

        public BaseUnityPlugin Instance { get; set; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>
        /// The loaded plugins, by GUID.
        /// </summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName)
        {
            this.sourceName = sourceName;
        }

        public void LogInfo(object data) { Write("Info", data); }

        public void LogWarning(object data) { Write("Warning", data); }

        public void LogError(object data) { Write("Error", data); }

        private void Write(string level, object data)
        {
            // Writes straight to the console; BepInEx instead hands each entry to its registered
            // log listeners.
            Console.WriteLine("[" + level.PadRight(7) + ":" + sourceName + "] " + data);
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }

        public string Key { get; }

        public bool Equals(ConfigDefinition other) { return other != null && other.Section == Section && other.Key == Key; }

        public override bool Equals(object obj) { return Equals(obj as ConfigDefinition); }

        public override int GetHashCode() { return HashCode.Combine(Section, Key); }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, string description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }

        public ConfigDefinition Definition { get; }

        public Type SettingType { get; }

        public string Description { get; }

        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue()
        {
            return Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Text that does not parse as the setting's type leaves the value as it is.
        /// </summary>
        public void SetSerializedValue(string value)
        {
            // Text that fails to parse is dropped silently, and only FormatException and
            // ArgumentException are caught; BepInEx catches any exception here and logs a warning.
            try
            {
                BoxedValue = SettingType.IsEnum
                    ? Enum.Parse(SettingType, value, true)
                    : Convert.ChangeType(value, SettingType, CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException)
            {
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, string description)
            : base(configFile, definition, typeof(T), description)
        {
            value = defaultValue;
        }

        /// <summary>
        /// Setting a new value saves the file when SaveOnConfigSet is on.
        /// </summary>
        public T Value
        {
            get { return value; }
            set
            {
                // There is no clamping to acceptable values and no SettingChanged event, both of
                // which the BepInEx setter has.
                if (EqualityComparer<T>.Default.Equals(this.value, value)) { return; }
                this.value = value;
                if (ConfigFile.SaveOnConfigSet) { ConfigFile.Save(); }
            }
        }

        public override object BoxedValue
        {
            get { return Value; }
            set { Value = (T)value; }
        }
    }

    /// <summary>
    /// A config file: "[Section]" headers, each description as "## " comment lines, then
    /// "Key = value". Values in the file that no entry is bound to yet are kept and written back.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            SaveOnConfigSet = true;
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            if (File.Exists(ConfigFilePath)) { Read(); }
            else if (saveOnInit) { Save(); }
        }

        public string ConfigFilePath { get; }

        public bool SaveOnConfigSet { get; set; }

        /// <summary>
        /// Values read from the file whose entry has not been bound.
        /// </summary>
        public Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        /// <summary>
        /// Binding a key again returns the entry bound first. A new entry takes the file's value,
        /// else the default.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigDefinition definition = new ConfigDefinition(section, key);
            ConfigEntryBase existing;
            if (entries.TryGetValue(definition, out existing)) { return (ConfigEntry<T>)existing; }
            ConfigEntry<T> entry = new ConfigEntry<T>(this, definition, defaultValue, description);
            entries[definition] = entry;
            TakeFileValue(entry);
            if (SaveOnConfigSet) { Save(); }
            return entry;
        }

        /// <summary>
        /// Reads the file again and sets every bound entry to the value it holds there.
        /// </summary>
        public void Reload()
        {
            Read();
            foreach (ConfigEntryBase entry in entries.Values)
            {
                TakeFileValue(entry);
            }
        }

        /// <summary>
        /// Sets an entry to the value read from the file for it, if any, without saving.
        /// </summary>
        private void TakeFileValue(ConfigEntryBase entry)
        {
            string text;
            if (!OrphanedEntries.Remove(entry.Definition, out text)) { return; }
            bool save = SaveOnConfigSet;
            SaveOnConfigSet = false;
            try
            {
                entry.SetSerializedValue(text);
            }
            finally
            {
                SaveOnConfigSet = save;
            }
        }

        private void Read()
        {
            OrphanedEntries.Clear();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }
                int eq = line.IndexOf('=');
                if (line.StartsWith("#") || eq <= 0) { continue; }
                OrphanedEntries[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public void Save()
        {
            List<string> lines = new List<string>();
            IEnumerable<ConfigDefinition> all = entries.Keys.Concat(OrphanedEntries.Keys);
            foreach (IGrouping<string, ConfigDefinition> section in all.GroupBy(d => d.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                // Unlike BepInEx, no header naming the plugin is written, and no "# Setting type"
                // or "# Default value" lines.
                lines.Add("[" + section.Key + "]");
                lines.Add("");
                foreach (ConfigDefinition definition in section.OrderBy(d => d.Key, StringComparer.Ordinal))
                {
                    ConfigEntryBase entry;
                    if (entries.TryGetValue(definition, out entry))
                    {
                        foreach (string comment in (entry.Description ?? "").Split('\n'))
                        {
                            lines.Add("## " + comment);
                        }
                        lines.Add(definition.Key + " = " + entry.GetSerializedValue());
                    }
                    else
                    {
                        lines.Add(definition.Key + " = " + OrphanedEntries[definition]);
                    }
                    lines.Add("");
                }
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}
