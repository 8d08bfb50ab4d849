// Stand-in for the ConditionalConfigSync library, which syncs a mod's settings from the server. It
// keeps each registered entry with its mode; the network is replaced by ApplyServerConfig, with
// which the host hands over a server's config file as the first sync.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;

namespace ConditionalConfigSync
{
    public enum ConfigSyncMode
    {
        Server,
        Client
    }

    /// <summary>
    /// The library is itself a plugin, so a host installs it like one.
    /// </summary>
    [BepInPlugin("_shudnal.ConditionalConfigSync", "ConditionalConfigSync", "1.0.0")]
    public class ConditionalConfigSyncPlugin : BaseUnityPlugin
    {
    }

    public class ConfigSync
    {
        private static readonly List<ConfigSync> All = new List<ConfigSync>();
        private static ConfigFile server;

        public ConfigSync(string name)
        {
            All.Add(this);
        }

        public string DisplayName { get; set; }

        public string CurrentVersion { get; set; }

        public string MinimumRequiredVersion { get; set; }

        public bool ModRequired { get; set; }

        public bool InitialSyncDone { get; private set; }

        public ConfigEntryBase LockingEntry { get; private set; }

        public Dictionary<ConfigEntryBase, ConfigSyncMode> Entries { get; } = new Dictionary<ConfigEntryBase, ConfigSyncMode>();

        public void AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig)
        {
            LockingEntry = lockingConfig;
        }

        public void AddConfigEntry<T>(ConfigEntry<T> configEntry, ConfigSyncMode mode)
        {
            Entries[configEntry] = mode;
            // An entry added after the first sync takes the server's value as it is registered.
            if (mode == ConfigSyncMode.Server && server != null) { Apply(configEntry); }
        }

        /// <summary>
        /// The server's side of a first sync: every Server-mode entry, and the locking entry, takes
        /// the value the server's config file holds for it.
        /// </summary>
        public static void ApplyServerConfig(string serverConfigPath)
        {
            server = new ConfigFile(serverConfigPath, false);
            foreach (ConfigSync sync in All)
            {
                foreach (KeyValuePair<ConfigEntryBase, ConfigSyncMode> entry in sync.Entries)
                {
                    if (entry.Value == ConfigSyncMode.Server) { Apply(entry.Key); }
                }
                if (sync.LockingEntry != null) { Apply(sync.LockingEntry); }
                sync.InitialSyncDone = true;
            }
        }

        private static void Apply(ConfigEntryBase entry)
        {
            string value;
            if (server.OrphanedEntries.TryGetValue(entry.Definition, out value)) { entry.SetSerializedValue(value); }
        }
    }
}
