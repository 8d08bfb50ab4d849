// Stand-in for the game's own classes: plain versions of what the plugin and the example host
// call. Creatures keep their state in fields and move by their own simple AI; the network is this
// one process, whose peer owns every object unless its ZDO is given another owner.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class Character : MonoBehaviour
{
    public enum Faction
    {
        Players,
        AnimalsVeg,
        ForestMonsters,
        PlainsMonsters,
        Boss
    }

    private static readonly List<Character> s_characters = new List<Character>();

    public Faction m_faction;
    public bool m_boss;
    public string m_defeatSetGlobalKey = "";
    public float m_health = 100f;
    protected int m_level = 1;
    protected bool m_tamed;
    protected ZNetView m_nview;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_characters.Add(this);
    }

    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    public static List<Character> GetAllCharacters() { return s_characters; }

    public Faction GetFaction() { return m_faction; }

    public int GetLevel() { return m_level; }

    public void SetLevel(int level) { m_level = level; }

    public bool IsDead() { return m_health <= 0f; }

    public void SetHealth(float health) { m_health = health; }

    public bool IsTamed() { return m_tamed; }

    public void SetTamed(bool tamed) { m_tamed = tamed; }

    public bool IsBoss() { return m_boss; }

    /// <summary>
    /// The game keeps its dungeons high above the ground.
    /// </summary>
    public bool InInterior() { return transform.position.y > 4000f; }

    public void Message(MessageHud.MessageType type, string msg)
    {
        Console.WriteLine("[" + type + "] " + msg);
    }
}

public class Player : Character
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public long m_playerID;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();

    protected override void Awake()
    {
        base.Awake();
        m_customData = new Dictionary<string, string>(m_customData);
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) { m_localPlayer = null; }
    }

    public static List<Player> GetAllPlayers() { return s_players; }

    public long GetPlayerID() { return m_playerID; }

    /// <summary>
    /// Called once the player is set up in the world.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned()
    {
        Console.WriteLine(name + " spawned at " + transform.position);
    }
}

public class BaseAI : MonoBehaviour
{
    public float m_viewRange = 20f;
    public float m_runSpeed = 7f;
    protected Character m_character;
    protected ZNetView m_nview;
    protected Character m_targetCreature;
    private bool m_alerted;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
    }

    public bool IsAlerted() { return m_alerted; }

    protected void SetAlerted(bool alert) { m_alerted = alert; }

    public Character GetTargetCreature() { return m_targetCreature; }

    protected void MoveTowards(Vector3 target, float dt)
    {
        Vector3 way = target - transform.position;
        way.y = 0f;
        float step = Math.Min(m_runSpeed * dt, way.magnitude);
        transform.position = transform.position + way.normalized * step;
    }

    /// <summary>
    /// Runs straight away from a point.
    /// </summary>
    protected bool Flee(float dt, Vector3 from)
    {
        Vector3 away = transform.position - from;
        away.y = 0f;
        MoveTowards(transform.position + away.normalized * m_runSpeed, dt);
        return true;
    }
}

public class MonsterAI : BaseAI
{
    private const float AttackRange = 2f;

    private void Update()
    {
        UpdateAI(Time.deltaTime);
    }

    /// <summary>
    /// The normal AI, on the owner only: keep a living target, else target the nearest living
    /// player in view; an AI with a target is alerted and closes in on it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected bool UpdateAI(float dt)
    {
        if (m_nview == null || !m_nview.IsOwner() || m_character.IsDead()) { return false; }
        if (m_targetCreature == null || m_targetCreature.IsDead() || m_character.IsTamed())
        {
            m_targetCreature = null;
            float best = m_viewRange;
            foreach (Player player in Player.GetAllPlayers())
            {
                float dist = Vector3.Distance(player.transform.position, transform.position);
                if (!player.IsDead() && !m_character.IsTamed() && dist <= best)
                {
                    m_targetCreature = player;
                    best = dist;
                }
            }
        }
        if (m_targetCreature == null) { return true; }
        SetAlerted(true);
        if (Vector3.Distance(m_targetCreature.transform.position, transform.position) > AttackRange)
        {
            MoveTowards(m_targetCreature.transform.position, dt);
        }
        return true;
    }

    /// <summary>
    /// A hit makes the attacker the target.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDamaged(float damage, Character attacker)
    {
        if (attacker != null && !attacker.IsDead())
        {
            m_targetCreature = attacker;
            SetAlerted(true);
        }
    }
}

/// <summary>
/// A network object's data: typed values by hashed key, and the peer that owns it.
/// </summary>
public class ZDO
{
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    private long m_owner;

    public ZDO(long owner) { m_owner = owner; }

    public void SetOwner(long owner) { m_owner = owner; }

    public bool IsOwner() { return ZNet.instance != null && m_owner == ZNet.instance.GetUID(); }

    public void Set(int hash, int value) { m_ints[hash] = value; }

    public void Set(int hash, long value) { m_longs[hash] = value; }

    public int GetInt(int hash, int defaultValue = 0)
    {
        int value;
        return m_ints.TryGetValue(hash, out value) ? value : defaultValue;
    }

    public long GetLong(int hash, long defaultValue = 0L)
    {
        long value;
        return m_longs.TryGetValue(hash, out value) ? value : defaultValue;
    }
}

/// <summary>
/// Links a game object to its ZDO, created for this peer when the object wakes.
/// </summary>
public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake()
    {
        if (ZNet.instance != null) { m_zdo = new ZDO(ZNet.instance.GetUID()); }
    }

    private void OnDestroy() { m_zdo = null; }

    public bool IsValid() { return m_zdo != null; }

    public bool IsOwner() { return m_zdo != null && m_zdo.IsOwner(); }

    public ZDO GetZDO() { return m_zdo; }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private static readonly DateTime Epoch = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    public long m_worldUID;
    public long m_uid = 1L;

    private void Awake() { instance = this; }

    private void OnDestroy() { if (instance == this) { instance = null; } }

    public long GetWorldUID() { return m_worldUID; }

    public long GetUID() { return m_uid; }

    /// <summary>
    /// Network time, which moves on with the frames.
    /// </summary>
    public DateTime GetTime() { return Epoch.AddSeconds(Time.time); }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    /// <summary>
    /// Global keys ignore case, as the game lowercases them.
    /// </summary>
    public HashSet<string> m_globalKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    private void Awake() { instance = this; }

    private void OnDestroy() { if (instance == this) { instance = null; } }

    public bool GetGlobalKey(string name) { return m_globalKeys.Contains(name); }

    public void SetGlobalKey(string name) { m_globalKeys.Add(name); }
}

public class Heightmap
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512
    }

    /// <summary>
    /// The world's rings, each 1000 m wide around the origin, from the inside out; the sea lies
    /// beyond.
    /// </summary>
    private static readonly Biome[] Rings =
    {
        Biome.Meadows, Biome.BlackForest, Biome.Swamp, Biome.Mountain,
        Biome.Plains, Biome.Mistlands, Biome.AshLands, Biome.DeepNorth
    };

    public static Biome FindBiome(Vector3 point)
    {
        int ring = (int)(Math.Sqrt(point.x * point.x + point.z * point.z) / 1000.0);
        return ring < Rings.Length ? Rings[ring] : Biome.Ocean;
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { instance = this; }

    private void OnDestroy() { if (instance == this) { instance = null; } }

    public GameObject GetPrefab(string name)
    {
        return m_prefabs.FirstOrDefault(p => p.name == name);
    }
}

public class MessageHud
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }
}

public static class StringExtensionMethods
{
    /// <summary>
    /// A hash that is the same in every run (FNV-1a), unlike string.GetHashCode.
    /// </summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str)
            {
                hash = (hash ^ c) * 16777619;
            }
            return (int)hash;
        }
    }
}

/// <summary>
/// The in-game console: commands by name, cheats refused unless turned on, lines printed out.
/// </summary>
public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);
    public static bool m_cheat;

    public class ConsoleEventArgs
    {
        public ConsoleEventArgs(string line, Terminal context)
        {
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Context = context;
        }

        public string[] Args { get; }

        public Terminal Context { get; }

        public int Length { get { return Args.Length; } }

        public string this[int i] { get { return Args[i]; } }
    }

    public class ConsoleCommand
    {
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false)
        {
            Command = command;
            Action = action;
            IsCheat = isCheat;
            commands[command] = this;
        }

        public string Command { get; }

        public ConsoleEvent Action { get; }

        public bool IsCheat { get; }
    }

    /// <summary>
    /// Where the game sets up its console; a plugin registers its own commands after it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitTerminal()
    {
    }

    public void TryRunCommand(string text)
    {
        ConsoleEventArgs args = new ConsoleEventArgs(text, this);
        if (args.Length == 0) { return; }
        ConsoleCommand command;
        if (!commands.TryGetValue(args[0], out command))
        {
            AddString("Unknown command: " + args[0]);
        }
        else if (command.IsCheat && !m_cheat)
        {
            AddString("Cannot use " + command.Command + " without devcommands.");
        }
        else
        {
            command.Action(args);
        }
    }

    public void AddString(string text)
    {
        Console.WriteLine(text);
    }
}

/// <summary>
/// The enemy HUD: an entry for each creature near the local player, whose alert mark, red, shows
/// while the creature's AI is alerted.
/// </summary>
public class EnemyHud : MonoBehaviour
{
    public class HudData
    {
        public BaseAI m_ai;
        public GameObject m_alerted;
    }

    public static EnemyHud instance;
    public float m_maxShowDistance = 30f;
    private readonly Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    private void Awake() { instance = this; }

    private void OnDestroy() { if (instance == this) { instance = null; } }

    private void Update() { UpdateHuds(Player.m_localPlayer, Time.deltaTime); }

    /// <summary>
    /// The entry of a creature near the local player, or null.
    /// </summary>
    public HudData GetHud(Character c)
    {
        HudData hud;
        return m_huds.TryGetValue(c, out hud) ? hud : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateHuds(Player player, float dt)
    {
        foreach (Character c in m_huds.Keys.ToList())
        {
            if (player == null || !Character.GetAllCharacters().Contains(c)
                || Vector3.Distance(c.transform.position, player.transform.position) > m_maxShowDistance)
            {
                Destroy(m_huds[c].m_alerted);
                m_huds.Remove(c);
            }
        }
        if (player == null) { return; }
        foreach (Character c in Character.GetAllCharacters())
        {
            BaseAI ai = c.GetComponent<BaseAI>();
            if (ai == null || m_huds.ContainsKey(c)
                || Vector3.Distance(c.transform.position, player.transform.position) > m_maxShowDistance)
            {
                continue;
            }
            GameObject mark = new GameObject("Alerted");
            mark.AddComponent<Image>().color = Color.red;
            m_huds[c] = new HudData { m_ai = ai, m_alerted = mark };
        }
        foreach (HudData hud in m_huds.Values)
        {
            hud.m_alerted.SetActive(hud.m_ai.IsAlerted());
        }
    }
}
