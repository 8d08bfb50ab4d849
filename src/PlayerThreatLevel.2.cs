using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using ConditionalConfigSync;
using UnityEngine;

namespace PlayerThreatLevel
{
    internal sealed class BossInfo
    {
        public readonly Heightmap.Biome Biome;
        public readonly string BiomeName;
        public readonly string BossName;

        public BossInfo(Heightmap.Biome biome, string biomeName, string bossName)
        {
            Biome = biome;
            BiomeName = biomeName;
            BossName = bossName;
        }
    }

    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(ConfigSyncGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public class PlayerThreatLevel : BaseUnityPlugin
    {
        public const string Guid = "com.drabevex.playerthreatlevel";
        public const string Name = "Player Threat Level";
        public const string Version = "1.2.5";

        internal const string ConfigSyncGuid = "_shudnal.ConditionalConfigSync";
        internal static PlayerThreatLevel Instance;
        internal static ManualLogSource Log;
        internal static bool ConfigSyncAvailable;

        // Defeat key expected for the Deep North boss.
        internal const string DeepNorthGuessKey = "defeated_frozenking";

        internal static readonly Dictionary<string, BossInfo> Bosses = new Dictionary<string, BossInfo>
        {
            { "defeated_eikthyr",     new BossInfo(Heightmap.Biome.Meadows,        "Meadows",      "Eikthyr") },
            { "defeated_gdking",      new BossInfo(Heightmap.Biome.BlackForest,    "Black Forest", "The Elder") },
            { "defeated_bonemass",    new BossInfo(Heightmap.Biome.Swamp,          "Swamp",        "Bonemass") },
            { "defeated_dragon",      new BossInfo(Heightmap.Biome.Mountain,       "Mountain",     "Moder") },
            { "defeated_goblinking",  new BossInfo(Heightmap.Biome.Plains,         "Plains",       "Yagluth") },
            { "defeated_queen",       new BossInfo(Heightmap.Biome.Mistlands,      "Mistlands",    "The Queen") },
            { "defeated_fader",       new BossInfo(Heightmap.Biome.AshLands,       "Ashlands",     "Fader") },
            { "defeated_frozenking",  new BossInfo(Heightmap.Biome.DeepNorth,      "Deep North",   "Kall Fimbulbringer") }
        };

        // One switch per monster prefab name. Anything not listed counts as enabled.
        private static readonly SortedDictionary<string, ConfigEntry<bool>> CreatureToggles =
            new SortedDictionary<string, ConfigEntry<bool>>(StringComparer.Ordinal);

        // Prefab name prefixes of creatures that are not afraid by default. Only used as the default
        // value of a new creature entry; the choice is stored in the config afterwards.
        private static readonly string[] BraveByDefault =
            { "Gjall", "Tick", "GoblinBrute", "SeekerBrute", "Deathsquito", "Leech", "Blob" };

        // Matched by exact prefab name instead of by prefix.
        private static readonly string[] BraveExact = { "Lox" };

        // Configuration
        private static ConfigEntry<bool> ConfigLockedEntry;
        private static ConfigEntry<float> BaseFearRadiusEntry;
        private static ConfigEntry<float> FearRadiusPerLevelEntry;
        private static ConfigEntry<float> FearDurationEntry;
        private static ConfigEntry<bool> BossesImmuneEntry;
        private static ConfigEntry<bool> StarredImmuneEntry;
        private static ConfigEntry<bool> DungeonImmuneEntry;
        private static ConfigEntry<bool> SeedFromDefeatedBossesEntry;
        private static ConfigEntry<bool> HostileIfAttackedEntry;
        private static ConfigEntry<float> HostileDurationEntry;
        private static ConfigEntry<float> FearImmunityAfterAttackEntry;
        private static ConfigEntry<bool> OnlyWhenHostileEntry;
        private static ConfigEntry<bool> AlertWhenFleeingEntry;
        private static ConfigEntry<float> AllyCourageRadiusEntry;

        // Local messages
        internal static ConfigEntry<bool> ShowMessages;
        internal static ConfigEntry<MessageHud.MessageType> MessageLocation;
        internal static ConfigEntry<string> LevelUpMessage;
        internal static ConfigEntry<string> MaxLevelMessage;

        internal static float BaseFearRadius { get { return BaseFearRadiusEntry.Value; } }
        internal static float FearRadiusPerLevel { get { return FearRadiusPerLevelEntry.Value; } }
        internal static float FearDuration { get { return FearDurationEntry.Value; } }
        internal static bool BossesImmune { get { return BossesImmuneEntry.Value; } }
        internal static bool StarredImmune { get { return StarredImmuneEntry.Value; } }
        internal static bool DungeonImmune { get { return DungeonImmuneEntry.Value; } }
        internal static bool SeedFromDefeatedBosses { get { return SeedFromDefeatedBossesEntry.Value; } }
        internal static bool HostileIfAttacked { get { return HostileIfAttackedEntry.Value; } }
        internal static float HostileDuration { get { return HostileDurationEntry.Value; } }
        internal static float FearImmunityAfterAttack { get { return FearImmunityAfterAttackEntry.Value; } }
        internal static bool OnlyWhenHostile { get { return OnlyWhenHostileEntry.Value; } }
        internal static bool AlertWhenFleeing { get { return AlertWhenFleeingEntry.Value; } }
        internal static float AllyCourageRadius { get { return AllyCourageRadiusEntry.Value; } }

        private FileSystemWatcher watcher;
        private volatile bool reloadPending;
        private long lastChangeTicks;
        private long ignoreUntilTicks;

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            // Checked through the plugin registry before any ConfigSync type is touched.
            // ConfigSyncCompat keeps every use of that library in separate non-inlined methods, so
            // the library is only loaded when it is present.
            ConfigSyncAvailable = Chainloader.PluginInfos.ContainsKey(ConfigSyncGuid);
            if (ConfigSyncAvailable)
            {
                ConfigSyncCompat.Initialize(Guid, Name, Version);
            }
            else
            {
                Log.LogInfo("ConditionalConfigSync not found; configuration will not be synced from the server.");
            }

            // The lock entry is bound and registered before the shared entries, so the sync object
            // has its locking entry when the server-controlled entries are added.
            ConfigLockedEntry = Config.Bind("General", "Lock Configuration", true,
                "If on, the configuration is locked and can be changed by server admins only. Requires ConditionalConfigSync.");
            if (ConfigSyncAvailable)
            {
                ConfigSyncCompat.AddLockingConfigEntry(ConfigLockedEntry);
            }

            BaseFearRadiusEntry = BindShared("Fear", "BaseFearRadius", 12f,
                "Distance (m) at which monsters start fleeing at threat level 1.");
            FearRadiusPerLevelEntry = BindShared("Fear", "FearRadiusPerLevel", 4f,
                "Extra fear radius (m) for each threat level after the first.");
            FearDurationEntry = BindShared("Fear", "FearDuration", 6f,
                "Seconds a monster keeps running after it last sensed you.");
            BossesImmuneEntry = BindShared("Fear", "BossesImmune", true,
                "Bosses are never scared.");
            StarredImmuneEntry = BindShared("Fear", "StarredImmune", true,
                "Creatures with one or more stars are never scared.");
            DungeonImmuneEntry = BindShared("Fear", "DungeonImmune", true,
                "Creatures inside dungeons, such as crypts, caves and infested mines, are never scared.");
            HostileIfAttackedEntry = BindShared("Fear", "HostileIfAttacked", true,
                "If you attack a monster that fears you, it stops fleeing and fights back.");
            HostileDurationEntry = BindShared("Fear", "HostileDuration", 30f,
                "Seconds a monster stays unafraid of the player who last hit it. 0 means it never fears that player again.");
            FearImmunityAfterAttackEntry = BindShared("Fear", "FearImmunityAfterAttack", 20f,
                "Seconds a monster cannot become afraid of any player after any player hits it, even if a different player comes near. 0 disables.");
            OnlyWhenHostileEntry = BindShared("Fear", "OnlyWhenHostile", true,
                "Creatures only start fleeing once they turn hostile and come after you. Until then, boars, necks and other wildlife keep grazing and wandering as normal.");
            AlertWhenFleeingEntry = BindShared("Fear", "AlertWhenFleeing", true,
                "Fleeing monsters show the red exclamation mark and play their alert sound, like deer do. Runs on the peer that owns the monster, so it is server-controlled.");
            AllyCourageRadiusEntry = BindShared("Fear", "AllyCourageRadius", 10f,
                "Distance (m) a frightened monster checks around itself for other living monsters of its own faction. If it finds any, it is no longer afraid. 0 disables the check.");
            SeedFromDefeatedBossesEntry = BindShared("Progress", "CheckDefeatedBosses", true,
                "On spawn, count bosses already defeated in this world toward your threat level.");

            ShowMessages = BindLocal("Messages", "ShowMessages", true,
                "Show a message when your threat level rises.");
            MessageLocation = BindLocal("Messages", "MessageLocation", MessageHud.MessageType.Center,
                "Where the message appears: Center or TopLeft.");
            LevelUpMessage = BindLocal("Messages", "LevelUpMessage", "The {biome} fears you",
                "Message shown when a boss kill raises your threat level. Placeholders: {level}, {max}, {biome}, {boss}. Use \\n for a line break. Leave empty to show nothing.");
            MaxLevelMessage = BindLocal("Messages", "MaxLevelMessage", "Threat Level {level}\\nAll of Valheim fears you",
                "Message shown instead when you reach the maximum threat level. Same placeholders. Leave empty to use LevelUpMessage.");

            // The watcher and the patches are set up last, so every config entry exists before a
            // reload or a patched method can read it.
            SetupWatcher();
            new Harmony(Guid).PatchAll();
        }

        // With ConditionalConfigSync present, shared entries are server-controlled and local
        // entries are registered as local only.
        private ConfigEntry<T> BindShared<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> entry = Config.Bind(section, key, defaultValue, description);
            if (ConfigSyncAvailable)
            {
                ConfigSyncCompat.AddConfigEntry(entry, true);
            }
            return entry;
        }

        private ConfigEntry<T> BindLocal<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> entry = Config.Bind(section, key, defaultValue, description);
            if (ConfigSyncAvailable)
            {
                ConfigSyncCompat.AddConfigEntry(entry, false);
            }
            return entry;
        }

        internal static bool IsCreatureEnabled(string prefabName)
        {
            ConfigEntry<bool> entry;
            // A null or empty name, or a prefab with no entry, is treated as enabled, so creatures
            // seen before registration, or not registered at all, still flee.
            return string.IsNullOrEmpty(prefabName) || !CreatureToggles.TryGetValue(prefabName, out entry) || entry.Value;
        }

        internal static IEnumerable<string> DisabledCreatures()
        {
            foreach (KeyValuePair<string, ConfigEntry<bool>> kv in CreatureToggles)
            {
                if (!kv.Value.Value)
                {
                    yield return kv.Key;
                }
            }
        }

        // If no boss prefab uses the expected Deep North key and exactly one boss prefab uses a key
        // that is not known, that key replaces the Deep North key.
        internal static void DetectDeepNorthBossKey(IEnumerable<GameObject> prefabs)
        {
            if (prefabs == null)
            {
                return;
            }

            string deepNorthKey = null;
            foreach (KeyValuePair<string, BossInfo> boss in Bosses)
            {
                if (boss.Value.Biome == Heightmap.Biome.DeepNorth)
                {
                    deepNorthKey = boss.Key;
                }
            }
            if (deepNorthKey == null)
            {
                return;
            }

            HashSet<string> unknownKeys = new HashSet<string>();
            foreach (GameObject prefab in prefabs)
            {
                Character character = prefab != null ? prefab.GetComponent<Character>() : null;
                if (character == null || !character.m_boss || string.IsNullOrEmpty(character.m_defeatSetGlobalKey))
                {
                    continue;
                }
                // Keys are lowered before lookup because the keys in Bosses are all lower case.
                string key = character.m_defeatSetGlobalKey.ToLowerInvariant();
                // Once any boss prefab uses the expected Deep North key, no replacement happens,
                // whatever unknown keys are also present.
                if (key == deepNorthKey)
                {
                    return;
                }
                if (!Bosses.ContainsKey(key))
                {
                    unknownKeys.Add(key);
                }
            }

            // Zero unknown keys means there is nothing to substitute; with two or more the choice
            // would be ambiguous, so the expected key is kept.
            if (unknownKeys.Count != 1)
            {
                if (unknownKeys.Count > 1)
                {
                    Log.LogWarning("Found several unknown boss keys (" + string.Join(", ", new List<string>(unknownKeys).ToArray())
                        + "); keeping '" + deepNorthKey + "' for the Deep North.");
                }
                return;
            }

            // The set holds exactly one key here. The Deep North entry is moved under the detected
            // key, so its position in the dictionary's enumeration order may change.
            foreach (string key in unknownKeys)
            {
                BossInfo info = Bosses[deepNorthKey];
                Bosses.Remove(deepNorthKey);
                Bosses[key] = info;
                Log.LogInfo("Deep North boss key detected: " + key);
            }
        }

        // Adds a config entry for each monster prefab that has none yet.
        internal static void RegisterCreatures(IEnumerable<GameObject> prefabs)
        {
            if (Instance == null || prefabs == null)
            {
                return;
            }

            // An ordinal sorted set, so the entries are bound in a stable alphabetical order and
            // duplicate prefab names collapse into one.
            SortedDictionary<string, bool> names = new SortedDictionary<string, bool>(StringComparer.Ordinal);
            foreach (GameObject prefab in prefabs)
            {
                if (prefab == null || prefab.GetComponent<MonsterAI>() == null || prefab.GetComponent<Character>() == null)
                {
                    continue;
                }
                // Player objects can carry Character and MonsterAI-type components; they are
                // excluded so players never get a creature switch.
                if (prefab.GetComponent<Player>() != null)
                {
                    continue;
                }
                names[prefab.name] = true;
            }

            // Automatic saving is turned off while the entries are bound, so the file is written
            // once at the end rather than once per new creature. The finally block restores the
            // previous setting even if a bind throws.
            ConfigFile config = Instance.Config;
            bool wasSaving = config.SaveOnConfigSet;
            config.SaveOnConfigSet = false;
            int added = 0;
            try
            {
                foreach (string name in names.Keys)
                {
                    // Existing entries are kept as they are. A later scene load, or a prefab name
                    // that appears again, does not reset the stored choice.
                    if (!CreatureToggles.ContainsKey(name))
                    {
                        CreatureToggles[name] = Instance.BindShared("Creatures", name, AfraidByDefault(name),
                            "Creatures with this prefab name flee from you when your threat level is high enough. Server-controlled.");
                        added++;
                    }
                }
            }
            finally
            {
                config.SaveOnConfigSet = wasSaving;
            }
            if (added > 0)
            {
                config.Save();
                Log.LogInfo("Registered " + added + " creature toggles.");
            }
        }

        private static bool AfraidByDefault(string name)
        {
            // Exact names are checked before prefixes. For example, "Lox" is matched only as
            // itself, so longer names that start with "Lox" are not affected by it.
            foreach (string exact in BraveExact)
            {
                if (string.Equals(name, exact, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }
            foreach (string prefix in BraveByDefault)
            {
                if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }
            return true;
        }

        internal static bool IsSyncedFromServer()
        {
            return ConfigSyncAvailable && ConfigSyncCompat.InitialSyncDone();
        }

        private void SetupWatcher()
        {
            try
            {
                string path = Config.ConfigFilePath;
                watcher = new FileSystemWatcher(Path.GetDirectoryName(path), Path.GetFileName(path));
                watcher.NotifyFilter = NotifyFilters.Size | NotifyFilters.LastWrite;
                watcher.Changed += OnConfigFileChanged;
                watcher.EnableRaisingEvents = true;
            }
            catch (Exception e)
            {
                Log.LogWarning("Config hot reload unavailable: " + e.Message);
            }
        }

        private void OnConfigFileChanged(object sender, FileSystemEventArgs e)
        {
            long now = DateTime.UtcNow.Ticks;
            // Runs on a watcher thread; it only records the time and sets a flag, and the reload
            // itself happens on the Unity thread in Update. The tick fields go through Interlocked
            // because a 64-bit read or write may not be atomic on 32-bit runtimes.
            if (now < Interlocked.Read(ref ignoreUntilTicks))
            {
                return;
            }
            Interlocked.Exchange(ref lastChangeTicks, now);
            reloadPending = true;
        }

        private void Update()
        {
            BossKeyWatcher.Check();
            // Reload runs only after the file has been quiet for more than 0.5 s (5,000,000 ticks
            // of 100 ns), so a burst of change events from one save causes a single reload.
            if (reloadPending && DateTime.UtcNow.Ticks - Interlocked.Read(ref lastChangeTicks) > 5000000L)
            {
                reloadPending = false;
                // Change events for the next 2 s (20,000,000 ticks) are dropped, so writes caused
                // by the reload itself do not queue another reload.
                Interlocked.Exchange(ref ignoreUntilTicks, DateTime.UtcNow.Ticks + 20000000L);
                try
                {
                    Config.Reload();
                    Log.LogInfo("Config reloaded.");
                }
                catch (Exception e)
                {
                    Log.LogWarning("Config reload failed: " + e.Message);
                }
            }
        }

        private void OnDestroy()
        {
            if (watcher != null)
            {
                watcher.EnableRaisingEvents = false;
                watcher.Dispose();
            }
        }
    }

    internal static class ConfigSyncCompat
    {
        /// <summary>
        /// Stored as object so that this field's type does not refer to a ConfigSync type; the
        /// casts inside the non-inlined methods are the only places that need the library.
        /// </summary>
        private static object configSync;

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Initialize(string guid, string name, string version)
        {
            ConfigSync sync = new ConfigSync(guid);
            sync.DisplayName = name;
            sync.CurrentVersion = version;
            // The minimum required version is the same as the current one, so peers must run
            // exactly this version.
            sync.MinimumRequiredVersion = version;
            sync.ModRequired = true;
            configSync = sync;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void AddLockingConfigEntry(ConfigEntry<bool> entry)
        {
            ((ConfigSync)configSync).AddLockingConfigEntry(entry);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void AddConfigEntry<T>(ConfigEntry<T> entry, bool serverControlled)
        {
            ((ConfigSync)configSync).AddConfigEntry(entry, serverControlled ? ConfigSyncMode.Server : ConfigSyncMode.Local);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool InitialSyncDone()
        {
            // False until Initialize has run, so it is false whenever ConditionalConfigSync is
            // absent.
            return configSync != null && ((ConfigSync)configSync).InitialSyncDone;
        }
    }

    // Watches the world's boss defeat keys: the first time one turns true, the local player's
    // threat level rises by that boss's biome.
    internal static class BossKeyWatcher
    {
        private const float CheckInterval = 1f;

        private static readonly HashSet<string> SeenKeys = new HashSet<string>();
        private static Player trackedPlayer;
        private static float nextCheck;

        public static void Check()
        {
            float now = Time.unscaledTime;
            if (now < nextCheck)
            {
                return;
            }
            // The check runs at most once per second of unscaled time, so it keeps running while
            // game time is paused.
            nextCheck = now + CheckInterval;

            Player player = Player.m_localPlayer;
            if (player == null || ZoneSystem.instance == null)
            {
                trackedPlayer = null;
                return;
            }

            // New world or new character: whatever is already down predates us. Remember it instead
            // of retroactively granting every level and firing a flurry of messages.
            if (player != trackedPlayer)
            {
                trackedPlayer = player;
                SeenKeys.Clear();
                foreach (string key in PlayerThreatLevel.Bosses.Keys)
                {
                    if (ZoneSystem.instance.GetGlobalKey(key))
                    {
                        SeenKeys.Add(key);
                    }
                }
                return;
            }

            foreach (KeyValuePair<string, BossInfo> boss in PlayerThreatLevel.Bosses)
            {
                if (SeenKeys.Contains(boss.Key) || !ZoneSystem.instance.GetGlobalKey(boss.Key))
                {
                    continue;
                }
                SeenKeys.Add(boss.Key);
                // The key is marked as seen even while the player is dead, so that boss never
                // raises this player's level through this watcher.
                if (!player.IsDead())
                {
                    Threat.AddBiome(player, boss.Value);
                }
            }
        }
    }

    internal static class Threat
    {
        private const string SaveKey = "ThreatLevel_BiomeMask";

        /// <summary>
        /// The same string as SaveKey, hashed with the game's stable hash so every peer uses the
        /// same key for the value on the network object.
        /// </summary>
        private static readonly int ZdoKey = "ThreatLevel_BiomeMask".GetStableHashCode();

        private static int AllBossBits()
        {
            int mask = 0;
            foreach (BossInfo boss in PlayerThreatLevel.Bosses.Values)
            {
                mask |= (int)boss.Biome;
            }
            return mask;
        }

        public static int GetMask(Player p)
        {
            if (p == null)
            {
                return 0;
            }
            ZNetView view = p.GetComponent<ZNetView>();
            // A player that is not yet spawned on the network, or has been destroyed, reads as
            // level 0.
            if (view == null || !view.IsValid())
            {
                return 0;
            }
            return view.GetZDO().GetInt(ZdoKey, 0);
        }

        public static void SetMask(Player p, int mask)
        {
            ZNetView view = p.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                return;
            }
            view.GetZDO().Set(ZdoKey, mask);
            // The mask is kept in two places: the network object, which other peers read, and the
            // character's custom data, which is saved with the character and read back in
            // LoadFromSave.
            p.m_customData[SaveKey] = mask.ToString();
        }

        public static int Level(int mask)
        {
            // Bits outside the boss biomes are masked off first, so a saved mask with extra bits
            // cannot raise the level above Bosses.Count.
            mask &= AllBossBits();
            int level = 0;
            // Counts set bits. For example, mask 0b1011 gives a level of 3. The loop ends because
            // only non-negative masks reach it; each biome flag is positive, so the OR of them has
            // a clear sign bit.
            while (mask != 0)
            {
                level += mask & 1;
                mask >>= 1;
            }
            return level;
        }

        public static int Level(Player p)
        {
            return Level(GetMask(p));
        }

        public static BossInfo InfoFor(Heightmap.Biome biome)
        {
            foreach (BossInfo boss in PlayerThreatLevel.Bosses.Values)
            {
                if (boss.Biome == biome)
                {
                    return boss;
                }
            }
            return null;
        }

        public static string FormatMessage(string template, int level, BossInfo info)
        {
            return template
                .Replace("\\n", "\n")
                .Replace("{level}", level.ToString())
                .Replace("{max}", PlayerThreatLevel.Bosses.Count.ToString())
                .Replace("{biome}", info.BiomeName)
                .Replace("{boss}", info.BossName);
        }

        public static void AddBiome(Player p, BossInfo info, bool announce = true)
        {
            int before = GetMask(p);
            // The bit is OR-ed into the old mask. A boss already counted leaves the mask the same,
            // so nothing is written and no message is shown.
            int after = before | (int)info.Biome;
            if (after == before)
            {
                return;
            }
            SetMask(p, after);

            if (!announce || !PlayerThreatLevel.ShowMessages.Value)
            {
                return;
            }

            int newLevel = Level(after);
            string template = PlayerThreatLevel.LevelUpMessage.Value;
            // Level reaches Bosses.Count only when every boss biome bit is set. An empty
            // MaxLevelMessage falls back to LevelUpMessage, and if that is empty as well, nothing
            // is shown.
            if (newLevel >= PlayerThreatLevel.Bosses.Count && !string.IsNullOrEmpty(PlayerThreatLevel.MaxLevelMessage.Value))
            {
                template = PlayerThreatLevel.MaxLevelMessage.Value;
            }
            if (string.IsNullOrEmpty(template))
            {
                return;
            }

            p.Message(PlayerThreatLevel.MessageLocation.Value, FormatMessage(template, newLevel, info), 0, null, false);
        }

        public static void LoadFromSave(Player p)
        {
            int mask = GetMask(p);
            string val;
            int saved;
            // The value in the save file and the value on the network object are merged with OR,
            // so a level is never lost when one of the two is missing or older.
            if (p.m_customData.TryGetValue(SaveKey, out val) && int.TryParse(val, out saved))
            {
                mask |= saved;
            }

            if (PlayerThreatLevel.SeedFromDefeatedBosses && ZoneSystem.instance != null)
            {
                foreach (KeyValuePair<string, BossInfo> boss in PlayerThreatLevel.Bosses)
                {
                    if (ZoneSystem.instance.GetGlobalKey(boss.Key))
                    {
                        mask |= (int)boss.Value.Biome;
                    }
                }
            }

            // SetMask does nothing unless this peer owns the player's network view, so the merged
            // value is only written by the owning client.
            SetMask(p, mask);
        }

        public static string BiomeList(int mask)
        {
            List<string> names = new List<string>();
            foreach (BossInfo boss in PlayerThreatLevel.Bosses.Values)
            {
                if ((mask & (int)boss.Biome) != 0)
                {
                    names.Add(boss.BiomeName);
                }
            }
            return names.Count == 0 ? "none" : string.Join(", ", names.ToArray());
        }
    }

    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class PlayerSpawnedPatch
    {
        private static void Postfix(Player __instance)
        {
            // Only the local player's level is loaded, because only its owner can write the mask.
            if (__instance == Player.m_localPlayer)
            {
                Threat.LoadFromSave(__instance);
            }
        }
    }

    // ZNetScene.Awake is where the shared prefab list is read, both on the server and on clients.
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class CreatureRegisterPatch
    {
        private static void Postfix(ZNetScene __instance)
        {
            // Detection runs first, so the Bosses keys are final before anything else reads the
            // prefab list.
            PlayerThreatLevel.DetectDeepNorthBossKey(__instance.m_prefabs);
            PlayerThreatLevel.RegisterCreatures(__instance.m_prefabs);
        }
    }
}
