using System;
using System.IO;
using Xunit;

namespace PlayerThreatLevel.Tests
{
    /// <summary>
    /// Jobs 5, 6 and 9: the level loaded on spawn, raised by a boss's defeat, and shown or edited
    /// with the threat command.
    /// </summary>
    public sealed class ThreatTests : HostTest
    {
        /// <summary>
        /// The custom-data key under which the biome mask is saved; the per-world form adds "_" and
        /// the world's UID.
        /// </summary>
        private const string SaveKey = "ThreatLevel_BiomeMask";

        public ThreatTests(HostFixture fixture) : base(fixture)
        {
        }

        /// <summary>
        /// Opens a world whose save holds these keys, with a character whose save holds this
        /// custom data ("{uid}" stands for the world's UID).
        /// </summary>
        private void OpenSaved(string worldKeys, string customData)
        {
            // A fresh name for each call keeps these save files apart from those written by other
            // tests.
            string world = "Saved" + Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Path.Combine("saves", "worlds"));
            Directory.CreateDirectory(Path.Combine("saves", "characters"));
            File.WriteAllText(Path.Combine("saves", "worlds", world + ".txt"), worldKeys);
            // The world and the character share a name, so each world gets a matching character
            // save.
            File.WriteAllText(Path.Combine("saves", "characters", world + ".txt"), customData.Replace("{uid}", world.GetStableHashCode().ToString()));
            Open(world, world);
        }

        [Fact]
        public void SpawnLoadsTheUnionOfTheSavedMaskAndTheWorldsDefeatedBosses()
        {
            OpenSaved("defeated_gdking", SaveKey + "_{uid}=1");
            // The saved mask 1 gives Meadows and defeated_gdking adds the Black Forest, so both
            // count: level 2.
            Assert.Contains("Threat level 2/8 - feared in: Meadows, Black Forest", Run("threat"));
        }

        [Theory]
        [InlineData("PerWorld", SaveKey + "_{uid}=1", 1)]
        [InlineData("PerWorld", SaveKey + "=1", 0)]
        [InlineData("PerCharacter", SaveKey + "=9", 2)]
        [InlineData("PerCharacter", SaveKey + "_{uid}=1", 0)]
        [InlineData("PerWorld", SaveKey + "_{uid}=lots", 0)]
        [InlineData("PerWorld", SaveKey + "_{uid}=257", 1)]
        public void TheSaveKeyFollowsTheScopeTextThatDoesNotParseAndBitsWithoutABossDoNotCount(string scope, string customData, int level)
        {
            Set("Progress", "ThreatScope", Enum.Parse<ThreatScope>(scope));
            OpenSaved("", customData);
            Assert.Contains("Threat level " + level + "/8", Run("threat"));
        }

        [Fact]
        public void ABossKeyNewToTheWorldRaisesTheLevelWithAMessage()
        {
            // The first wait comes before the key is set, so defeated_eikthyr is new relative to
            // what the world held at spawn.
            string output = Run("wait 1.1", "setkey defeated_eikthyr", "wait 1.1", "threat");
            Assert.Contains("[Center] The Meadows fears you", output);
            Assert.Contains("Threat level 1/8 - feared in: Meadows", output);
        }

        [Fact]
        public void KeysThereAtSpawnOrSetWhileDeadAddNothingAndARespawnTakesAFreshSnapshot()
        {
            // With this check off, the saved world's defeated_eikthyr does not count at spawn, so
            // only keys set afterwards can raise the level.
            Set("Progress", "CheckDefeatedBosses", false);
            OpenSaved("defeated_eikthyr", "");
            // defeated_gdking is set while the player is dead and must add nothing; after the
            // respawn, defeated_bonemass is new and adds the Swamp.
            string output = Run("wait 1.1", "die", "setkey defeated_gdking", "wait 1.1", "respawn", "wait 1.1",
                "setkey defeated_bonemass", "wait 1.1", "threat");
            Assert.DoesNotContain("Meadows fears", output);
            Assert.DoesNotContain("Black Forest fears", output);
            Assert.Contains("[Center] The Swamp fears you", output);
            Assert.Contains("Threat level 1/8 - feared in: Swamp", output);
        }

        [Theory]
        [InlineData("{level}/{max} {biome} {boss}\\nok", "x", true, "meadows", "[TopLeft] 1/8 Meadows Eikthyr\nok")]
        [InlineData("", "x", true, "meadows", null)]
        [InlineData("up", "x", false, "meadows", null)]
        [InlineData("up", "Level {level}\\nAll", true, "all", "[TopLeft] Level 8\nAll")]
        [InlineData("{biome} up", "", true, "all", "[TopLeft] Deep North up")]
        public void TheMessageFollowsItsSettingsTemplatesAndPlaceholders(string levelUp, string max, bool show, string biomes, string message)
        {
            Set("Messages", "LevelUpMessage", levelUp);
            Set("Messages", "MaxLevelMessage", max);
            Set("Messages", "ShowMessages", show);
            Set("Messages", "MessageLocation", MessageHud.MessageType.TopLeft);
            string[] add = biomes == "all"
                ? new[] { "Meadows", "BlackForest", "Swamp", "Mountain", "Plains", "Mistlands", "AshLands", "DeepNorth" }
                : new[] { biomes };
            string output = "";
            foreach (string biome in add)
            {
                // Only the output of the last addition is kept, so with "all" the checks apply to
                // the eighth biome, which reaches the maximum level.
                output = Run("threat add " + biome);
            }
            if (message == null)
            {
                Assert.DoesNotContain("[TopLeft]", output);
            }
            else
            {
                // The message must be the first thing printed by that command.
                Assert.StartsWith(message + Environment.NewLine, output);
            }
        }

        [Fact]
        public void TheThreatCommandShowsAndEditsTheLevelAsACheat()
        {
            // Terminal.m_cheat is shared by every test; with it off, the command prints no level
            // at all. This test leaves it on.
            Terminal.m_cheat = false;
            Assert.DoesNotContain("Threat level", Run("threat"));
            Terminal.m_cheat = true;
            Assert.Contains("Threat level 0/8 - feared in: none", Run("threat"));
            // Biome names are matched in any case.
            Assert.Contains("Threat level 1/8 - feared in: Meadows", Run("threat add MEADOWS"));
            Assert.Contains("Unknown biome: Narnia", Run("threat add Narnia"));
            Assert.Contains("No boss is tied to Ocean", Run("threat add Ocean"));
            Assert.Contains("Threat level 8/8", Run("threat all"));
            Assert.Contains("Threat level 0/8 - feared in: none", Run("threat reset"));
            // The ignore list shows the creatures whose toggles default to off.
            Assert.Contains("Creatures that ignore threat: Eikthyr, Lox, Troll, gd_king", Run("threat creatures"));
        }
    }
}
