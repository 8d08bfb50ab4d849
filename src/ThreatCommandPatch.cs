/*
 * Registers a "threat" console command whenever the terminal initialises. It lets the local player
 * clear, fill or extend their threat mask, or list creatures excluded from threat, and otherwise
 * ends by printing their level and feared biomes.
 */
using System;
using HarmonyLib;

namespace PlayerThreatLevel
{
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
    internal static class ThreatCommandPatch
    {
        private static void Postfix()
        {
            new Terminal.ConsoleCommand("threat",
                "threat [reset | all | add <biome> | creatures] - view or edit your threat level",
                args =>
                {
                    var player = Player.m_localPlayer;
                    if (player == null) { args.Context.AddString("No local player."); return; }

                    // Unrecognised arguments, or "add" with no biome name, fall through to the
                    // summary without a message.
                    if (args.Length >= 2)
                    {
                        string arg = args[1].ToLowerInvariant();
                        // Setting the mask to 0 clears every biome, giving threat level 0.
                        if (arg == "reset") Threat.SetMask(player, 0);
                        else if (arg == "creatures")
                        {
                            // This listing returns early, so the "creatures" option prints no
                            // summary.
                            string names = string.Join(", ", PlayerThreatLevel.DisabledCreatures());
                            args.Context.AddString("Creatures that ignore threat: " + (names.Length == 0 ? "none" : names));
                            return;
                        }
                        else if (arg == "all")
                            foreach (BossInfo info in PlayerThreatLevel.Bosses.Values) Threat.AddBiome(player, info, false);
                        else if (arg == "add" && args.Length >= 3)
                        {
                            Heightmap.Biome biome;
                            // Parsing ignores case; names that match no biome land in the catch
                            // and end the command without a summary.
                            try { biome = (Heightmap.Biome)Enum.Parse(typeof(Heightmap.Biome), args[2], true); }
                            catch { args.Context.AddString("Unknown biome: " + args[2]); return; }
                            var info = Threat.InfoFor(biome);
                            // A parsed biome with no boss entry is reported, and the summary is
                            // still printed.
                            if (info == null) args.Context.AddString("No boss is tied to " + args[2]);
                            else Threat.AddBiome(player, info, true);
                        }
                    }
                    int mask = Threat.GetMask(player);
                    string note = PlayerThreatLevel.IsSyncedFromServer() ? " (settings synced from server)" : "";
                    // Example: with two bits set and eight bosses configured, the line reads
                    // "Threat level 2/8", assuming Level counts the set bits.
                    args.Context.AddString($"Threat level {Threat.Level(mask)}/{PlayerThreatLevel.Bosses.Count} - feared in: {Threat.BiomeList(mask)}{note}");
                },
                true);
        }
    }
}
