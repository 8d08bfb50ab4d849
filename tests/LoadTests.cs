using System.IO;
using Xunit;

namespace PlayerThreatLevel.Tests
{
    public sealed class LoadTests : HostTest
    {
        public LoadTests(HostFixture fixture) : base(fixture)
        {
        }

        [Fact]
        public void AwakeBindsEverySectionIntoTheConfigFileAndPatchesTheGame()
        {
            string file = File.ReadAllText(Config.ConfigFilePath);
            Assert.EndsWith(Path.Combine("BepInEx", "config", "com.drabevex.playerthreatlevel.cfg"), Config.ConfigFilePath);
            foreach (string section in new[] { "[General]", "[Fear]", "[Progress]", "[Messages]", "[Creatures]" })
            {
                Assert.Contains(section, file);
            }
            Assert.Contains("Lock Configuration = True", file);
            Assert.Contains("Threat level 0/8", Run("threat"));
        }
    }
}
