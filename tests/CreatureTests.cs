/*
 * Checks the per-creature settings the plugin writes to the config file and how it picks the Deep
 * North's boss key from the prefabs a world contains. Each test opens worlds with made-up prefab
 * lists and then reads the config file or the Bosses table. The tests that change the boss table
 * reopen the default world afterwards, so later tests find the Deep North keyed to
 * defeated_frozenking again.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace PlayerThreatLevel.Tests
{
    /// <summary>
    /// Jobs 3 and 4: a toggle for every monster at ZNetScene.Awake, and the Deep North's boss key.
    /// </summary>
    public sealed class CreatureTests : HostTest
    {
        public CreatureTests(HostFixture fixture) : base(fixture)
        {
        }

        [Fact]
        public void EveryMonsterGetsAToggleAndOneSwitchedOffNeverFlees()
        {
            string file = File.ReadAllText(Config.ConfigFilePath);
            // Regular monsters default to on, while Troll, Lox and Eikthyr default to off, and the
            // player gets no entry at all.
            foreach (string toggle in new[] { "Greyling = True", "Boar = True", "Troll = False", "Lox = False", "Eikthyr = False" })
            {
                Assert.Contains(toggle, file);
            }
            Assert.DoesNotContain("Player = ", file);
            // Meadows is made feared before Greyling is switched off, so the only thing that can
            // stop it fleeing is its toggle.
            Run("threat add meadows");
            Set("Creatures", "Greyling", false);
            Assert.False(Flees("Greyling 8"));
        }

        [Fact]
        public void BossesBravePrefixesInAnyCaseAndExactlyLoxStartOff()
        {
            // The upper-case name starting with Troll must default to off, Loxling must stay on
            // because it is not exactly Lox, and a boss-faction prefab must be off.
            Open(null, null, "TROLLISH ForestMonsters 20", "Loxling PlainsMonsters 20", "BigBoss Boss 20 defeated_eikthyr");
            string file = File.ReadAllText(Config.ConfigFilePath);
            Assert.Contains("TROLLISH = False", file);
            Assert.Contains("Loxling = True", file);
            Assert.Contains("BigBoss = False", file);
        }

        [Fact]
        public void TheOneUnknownBossKeyTakesTheDeepNorthsPlace()
        {
            try
            {
                // With a single unrecognised boss key present, that key replaces the Deep North's,
                // and setting it raises Deep North fear.
                Assert.Contains("Deep North boss key detected: defeated_kall", ReOpen("Kall Boss 30 defeated_kall"));
                Assert.Contains("[Center] The Deep North fears you", Run("wait 1.1", "setkey defeated_kall", "wait 1.1"));
            }
            finally
            {
                // Reopening with the usual key puts the boss table back for the tests that follow.
                ReOpen("Frozen Boss 30 defeated_frozenking");
            }
            Assert.Contains("defeated_frozenking", PlayerThreatLevel.Bosses.Keys);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(false, "defeated_eikthyr")]
        [InlineData(false, "defeated_frozenking", "defeated_kall")]
        [InlineData(true, "defeated_kall", "defeated_king")]
        public void TheGuessStaysWithNoneOrSeveralUnknownKeysOrWhenABossConfirmsIt(bool warned, params string[] keys)
        {
            // Each key becomes a boss prefab such as "Boss0 Boss 30 defeated_kall", plus one
            // ordinary monster; with defeated_kall and defeated_king, two unknown keys give a
            // warning, and the default key stays.
            string output = ReOpen(keys.Select((key, i) => "Boss" + i + " Boss 30 " + key).Append("Greyling ForestMonsters 20").ToArray());
            Assert.Contains("defeated_frozenking", PlayerThreatLevel.Bosses.Keys);
            Assert.Equal(warned, output.Contains("Found several unknown boss keys"));
        }

        /// <summary>
        /// Opens a world with these prefabs and returns what it printed.
        /// </summary>
        private string ReOpen(params string[] prefabs)
        {
            Run();
            Open(null, null, prefabs);
            return Printed;
        }
    }
}
