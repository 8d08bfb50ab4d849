using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using ConditionalConfigSync;
using UnityEngine;
using UnityEngine.UI;

namespace Example
{
    /// <summary>
    /// The host's part, as BepInEx and the game would play it: loads plugins, opens a world,
    /// spawns the local player, and runs console lines and frames.
    /// </summary>
    public sealed class Host
    {
        public const float FrameSeconds = 0.1f;

        private readonly string prefabsFile;
        private readonly Terminal terminal;
        private readonly List<GameObject> worldObjects = new List<GameObject>();
        private string world;
        private string character;

        public Host(string prefabsFile)
        {
            this.prefabsFile = prefabsFile;
            terminal = new GameObject("Console").AddComponent<Terminal>();
        }

        /// <summary>
        /// True once the quit command has run.
        /// </summary>
        public bool Done { get; private set; }

        /// <summary>
        /// Loads a plugin as the chainloader does: its entry under its GUID, then a game object
        /// with the plugin as a component, which runs its Awake.
        /// </summary>
        public static BaseUnityPlugin LoadPlugin(Type type)
        {
            BepInPlugin meta = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
            PluginInfo info = new PluginInfo { Metadata = meta };
            Chainloader.PluginInfos[meta.GUID] = info;
            info.Instance = (BaseUnityPlugin)new GameObject(meta.Name).AddComponent(type);
            return info.Instance;
        }

        /// <summary>
        /// With a server config file, ConditionalConfigSync is installed first, and the file is
        /// handed over as the server's config once the plugin is loaded.
        /// </summary>
        public static void LoadPlugins(string serverConfig)
        {
            if (serverConfig != null) { InstallConfigSync(); }
            LoadPlugin(typeof(PlayerThreatLevel.PlayerThreatLevel));
            if (serverConfig != null) { SyncFromServer(serverConfig); }
        }

        // Kept apart, so that without a server the library is never loaded.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void InstallConfigSync()
        {
            LoadPlugin(typeof(ConditionalConfigSyncPlugin));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SyncFromServer(string serverConfig)
        {
            ConfigSync.ApplyServerConfig(serverConfig);
        }

        /// <summary>
        /// Opens a world, closing the one that was open, and spawns the character at the origin.
        /// </summary>
        public void Open(string world, string character)
        {
            Close();
            this.world = world;
            this.character = character;
            Done = false;
            AddWorldObject<ZNet>("ZNet").m_worldUID = world.GetStableHashCode();
            ZoneSystem zones = AddWorldObject<ZoneSystem>("ZoneSystem");
            foreach (string key in ReadLines(WorldFile()))
            {
                zones.SetGlobalKey(key.Trim());
            }
            GameObject sceneObject = new GameObject("_NetScene");
            sceneObject.SetActive(false);
            worldObjects.Add(sceneObject);
            ZNetScene scene = sceneObject.AddComponent<ZNetScene>();
            scene.m_prefabs = ReadPrefabs();
            worldObjects.AddRange(scene.m_prefabs);
            sceneObject.SetActive(true);
            Terminal.InitTerminal();
            RegisterCommands();
            AddWorldObject<EnemyHud>("EnemyHud");

            Dictionary<string, string> data = new Dictionary<string, string>();
            foreach (string line in ReadLines(CharacterFile()))
            {
                int eq = line.IndexOf('=');
                if (eq > 0) { data[line.Substring(0, eq)] = line.Substring(eq + 1); }
            }
            SpawnPlayer(data);
        }

        /// <summary>
        /// Runs one console line, as the game's console does.
        /// </summary>
        public void Run(string line)
        {
            try
            {
                terminal.TryRunCommand(line);
            }
            catch (FormatException)
            {
                terminal.AddString("Not a number in: " + line);
            }
        }

        /// <summary>
        /// Writes the world's keys and the character's custom data back to their files.
        /// </summary>
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(WorldFile()));
            File.WriteAllLines(WorldFile(), ZoneSystem.instance.m_globalKeys);
            Directory.CreateDirectory(Path.GetDirectoryName(CharacterFile()));
            File.WriteAllLines(CharacterFile(), Player.m_localPlayer.m_customData.Select(d => d.Key + "=" + d.Value));
        }

        public void Close()
        {
            foreach (GameObject go in worldObjects)
            {
                UnityEngine.Object.Destroy(go);
            }
            worldObjects.Clear();
        }

        private string WorldFile() { return Path.Combine("saves", "worlds", world + ".txt"); }

        private string CharacterFile() { return Path.Combine("saves", "characters", character + ".txt"); }

        private static IEnumerable<string> ReadLines(string path)
        {
            return File.Exists(path) ? File.ReadAllLines(path).Where(l => l.Trim().Length > 0) : Enumerable.Empty<string>();
        }

        private T AddWorldObject<T>(string name) where T : Component
        {
            GameObject go = new GameObject(name);
            worldObjects.Add(go);
            return go.AddComponent<T>();
        }

        /// <summary>
        /// Builds the prefabs, inactive as assets are, from lines of name, faction, view range and,
        /// for a boss, its defeat key. The Players faction makes a player, any other a monster.
        /// </summary>
        private List<GameObject> ReadPrefabs()
        {
            List<GameObject> prefabs = new List<GameObject>();
            foreach (string line in ReadLines(prefabsFile).Where(l => !l.StartsWith("#")))
            {
                string[] parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                GameObject prefab = new GameObject(parts[0]);
                prefab.SetActive(false);
                prefab.AddComponent<ZNetView>();
                Character.Faction faction = (Character.Faction)Enum.Parse(typeof(Character.Faction), parts[1], true);
                Character c = faction == Character.Faction.Players ? prefab.AddComponent<Player>() : prefab.AddComponent<Character>();
                c.m_faction = faction;
                if (faction != Character.Faction.Players)
                {
                    prefab.AddComponent<MonsterAI>().m_viewRange = float.Parse(parts[2], CultureInfo.InvariantCulture);
                }
                if (parts.Length > 3)
                {
                    c.m_boss = true;
                    c.m_defeatSetGlobalKey = parts[3];
                }
                prefabs.Add(prefab);
            }
            return prefabs;
        }

        /// <summary>
        /// Spawns the local player at the origin with the given custom data, as the game does at
        /// the start and after death.
        /// </summary>
        private void SpawnPlayer(Dictionary<string, string> data)
        {
            Player player = (Player)Spawn("Player", Vector3.zero);
            player.name = character;
            player.m_playerID = character.GetStableHashCode();
            player.m_customData = data;
            player.gameObject.SetActive(true);
            Player.m_localPlayer = player;
            player.OnSpawned();
        }

        /// <summary>
        /// An inactive clone of a prefab at a position; null for an unknown prefab.
        /// </summary>
        private Character Spawn(string prefabName, Vector3 position)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (prefab == null) { return null; }
            GameObject go = UnityEngine.Object.Instantiate(prefab);
            go.transform.position = position;
            worldObjects.Add(go);
            return go.GetComponent<Character>();
        }

        /// <summary>
        /// The creature of that prefab nearest the local player, or null with a line that says so.
        /// </summary>
        private Character Nearest(string prefabName)
        {
            Vector3 at = Player.m_localPlayer.transform.position;
            Character found = Character.GetAllCharacters()
                .Where(c => !(c is Player) && Utils.GetPrefabName(c.gameObject) == prefabName)
                .OrderBy(c => Vector3.Distance(c.transform.position, at))
                .FirstOrDefault();
            if (found == null) { terminal.AddString("No " + prefabName + " here."); }
            return found;
        }

        private static float Number(Terminal.ConsoleEventArgs args, int index, float otherwise)
        {
            return args.Length > index ? float.Parse(args[index], CultureInfo.InvariantCulture) : otherwise;
        }

        /// <summary>
        /// Registers a host command that needs at least the given number of arguments.
        /// </summary>
        private static void Command(string usage, int arguments, Action<Terminal.ConsoleEventArgs> action)
        {
            new Terminal.ConsoleCommand(usage.Split(' ')[0], usage, args =>
            {
                if (args.Length <= arguments) { args.Context.AddString("Missing argument: " + usage); }
                else { action(args); }
            });
        }

        private void RegisterCommands()
        {
            Command("devcommands", 0, args =>
            {
                Terminal.m_cheat = !Terminal.m_cheat;
                args.Context.AddString("Dev commands: " + Terminal.m_cheat);
            });
            Command("setkey <key>", 1, args =>
            {
                ZoneSystem.instance.SetGlobalKey(args[1]);
                args.Context.AddString("Global key set: " + args[1]);
            });
            Command("goto <x> <z> [y]", 2, args =>
            {
                Player.m_localPlayer.transform.position = new Vector3(Number(args, 1, 0f), Number(args, 3, 0f), Number(args, 2, 0f));
                args.Context.AddString("Moved to " + Player.m_localPlayer.transform.position);
            });
            Command("spawn <prefab> [distance] [level]", 1, args =>
            {
                Character c = Spawn(args[1], Player.m_localPlayer.transform.position + new Vector3(Number(args, 2, 5f), 0f, 0f));
                if (c == null) { args.Context.AddString("Unknown prefab: " + args[1]); return; }
                c.SetLevel((int)Number(args, 3, 1f));
                c.gameObject.SetActive(true);
                args.Context.AddString("Spawned " + args[1] + " at " + c.transform.position);
            });
            Command("hit <prefab>", 1, args =>
            {
                Character c = Nearest(args[1]);
                if (c == null) { return; }
                c.GetComponent<MonsterAI>().OnDamaged(1f, Player.m_localPlayer);
                args.Context.AddString("You hit " + args[1] + ".");
            });
            Command("tame <prefab>", 1, args =>
            {
                Character c = Nearest(args[1]);
                if (c == null) { return; }
                c.SetTamed(true);
                args.Context.AddString(args[1] + " is tamed.");
            });
            Command("die", 0, args =>
            {
                Player.m_localPlayer.SetHealth(0f);
                args.Context.AddString("You died.");
            });
            Command("respawn", 0, args =>
            {
                Player dead = Player.m_localPlayer;
                worldObjects.Remove(dead.gameObject);
                UnityEngine.Object.Destroy(dead.gameObject);
                SpawnPlayer(dead.m_customData);
            });
            Command("wait <seconds>", 1, args =>
            {
                for (int frames = (int)Math.Round(Number(args, 1, 0f) / FrameSeconds); frames > 0; frames--)
                {
                    GameObject.RunFrame(FrameSeconds);
                }
            });
            Command("list", 0, args =>
            {
                Vector3 at = Player.m_localPlayer.transform.position;
                foreach (Character c in Character.GetAllCharacters().Where(c => !(c is Player)))
                {
                    MonsterAI ai = c.GetComponent<MonsterAI>();
                    Character target = ai.GetTargetCreature();
                    EnemyHud.HudData hud = EnemyHud.instance.GetHud(c);
                    string mark = hud == null || !hud.m_alerted.activeSelf ? "none"
                        : hud.m_alerted.GetComponent<Image>().color.Equals(Color.yellow) ? "yellow" : "red";
                    args.Context.AddString(string.Format(CultureInfo.InvariantCulture, "{0}: {1:0.0} m, {2}, {3}, target {4}, mark {5}",
                        Utils.GetPrefabName(c.gameObject), Vector3.Distance(c.transform.position, at),
                        Heightmap.FindBiome(c.transform.position), ai.IsAlerted() ? "alerted" : "calm",
                        target != null ? target.name : "none", mark));
                }
            });
            Command("quit", 0, args =>
            {
                Save();
                Done = true;
            });
        }
    }
}
