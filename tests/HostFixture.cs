using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PlayerThreatLevel.Tests
{
    /// <summary>
    /// The plugin patches the process once: it is loaded once, in a folder of its own, with the
    /// console captured, and every test opens a fresh world in the same host.
    /// </summary>
    public sealed class HostFixture
    {
        public readonly StringWriter Output = new StringWriter();
        public readonly Host Host;
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "ptl-tests-" + Guid.NewGuid().ToString("N"));

        public HostFixture()
        {
            string prefabs = Path.Combine(AppContext.BaseDirectory, "prefabs.txt");
            Directory.CreateDirectory(Folder);
            Directory.SetCurrentDirectory(Folder);
            Console.SetOut(Output);
            Host.LoadPlugins(null);
            Host = new Host(prefabs);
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
        protected readonly HostFixture Fixture;

        protected HostTest(HostFixture fixture)
        {
            Fixture = fixture;
            Open();
        }

        protected static Player Me { get { return global::Player.m_localPlayer; } }

        protected static ConfigFile Config { get { return PlayerThreatLevel.Instance.Config; } }

        /// <summary>
        /// Opens a world of its own, with a fresh character, and cheats on.
        /// </summary>
        protected void Open(string world = null, string character = null)
        {
            Fixture.Host.Open(world ?? "World" + ++worlds, character ?? "Char" + worlds);
            Terminal.m_cheat = true;
        }

        /// <summary>
        /// Runs console lines and returns what they printed.
        /// </summary>
        protected string Run(params string[] lines)
        {
            Fixture.Output.GetStringBuilder().Clear();
            foreach (string line in lines)
            {
                Fixture.Host.Run(line);
            }
            return Fixture.Output.ToString();
        }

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

        protected static float Distance(Character c)
        {
            return Vector3.Distance(c.transform.position, Me.transform.position);
        }

        public void Dispose()
        {
            restore.Reverse();
            restore.ForEach(r => r());
            Fixture.Host.Close();
        }
    }
}
