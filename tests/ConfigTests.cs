/*
 * Checks how the plugin's settings reach the config file, how edits to that file are picked up
 * while the host runs, and how shared settings follow a server. The tests read and rewrite the
 * real config file at Config.ConfigFilePath, so one test's edits stay visible to the next unless
 * it puts them back. The reload test relies on wall-clock sleeps between file edits and host
 * commands. The sync test starts a separate example process in a fresh temporary folder, so it
 * never touches this host's config.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx.Configuration;
using Xunit;

namespace PlayerThreatLevel.Tests
{
    /// <summary>
    /// Jobs 1, 2 and 10: the settings bound at load, the config file reloaded while the game runs,
    /// and settings synced from a server.
    /// </summary>
    public sealed class ConfigTests : HostTest
    {
        public ConfigTests(HostFixture fixture) : base(fixture)
        {
        }

        [Fact]
        public void AwakeBindsEverySectionIntoTheConfigFileAndPatchesTheGame()
        {
            // The file is read before any command runs, so the sections and the default lock value
            // must already have been written when the host loaded.
            string file = File.ReadAllText(Config.ConfigFilePath);
            Assert.EndsWith(Path.Combine("BepInEx", "config", "com.drabevex.playerthreatlevel.cfg"), Config.ConfigFilePath);
            foreach (string section in new[] { "[General]", "[Fear]", "[Progress]", "[Messages]", "[Creatures]" })
            {
                Assert.Contains(section, file);
            }
            Assert.Contains("Lock Configuration = True", file);
            Assert.Contains("Threat level 0/8", Run("threat"));
        }

        /// <summary>
        /// Rewrites the first matching "key = value" line in place, so "BaseFearRadius = 30"
        /// becomes "BaseFearRadius = 31"; a key that is missing leaves the file unchanged.
        /// </summary>
        private static void Edit(string key, string value)
        {
            string text = File.ReadAllText(Config.ConfigFilePath);
            File.WriteAllText(Config.ConfigFilePath, Regex.Replace(text, "(?m)^" + key + " = .*$", key + " = " + value));
        }

        /// <summary>
        /// Counts the reload notices the host printed during one Run call.
        /// </summary>
        private static int Reloads(string output)
        {
            return Regex.Matches(output, "Config reloaded.").Count;
        }

        [Fact]
        public void ABurstOfEditsIsReloadedOnceWhenQuietAndTheReloadsOwnWritesAreIgnored()
        {
            // Let any reload still pending from earlier saves happen, and its ignore window pass.
            Thread.Sleep(700);
            // Running a short wait between the two sleeps lets a pending reload fire inside the
            // host, so its notice lands here and not in the assertions below.
            Run("wait 0.1");
            Thread.Sleep(2100);
            // Binding an existing section and key returns the live entry, so radius follows
            // reloads; the default of 0 is unused while the file already holds a value.
            ConfigEntry<float> radius = Config.Bind("Fear", "BaseFearRadius", 0f, "");
            float old = radius.Value;
            try
            {
                // Three edits land 100 ms apart, writing 31, 32 and 33, and none of them may
                // trigger a reload yet, because the file has not been quiet long enough.
                for (int i = 1; i <= 3; i++)
                {
                    Edit("BaseFearRadius", (30 + i).ToString());
                    Thread.Sleep(100);
                    Assert.Equal(0, Reloads(Run("wait 0.1")));
                }
                Thread.Sleep(700);
                // After 700 ms of quiet the burst must give exactly one reload, and it must carry
                // the last edit, 33.
                Assert.Equal(1, Reloads(Run("wait 0.1", "wait 0.1")));
                Assert.Equal(33f, radius.Value);

                // Setting the value from inside the process also writes the file, and the test
                // expects that write to cause no reload.
                radius.Value = old;
                Thread.Sleep(700);
                Assert.Equal(0, Reloads(Run("wait 0.1")));
            }
            finally
            {
                // Restores the radius even when an assertion fails, so later tests see the
                // original setting.
                radius.Value = old;
            }
        }

        [Fact]
        public void WithoutConditionalConfigSyncTheLibraryIsNeverLoaded()
        {
            // The line must end right after "none", so no "(settings synced from server)" suffix
            // may follow when the sync library is absent.
            Assert.Matches("Threat level 0/8 - feared in: none\r?\n", Run("threat"));
            // The host runs inside the test process, so inspecting this AppDomain shows whether
            // the optional assembly was ever loaded.
            Assert.DoesNotContain(AppDomain.CurrentDomain.GetAssemblies(), a => a.GetName().Name == "ConditionalConfigSync");
        }

        [Fact]
        public void WithConditionalConfigSyncSharedSettingsComeFromTheServerAndPersonalOnesStayLocal()
        {
            string folder = Path.Combine(Path.GetTempPath(), "ptl-sync-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // The server unlocks the configuration, switches Greyling off and turns messages off.
            File.WriteAllText(Path.Combine(folder, "server.cfg"),
                "[General]\nLock Configuration = false\n[Creatures]\nGreyling = false\n[Messages]\nShowMessages = false\n");
            ProcessStartInfo start = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "example.dll"), "--prefabs", HostFixture.Prefabs, "--server-config", "server.cfg" })
            {
                start.ArgumentList.Add(arg);
            }
            using (Process example = Process.Start(start))
            {
                // Closing stdin after the commands lets the example reach end of input, and
                // reading all output before WaitForExit keeps a full pipe from stalling the child.
                example.StandardInput.Write("devcommands\nthreat add meadows\nthreat creatures\nquit\n");
                example.StandardInput.Close();
                string output = example.StandardOutput.ReadToEnd();
                example.WaitForExit();

                // The Meadows message still appears even though the server set ShowMessages to
                // false, so that setting is applied locally, while Greyling joins the ignore list
                // because of the server.
                Assert.Contains("Threat level 1/8 - feared in: Meadows (settings synced from server)", output);
                Assert.Contains("[Center] The Meadows fears you", output);
                Assert.Matches("Creatures that ignore threat: .*Greyling", output);
            }
            // The example writes its config under its working directory, which is the temporary
            // folder.
            string config = File.ReadAllText(Path.Combine(folder, "BepInEx", "config", "com.drabevex.playerthreatlevel.cfg"));
            Assert.Contains("Lock Configuration = False", config);
            Assert.Contains("ShowMessages = True", config);
        }
    }
}
