/*
 * Gives the local player a threat level built from boss biomes. The level is stored as a bit mask
 * in which each defeated boss sets its biome's flag, and this file also sets up the plugin's
 * configuration. Awake binds server-controlled and local settings, hands them to
 * ConditionalConfigSync when that plugin is loaded, starts a file watcher and applies the Harmony
 * patches. Each frame, Update polls BossKeyWatcher, which turns newly set boss global keys into
 * AddBiome calls, and finishes a debounced config reload that the watcher's thread has flagged.
 * Threat reads and writes the mask both on the player's network object and in the character's
 * custom data, keyed per world or per character. The shared Bosses table links each defeat key to
 * its biome and names.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace PlayerThreatLevel
{
    /// <summary>
    /// One row of the Bosses table: the biome whose flag a defeat adds to the threat mask, plus the
    /// biome and boss names that FormatMessage puts into level-up messages.
    /// </summary>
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

    /// <summary>
    /// Where the threat mask is saved: PerWorld keeps one per world, PerCharacter one that the
    /// character carries into every world.
    /// </summary>
    internal enum ThreatScope
    {
        PerWorld,
        PerCharacter
    }

    /// <summary>
    /// The soft dependency makes BepInEx load ConditionalConfigSync first when it is installed, so
    /// Awake can find it in Chainloader.PluginInfos, while this plugin still loads without it.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(ConfigSyncGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public class PlayerThreatLevel : BaseUnityPlugin
    {
        public const string Guid = "com.drabevex.playerthreatlevel";
        public const string Name = "Player Threat Level";
        public const string Version = "1.2.8";

        internal const string ConfigSyncGuid = "_shudnal.ConditionalConfigSync";
        internal static PlayerThreatLevel Instance;
        internal static ManualLogSource Log;
        /// <summary>
        /// Set once in Awake. When it is false, no ConfigSyncCompat member is reached, so the
        /// framework's types are never touched.
        /// </summary>
        internal static bool ConfigSyncAvailable;

        private static ConfigEntry<bool> ConfigLockedEntry;
        private static ConfigEntry<float> BaseFearRadiusEntry;
        private static ConfigEntry<float> FearRadiusPerLevelEntry;
        private static ConfigEntry<float> FearDurationEntry;
        private static ConfigEntry<bool> BossesImmuneEntry;
        private static ConfigEntry<bool> StarredImmuneEntry;
        private static ConfigEntry<bool> DungeonImmuneEntry;
        private static ConfigEntry<bool> SeedFromDefeatedBossesEntry;
        private static ConfigEntry<ThreatScope> ScopeEntry;
        private static ConfigEntry<bool> HostileIfAttackedEntry;
        private static ConfigEntry<float> HostileDurationEntry;
        private static ConfigEntry<float> FearImmunityAfterAttackEntry;
        private static ConfigEntry<bool> OnlyWhenHostileEntry;
        private const float DefaultBaseFearRadius = 12f;
        private const float DefaultFearRadiusPerLevel = 4f;
        private const float DefaultFearDuration = 6f;
        private const float DefaultHostileDuration = 30f;
        private const float DefaultFearImmunityAfterAttack = 20f;
        private static ConfigEntry<bool> AlertWhenFleeingEntry;
        private static ConfigEntry<bool> YellowWhenAfraidEntry;
        private static ConfigEntry<float> AllyCourageRadiusEntry;
        private const float DefaultAllyCourageRadius = 10f;
        /// <summary>
        /// Keyed by the global key the game sets when a boss dies. Each value's biome flag is one
        /// bit of the threat mask, and the entry count is the maximum level. The table is mutable:
        /// DetectDeepNorthBossKey may move the Deep North entry to another key, and BossKeyWatcher
        /// and Threat read the table afresh on each call.
        /// </summary>
        internal static readonly Dictionary<string, BossInfo> Bosses = new Dictionary<string, BossInfo>
        {
            { "defeated_eikthyr", new BossInfo(Heightmap.Biome.Meadows,    "Meadows",       "Eikthyr") },
            { "defeated_gdking",  new BossInfo(Heightmap.Biome.BlackForest,"Black Forest",  "The Elder") },
            { "defeated_bonemass",new BossInfo(Heightmap.Biome.Swamp,      "Swamp",         "Bonemass") },
            { "defeated_dragon",  new BossInfo(Heightmap.Biome.Mountain,   "Mountain",      "Moder") },
            { "defeated_goblinking",new BossInfo(Heightmap.Biome.Plains,   "Plains",        "Yagluth") },
            { "defeated_queen",   new BossInfo(Heightmap.Biome.Mistlands,  "Mistlands",     "The Queen") },
            { "defeated_fader",   new BossInfo(Heightmap.Biome.AshLands,   "Ashlands",      "Fader") },
            { DeepNorthGuessKey, new BossInfo(Heightmap.Biome.DeepNorth, "Deep North",  "Kall Fimbulbringer") }
        };

        /// <summary>
        /// A compile-time constant, so the Bosses initializer above can use it despite the
        /// declaration order. It remains a guess until DetectDeepNorthBossKey confirms or replaces
        /// it.
        /// </summary>
        internal const string DeepNorthGuessKey = "defeated_frozenking";

        internal static ConfigEntry<bool> ShowMessages;
        internal static ConfigEntry<MessageHud.MessageType> MessageLocation;
        internal static ConfigEntry<string> LevelUpMessage;
        internal static ConfigEntry<string> MaxLevelMessage;

        /// <summary>
        /// Each property reads its entry on every call, with no cached copy, so values reloaded
        /// from the file or synced from the server take effect on the next read.
        /// </summary>
        internal static float BaseFearRadius { get { return BaseFearRadiusEntry.Value; } }
        internal static float FearRadiusPerLevel { get { return FearRadiusPerLevelEntry.Value; } }
        internal static float FearDuration { get { return FearDurationEntry.Value; } }
        internal static bool BossesImmune { get { return BossesImmuneEntry.Value; } }
        internal static bool StarredImmune { get { return StarredImmuneEntry.Value; } }
        internal static bool DungeonImmune { get { return DungeonImmuneEntry.Value; } }
        internal static bool SeedFromDefeatedBosses { get { return SeedFromDefeatedBossesEntry.Value; } }
        internal static ThreatScope Scope { get { return ScopeEntry.Value; } }
        internal static bool HostileIfAttacked { get { return HostileIfAttackedEntry.Value; } }
        internal static float HostileDuration { get { return HostileDurationEntry.Value; } }
        internal static float FearImmunityAfterAttack { get { return FearImmunityAfterAttackEntry.Value; } }
        internal static bool OnlyWhenHostile { get { return OnlyWhenHostileEntry.Value; } }
        internal static bool AlertWhenFleeing { get { return AlertWhenFleeingEntry.Value; } }
        internal static bool YellowWhenAfraid { get { return YellowWhenAfraidEntry.Value; } }
        internal static float AllyCourageRadius { get { return AllyCourageRadiusEntry.Value; } }

        /// <summary>
        /// Maps prefab name to fear toggle. It is ordinal-sorted, so DisabledCreatures lists names
        /// in a stable order, and only RegisterCreatures fills it.
        /// </summary>
        private static readonly SortedDictionary<string, ConfigEntry<bool>> CreatureToggles
            = new SortedDictionary<string, ConfigEntry<bool>>(StringComparer.Ordinal);

        // Creatures whose prefab name starts with one of these begin with
        // their fear toggle off.
        private static readonly string[] BraveByDefault = new string[]
        {
            "Troll",
            "Morgen",
            "FallenValkyrie",
            "Gjall",
            "Tick",
            "GoblinBrute",
            "SeekerBrute",
            "Deathsquito",
            "Leech",
            "Blob"
        };

        // Exact prefab names whose fear toggle begins off.
        private static readonly string[] BraveExact = new string[]
        {
            "Lox"
        };

        /// <summary>
        /// Gives the default for a creature's toggle and expects a prefab with a Character
        /// component, which RegisterCreatures guarantees. Matching ignores case: 'Lox' matches only
        /// that exact name, so a name such as Lox_Calf stays afraid unless a prefix catches it,
        /// while 'Troll' turns off every name that begins with it.
        /// </summary>
        private static bool AfraidByDefault(GameObject prefab)
        {
            if (prefab.GetComponent<Character>().IsBoss()) { return false; }
            string name = prefab.name;
            foreach (string brave in BraveExact)
            {
                if (string.Equals(name, brave, StringComparison.OrdinalIgnoreCase)) { return false; }
            }
            foreach (string prefix in BraveByDefault)
            {
                if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) { return false; }
            }
            return true;
        }

        // Called from CreatureRegisterPatch once the game's prefabs exist.
        // Binds a server-synced toggle for every creature with a MonsterAI
        // that is not a player. Only inserts new entries; the file is saved
        // once at the end if anything was added.
        internal static void RegisterCreatures(IEnumerable<GameObject> prefabs)
        {
            if (Instance == null || prefabs == null) { return; }
            // Sorted by ordinal name, so toggles are bound in a stable order; two prefabs with the
            // same name collapse to the last one seen.
            SortedDictionary<string, GameObject> found = new SortedDictionary<string, GameObject>(StringComparer.Ordinal);
            foreach (GameObject prefab in prefabs)
            {
                if (prefab == null) { continue; }
                if (prefab.GetComponent<MonsterAI>() == null || prefab.GetComponent<Character>() == null
                    || prefab.GetComponent<Player>() != null)
                {
                    continue;
                }
                found[prefab.name] = prefab;
            }
            ConfigFile cfg = Instance.Config;
            // With SaveOnConfigSet on, each Bind would write the whole file. Turning it off
            // batches all new entries into the single Save below, and the finally block restores
            // the caller's setting even if a Bind throws.
            bool save = cfg.SaveOnConfigSet;
            cfg.SaveOnConfigSet = false;
            int added = 0;
            try
            {
                foreach (KeyValuePair<string, GameObject> creature in found)
                {
                    // Skipping names already registered keeps a second ZNetScene Awake from
                    // binding twice. A value already stored in the file wins over AfraidByDefault,
                    // since Bind keeps a stored value.
                    if (CreatureToggles.ContainsKey(creature.Key)) { continue; }
                    CreatureToggles[creature.Key] = Instance.BindShared("Creatures", creature.Key, AfraidByDefault(creature.Value),
                        "Creatures with this prefab name flee from you when your threat level is high enough. Server-controlled.");
                    added++;
                }
            }
            finally
            {
                cfg.SaveOnConfigSet = save;
            }
            if (added > 0)
            {
                cfg.Save();
                Log.LogInfo("Registered " + added + " creature toggles.");
            }
        }

        // Toggles for a creature, or true while nothing is registered yet.
        internal static bool IsCreatureEnabled(string prefabName)
        {
            ConfigEntry<bool> entry;
            // An empty name or an unregistered creature counts as enabled, so before
            // RegisterCreatures runs, every creature can be afraid; a registered creature follows
            // its toggle.
            return string.IsNullOrEmpty(prefabName) || !CreatureToggles.TryGetValue(prefabName, out entry) || entry.Value;
        }

        /// <summary>
        /// Lazily yields the names whose toggle is off, in ordinal order; enumerate it again to see
        /// later changes.
        /// </summary>
        internal static IEnumerable<string> DisabledCreatures()
        {
            foreach (KeyValuePair<string, ConfigEntry<bool>> creature in CreatureToggles)
            {
                if (!creature.Value.Value) { yield return creature.Key; }
            }
        }

        // The Deep North boss's global key is guessed. If exactly one
        // boss names a defeat key that is not known, use it for the Deep
        // North. Several unknown keys would make it a coin flip, so stay
        // with the guess.
        internal static void DetectDeepNorthBossKey(IEnumerable<GameObject> prefabs)
        {
            if (prefabs == null) { return; }
            // Looks up the current Deep North key instead of using DeepNorthGuessKey, since an
            // earlier call may have replaced it, and a later run then finds that replacement
            // confirmed by its boss. With no Deep North entry, there is nothing to adjust.
            string guess = null;
            foreach (KeyValuePair<string, BossInfo> entry in Bosses)
            {
                if (entry.Value.Biome == Heightmap.Biome.DeepNorth) { guess = entry.Key; }
            }
            if (guess == null) { return; }
            HashSet<string> unknown = new HashSet<string>();
            foreach (GameObject prefab in prefabs)
            {
                Character c = prefab != null ? prefab.GetComponent<Character>() : null;
                if (c == null || !c.m_boss || string.IsNullOrEmpty(c.m_defeatSetGlobalKey)) { continue; }
                // Lowercased to compare with the table keys, which are all lowercase.
                string key = c.m_defeatSetGlobalKey.ToLowerInvariant();
                // A real boss using the guessed key ends the search at once, even if unknown keys
                // were already collected. Example: bosses keyed defeated_eikthyr and defeated_xyz,
                // with none using the guess, give unknown = {defeated_xyz}, which then replaces
                // the guess.
                if (key != guess && !Bosses.ContainsKey(key)) { unknown.Add(key); }
                else if (key == guess) { return; } // guess confirmed by a real boss
            }
            // Zero unknown keys keeps the guess silently; two or more keep it with a warning.
            if (unknown.Count != 1)
            {
                if (unknown.Count > 1)
                {
                    Log.LogWarning("Found several unknown boss keys (" + string.Join(", ", unknown) + "); keeping '" + guess + "' for the Deep North.");
                }
                return;
            }
            // Runs once, since the set holds exactly one key. The BossInfo moves to the new key,
            // so the biome, the names and the maximum level stay the same.
            foreach (string key in unknown)
            {
                BossInfo info = Bosses[guess];
                Bosses.Remove(guess);
                Bosses[key] = info;
                Log.LogInfo("Deep North boss key detected: " + key);
            }
        }

        private void Awake()
        {
            // Set first because RegisterCreatures, the warning paths and the binding helpers below
            // all read them.
            Instance = this;
            Log = Logger;
            // Checked before any Bind so BindShared and BindLocal know whether to register with
            // the framework. Initialize has to run before any AddConfigEntry call, which casts the
            // configSync field it fills.
            ConfigSyncAvailable = Chainloader.PluginInfos.ContainsKey(ConfigSyncGuid);
            if (ConfigSyncAvailable)
            {
                ConfigSyncCompat.Initialize(Guid, Name, Version);
            }
            else
            {
                Log.LogInfo("ConditionalConfigSync not found; configuration will not be synced from the server.");
            }

            // Bound with Config.Bind directly, not BindShared, because it goes to the framework as
            // the locking entry rather than as a normal synced one.
            ConfigLockedEntry = Config.Bind(
                "General", "Lock Configuration", true,
                "If on, the configuration is locked and can be changed by server admins only. Requires ConditionalConfigSync.");
            if (ConfigSyncAvailable)
            {
                ConfigSyncCompat.AddLockingConfigEntry(ConfigLockedEntry);
            }

            BaseFearRadiusEntry = BindShared("Fear", "BaseFearRadius", DefaultBaseFearRadius,
                "Distance (m) at which monsters start fleeing at threat level 1.");
            FearRadiusPerLevelEntry = BindShared("Fear", "FearRadiusPerLevel", DefaultFearRadiusPerLevel,
                "Extra fear radius (m) for each threat level after the first.");
            FearDurationEntry = BindShared("Fear", "FearDuration", DefaultFearDuration,
                "Seconds a monster keeps running after it last sensed you.");
            BossesImmuneEntry = BindShared("Fear", "BossesImmune", true,
                "Bosses are never scared.");
            StarredImmuneEntry = BindShared("Fear", "StarredImmune", true,
                "Creatures with one or more stars are never scared.");
            DungeonImmuneEntry = BindShared("Fear", "DungeonImmune", true,
                "Creatures inside dungeons, such as crypts, caves and infested mines, are never scared.");
            HostileIfAttackedEntry = BindShared("Fear", "HostileIfAttacked", true,
                "If you attack a monster that fears you, it stops fleeing and fights back.");
            HostileDurationEntry = BindShared("Fear", "HostileDuration", DefaultHostileDuration,
                "Seconds a monster stays unafraid of the player who last hit it. 0 means it never fears that player again.");
            FearImmunityAfterAttackEntry = BindShared("Fear", "FearImmunityAfterAttack", DefaultFearImmunityAfterAttack,
                "Seconds a monster cannot become afraid of any player after any player hits it, even if a different player comes near. 0 disables.");
            OnlyWhenHostileEntry = BindShared("Fear", "OnlyWhenHostile", true,
                "Creatures only start fleeing once they turn hostile and come after you. Until then, boars, necks and other wildlife keep grazing and wandering as normal.");
            AlertWhenFleeingEntry = BindShared("Fear", "AlertWhenFleeing", true,
                "Fleeing monsters show the red exclamation mark and play their alert sound, like deer do. Runs on the peer that owns the monster, so it is server-controlled.");
            AllyCourageRadiusEntry = BindShared("Fear", "AllyCourageRadius", DefaultAllyCourageRadius,
                "Distance (m) a frightened monster checks around itself for other living monsters of its own faction. If it finds any, it is no longer afraid. 0 disables the check.");
            SeedFromDefeatedBossesEntry = BindShared("Progress", "CheckDefeatedBosses", true,
                "On spawn, count bosses already defeated in this world toward your threat level.");
            ScopeEntry = BindShared("Progress", "ThreatScope", ThreatScope.PerWorld,
                "PerWorld: each world keeps its own threat level, so a character starts fresh in a new world. PerCharacter: your character carries its threat level into every world it visits.");

            // BindLocal: these settings only change this player's own view, so each player keeps
            // their own values.
            YellowWhenAfraidEntry = BindLocal("Fear", "YellowWhenAfraid", true,
                "A monster that is fleeing from you shows a yellow exclamation mark instead of the red one, so you can tell scared monsters from ones coming to fight.");

            ShowMessages = BindLocal("Messages", "ShowMessages", true,
                "Show a message when your threat level rises.");
            MessageLocation = BindLocal("Messages", "MessageLocation", MessageHud.MessageType.Center,
                "Where the message appears: Center or TopLeft.");
            LevelUpMessage = BindLocal("Messages", "LevelUpMessage", "The {biome} fears you",
                "Message shown when a boss kill raises your threat level. Placeholders: {level}, {max}, {biome}, {boss}. Use \\n for a line break. Leave empty to show nothing.");
            MaxLevelMessage = BindLocal("Messages", "MaxLevelMessage", "Threat Level {level}\\nAll of Valheim fears you",
                "Message shown instead when you reach the maximum threat level. Same placeholders. Leave empty to use LevelUpMessage.");

            // Patches are applied last, after every entry is bound, so patched code such as
            // EnemyHudPatch and Threat never reads an unbound entry.
            SetupWatcher();
            new Harmony(Guid).PatchAll();
        }

        // Shared config: synced from the server when ConditionalConfigSync is installed.
        private ConfigEntry<T> BindShared<T>(string section, string key, T defaultValue, string description)
        {
            // Returns the entry with or without the framework, so callers behave the same either
            // way; only the registration, in server mode, depends on ConfigSyncAvailable.
            ConfigEntry<T> entry = Config.Bind(section, key, defaultValue, description);
            if (ConfigSyncAvailable)
            {
                ConfigSyncCompat.AddConfigEntry(entry, serverControlled: true);
            }
            return entry;
        }

        // Local config: personal presentation settings, never synced.
        private ConfigEntry<T> BindLocal<T>(string section, string key, T defaultValue, string description)
        {
            // Same as BindShared, but registered in client mode.
            ConfigEntry<T> entry = Config.Bind(section, key, defaultValue, description);
            if (ConfigSyncAvailable)
            {
                ConfigSyncCompat.AddConfigEntry(entry, serverControlled: false);
            }
            return entry;
        }

        /// <summary>
        /// True only once the framework is installed and its first sync has finished.
        /// </summary>
        internal static bool IsSyncedFromServer()
        {
            return ConfigSyncAvailable && ConfigSyncCompat.InitialSyncDone();
        }

        /// <summary>
        /// Hot reload state shared between the watcher's event thread and the main thread.
        /// reloadPending is volatile, and the two tick fields go through Interlocked because a long
        /// is not read atomically on every platform.
        /// </summary>
        private FileSystemWatcher watcher;
        private volatile bool reloadPending;
        private long lastChangeTicks;
        private long ignoreUntilTicks;
        private const int ReloadDelayMilliseconds = 500;
        /// <summary>
        /// 500 ms is 5,000,000 ticks, at 10,000 ticks per millisecond.
        /// </summary>
        private const long ReloadDelayTicks = ReloadDelayMilliseconds * TimeSpan.TicksPerMillisecond;

        private void SetupWatcher()
        {
            try
            {
                string path = Config.ConfigFilePath;
                // Watches only the config file, by name, in its folder. Any failure leaves watcher
                // null, and the plugin runs without hot reload.
                watcher = new FileSystemWatcher(Path.GetDirectoryName(path), Path.GetFileName(path));
                watcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size;
                watcher.Changed += OnConfigFileChanged;
                watcher.EnableRaisingEvents = true;
            }
            catch (Exception ex)
            {
                Log.LogWarning("Config hot reload unavailable: " + ex.Message);
            }
        }

        private void OnConfigFileChanged(object sender, FileSystemEventArgs e)
        {
            // Ignore changes right after our own reload and just note the
            // change; the main thread does the reload.
            long now = DateTime.UtcNow.Ticks;
            // Events within the two-second window set by Update are dropped.
            if (now < Interlocked.Read(ref ignoreUntilTicks))
            {
                return;
            }
            // Each event pushes the time forward, so a burst of writes keeps the reload waiting
            // until 500 ms pass with no new event.
            Interlocked.Exchange(ref lastChangeTicks, now);
            reloadPending = true;
        }

        private void Update()
        {
            // BossKeyWatcher uses this plugin's frame loop and limits itself to one check per
            // second.
            BossKeyWatcher.Check();

            if (!reloadPending)
            {
                return;
            }
            // Wait for the writer to finish, then reload on the main thread.
            if (DateTime.UtcNow.Ticks - Interlocked.Read(ref lastChangeTicks) <= ReloadDelayTicks)
            {
                return;
            }
            // The flag is cleared before reloading, so a change noted during Reload starts a new
            // wait. Example: a change at t=0 reloads at about t=0.5 s, and file events before
            // t=2.5 s are then ignored.
            reloadPending = false;
            Interlocked.Exchange(ref ignoreUntilTicks, DateTime.UtcNow.Ticks + 2 * TimeSpan.TicksPerSecond);
            try
            {
                // Reloading here keeps entry values from changing under game code from the
                // watcher's thread.
                Config.Reload();
                Log.LogInfo("Config reloaded.");
            }
            catch (Exception ex)
            {
                Log.LogWarning("Config reload failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Stops events before disposing, so no further change events are raised for this plugin.
        /// </summary>
        private void OnDestroy()
        {
            if (watcher != null)
            {
                watcher.EnableRaisingEvents = false;
                watcher.Dispose();
            }
        }
    }

    // Wraps the ConditionalConfigSync types so a game without the framework
    // never loads it. MethodImpl(NoInlining) keeps each call behind its own
    // frame.
    internal static class ConfigSyncCompat
    {
        /// <summary>
        /// Held as object so no field of this class names a framework type. Only the NoInlining
        /// methods cast it, and it stays null until Initialize runs.
        /// </summary>
        private static object configSync;

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Initialize(string guid, string name, string version)
        {
            ConditionalConfigSync.ConfigSync sync = new ConditionalConfigSync.ConfigSync(guid);
            sync.DisplayName = name;
            sync.CurrentVersion = version;
            sync.MinimumRequiredVersion = version;
            sync.ModRequired = true;
            configSync = sync;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void AddLockingConfigEntry(ConfigEntry<bool> entry)
        {
            ((ConditionalConfigSync.ConfigSync)configSync).AddLockingConfigEntry(entry);
        }

        /// <summary>
        /// Server mode makes the entry server-controlled, and client mode keeps it per player,
        /// matching BindShared and BindLocal.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void AddConfigEntry<T>(ConfigEntry<T> entry, bool serverControlled)
        {
            ((ConditionalConfigSync.ConfigSync)configSync).AddConfigEntry(entry, serverControlled
                ? ConditionalConfigSync.ConfigSyncMode.Server
                : ConditionalConfigSync.ConfigSyncMode.Client);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool InitialSyncDone()
        {
            // False before Initialize has stored an instance.
            return configSync != null && ((ConditionalConfigSync.ConfigSync)configSync).InitialSyncDone;
        }
    }

    /// <summary>
    /// Turns boss kills made during play into threat, while LoadFromSave covers kills made before
    /// spawn. SeenKeys holds the Bosses keys already set for trackedPlayer, so each key raises the
    /// level at most once per tracked player.
    /// </summary>
    internal static class BossKeyWatcher
    {
        private static readonly HashSet<string> SeenKeys = new HashSet<string>();
        private static Player trackedPlayer;
        private static float nextCheck;
        private const float CheckInterval = 1f;

        public static void Check()
        {
            // Unscaled time keeps the one-second cadence when the game's time scale changes.
            float now = Time.unscaledTime;
            if (now < nextCheck)
            {
                return;
            }
            nextCheck = now + CheckInterval;

            Player player = Player.m_localPlayer;
            // Clearing trackedPlayer means the next valid player starts again with a fresh
            // baseline.
            if (player == null || ZoneSystem.instance == null)
            {
                trackedPlayer = null;
                return;
            }
            if (player != trackedPlayer)
            {
                trackedPlayer = player;
                SeenKeys.Clear();
                // Don't add on a fresh spawn: the world's defeated bosses are
                // already counted by the save reload. Just record what exists.
                foreach (string key in PlayerThreatLevel.Bosses.Keys)
                {
                    if (ZoneSystem.instance.GetGlobalKey(key))
                    {
                        SeenKeys.Add(key);
                    }
                }
                // Returning here means keys set before this first pass never add threat through
                // this path.
                return;
            }
            foreach (KeyValuePair<string, BossInfo> entry in PlayerThreatLevel.Bosses)
            {
                // Skips keys already handled and keys not yet set; a key that was set and later
                // cleared stays in SeenKeys.
                if (SeenKeys.Contains(entry.Key) || !ZoneSystem.instance.GetGlobalKey(entry.Key))
                {
                    continue;
                }
                // Marked seen even when the player is dead, so a boss that dies then adds nothing
                // here. LoadFromSave can still count it on the next spawn when CheckDefeatedBosses
                // is on.
                SeenKeys.Add(entry.Key);
                if (!player.IsDead())
                {
                    Threat.AddBiome(player, entry.Value);
                }
            }
        }
    }

    internal static class Threat
    {
        /// <summary>
        /// The base key: ZdoKey is its stable hash on the network object, and ScopedSaveKey builds
        /// the custom data key from it.
        /// </summary>
        private const string SaveKey = "ThreatLevel_BiomeMask";
        private static readonly int ZdoKey = SaveKey.GetStableHashCode();

        /// <summary>
        /// PerCharacter uses the bare key, so the same value follows the character. PerWorld
        /// appends the world UID, e.g. UID 42 gives ThreatLevel_BiomeMask_42, and without a ZNet
        /// instance the UID is 0. The ZDO copy is not scoped.
        /// </summary>
        private static string ScopedSaveKey()
        {
            if (PlayerThreatLevel.Scope == ThreatScope.PerCharacter)
            {
                return SaveKey;
            }
            long worldUid = ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0L;
            return SaveKey + "_" + worldUid;
        }

        /// <summary>
        /// The OR of every boss biome flag; Level masks with it so bits outside the table do not
        /// count.
        /// </summary>
        private static int AllBossBits()
        {
            int all = 0;
            foreach (BossInfo b in PlayerThreatLevel.Bosses.Values)
            {
                all |= (int)b.Biome;
            }
            return all;
        }

        /// <summary>
        /// Reads the network copy, so any peer can read another player's mask. A null player or a
        /// missing or invalid view gives 0, that is, level 0.
        /// </summary>
        public static int GetMask(Player p)
        {
            if (p == null)
            {
                return 0;
            }
            ZNetView view = p.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
            {
                return 0;
            }
            return view.GetZDO().GetInt(ZdoKey, 0);
        }

        // Only the owning peer may write.
        public static void SetMask(Player p, int mask)
        {
            // Non-owners return without writing, so AddBiome and LoadFromSave change nothing
            // unless they run on the player's owner. Both copies are written: the ZDO for other
            // peers, and the custom data that LoadFromSave reads back.
            ZNetView view = p.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                return;
            }
            view.GetZDO().Set(ZdoKey, mask);
            p.m_customData[ScopedSaveKey()] = mask.ToString();
        }

        /// <summary>
        /// Counts the set bits left after masking to boss biomes. Example: a mask with the Meadows
        /// and Swamp flags plus the flag of a biome that has no boss gives 2.
        /// </summary>
        public static int Level(int mask)
        {
            mask &= AllBossBits();
            int count = 0;
            while (mask != 0)
            {
                count += mask & 1;
                mask >>= 1;
            }
            return count;
        }

        public static int Level(Player p)
        {
            return Level(GetMask(p));
        }

        /// <summary>
        /// Returns the first entry with that biome, or null.
        /// </summary>
        public static BossInfo InfoFor(Heightmap.Biome biome)
        {
            foreach (BossInfo info in PlayerThreatLevel.Bosses.Values)
            {
                if (info.Biome == biome)
                {
                    return info;
                }
            }
            return null;
        }

        /// <summary>
        /// The two characters backslash and n typed in the config become a real line break, and
        /// {max} is the number of Bosses entries. Example: 'The {biome} fears you' with the Swamp
        /// entry gives 'The Swamp fears you'.
        /// </summary>
        public static string FormatMessage(string template, int level, BossInfo info)
        {
            return template
                .Replace("\\n", "\n")
                .Replace("{level}", level.ToString())
                .Replace("{max}", PlayerThreatLevel.Bosses.Count.ToString())
                .Replace("{biome}", info.BiomeName)
                .Replace("{boss}", info.BossName);
        }

        /// <summary>
        /// ORs the biome flag into the mask. An already-set flag returns before writing or
        /// announcing, so a repeat kill shows nothing.
        /// </summary>
        public static void AddBiome(Player p, BossInfo info, bool announce = true)
        {
            int before = GetMask(p);
            int after = before | (int)info.Biome;
            if (after == before)
            {
                return;
            }
            SetMask(p, after);

            // The mask is written before this check, so turning messages off still records the
            // level.
            if (!announce || !PlayerThreatLevel.ShowMessages.Value)
            {
                return;
            }
            int level = Level(after);
            string template = PlayerThreatLevel.LevelUpMessage.Value;
            // Example: with eight Bosses entries, reaching level eight uses MaxLevelMessage. If
            // that is empty, LevelUpMessage is used instead, and if the result is also empty,
            // nothing is shown.
            if (level >= PlayerThreatLevel.Bosses.Count
                && !string.IsNullOrEmpty(PlayerThreatLevel.MaxLevelMessage.Value))
            {
                template = PlayerThreatLevel.MaxLevelMessage.Value;
            }
            if (string.IsNullOrEmpty(template))
            {
                return;
            }
            p.Message(PlayerThreatLevel.MessageLocation.Value, FormatMessage(template, level, info));
        }

        /// <summary>
        /// Combines three sources with OR and never clears a bit: the current network mask, the
        /// saved value for the active scope and, when CheckDefeatedBosses is on, every boss key
        /// already set in the world. Runs on spawn through the patch and shows no message.
        /// </summary>
        public static void LoadFromSave(Player p)
        {
            int mask = GetMask(p);
            string saved;
            int savedMask;
            // A missing or unparsable saved value is ignored, and the other sources still apply.
            if (p.m_customData.TryGetValue(ScopedSaveKey(), out saved) && int.TryParse(saved, out savedMask))
            {
                mask |= savedMask;
            }

            if (PlayerThreatLevel.SeedFromDefeatedBosses && ZoneSystem.instance != null)
            {
                foreach (KeyValuePair<string, BossInfo> entry in PlayerThreatLevel.Bosses)
                {
                    if (ZoneSystem.instance.GetGlobalKey(entry.Key))
                    {
                        mask |= (int)entry.Value.Biome;
                    }
                }
            }
            SetMask(p, mask);
        }

        /// <summary>
        /// Lists names in Bosses enumeration order; with no match, it gives 'none'.
        /// </summary>
        public static string BiomeList(int mask)
        {
            List<string> names = new List<string>();
            foreach (BossInfo info in PlayerThreatLevel.Bosses.Values)
            {
                if ((mask & (int)info.Biome) != 0)
                {
                    names.Add(info.BiomeName);
                }
            }
            return names.Count > 0 ? string.Join(", ", names) : "none";
        }
    }

    // With YellowWhenAfraid, the alert mark of a monster that is fleeing from the local player
    // turns yellow; every other mark keeps its red.
    [HarmonyPatch(typeof(EnemyHud), "UpdateHuds")]
    internal static class EnemyHudPatch
    {
        /// <summary>
        /// ___m_huds is the EnemyHud field that Harmony injects. Every mark's color is set on each
        /// call, so a mark that stops matching goes back to red at the next update. hud.m_ai is
        /// passed as MonsterAI, so any other AI type arrives as null.
        /// </summary>
        private static void Postfix(Player player, Dictionary<Character, EnemyHud.HudData> ___m_huds)
        {
            foreach (EnemyHud.HudData hud in ___m_huds.Values)
            {
                bool afraid = PlayerThreatLevel.YellowWhenAfraid
                    && MonsterFearPatch.IsFleeingFrom(hud.m_ai as MonsterAI, player);
                hud.m_alerted.GetComponent<Image>().color = afraid ? Color.yellow : Color.red;
            }
        }
    }
}
