using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PlayerThreatLevel.Tests
{
    /// <summary>
    /// The plugin patches the process once: it is loaded once, in a folder of its own, with the
    /// console captured, and every test opens a fresh world.
    /// </summary>
    public sealed class HostFixture
    {
        public static readonly string Prefabs = Path.Combine(AppContext.BaseDirectory, "prefabs.txt");
        public readonly StringWriter Output = new StringWriter();

        public HostFixture()
        {
            string folder = Path.Combine(Path.GetTempPath(), "ptl-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Directory.SetCurrentDirectory(folder);
            Console.SetOut(Output);
            Host.LoadPlugins(null);
        }
    }

    [CollectionDefinition("host")]
    public sealed class HostCollection : ICollectionFixture<HostFixture>
    {
    }

    /// <summary>
    /// Base of every test class: a new world per test, settings restored afterwards.
    /// </summary>
    [Collection("host")]
    public abstract class HostTest : IDisposable
    {
        private static int worlds;
        private readonly List<Action> restore = new List<Action>();
        private readonly HostFixture fixture;
        private Host host;

        protected HostTest(HostFixture fixture)
        {
            this.fixture = fixture;
            Open();
        }

        protected static global::Player Me { get { return global::Player.m_localPlayer; } }

        protected static ConfigFile Config { get { return PlayerThreatLevel.Instance.Config; } }

        /// <summary>
        /// Opens a world with the given prefab lines (default: the example's), a fresh world and
        /// character unless named, and cheats on.
        /// </summary>
        protected void Open(string world = null, string character = null, params string[] prefabs)
        {
            host?.Close();
            string file = HostFixture.Prefabs;
            if (prefabs.Length > 0)
            {
                file = Path.GetFullPath("prefabs-" + ++worlds + ".txt");
                File.WriteAllLines(file, prefabs.Append("Player Players 0"));
            }
            host = new Host(file);
            host.Open(world ?? "World" + ++worlds, character ?? "Char" + worlds);
            Terminal.m_cheat = true;
        }

        /// <summary>
        /// Runs console lines and returns what they printed.
        /// </summary>
        protected string Run(params string[] lines)
        {
            fixture.Output.GetStringBuilder().Clear();
            foreach (string line in lines)
            {
                host.Run(line);
            }
            return fixture.Output.ToString();
        }

        /// <summary>
        /// What was printed since the last Run began.
        /// </summary>
        protected string Printed { get { return fixture.Output.ToString(); } }

        /// <summary>
        /// Sets a bound setting for this test only.
        /// </summary>
        protected void Set<T>(string section, string key, T value)
        {
            ConfigEntry<T> entry = Config.Bind(section, key, value, "");
            T old = entry.Value;
            restore.Add(() => entry.Value = old);
            entry.Value = value;
        }

        protected static Character Creature(string prefab)
        {
            return Character.GetAllCharacters().Find(c => !(c is global::Player) && Utils.GetPrefabName(c.gameObject) == prefab);
        }

        protected static float Distance(string prefab)
        {
            return Vector3.Distance(Creature(prefab).transform.position, Me.transform.position);
        }

        /// <summary>
        /// Spawns a monster at a distance, lets it live a second, and tells whether it ran away.
        /// </summary>
        protected bool Flees(string spawn, float seconds = 1f)
        {
            string prefab = spawn.Split(' ')[0];
            Run("spawn " + spawn);
            float before = Distance(prefab);
            Run("wait " + seconds);
            return Distance(prefab) > before;
        }

        public void Dispose()
        {
            restore.Reverse();
            restore.ForEach(r => r());
            host.Close();
        }
    }
}
