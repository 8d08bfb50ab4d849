/*
 * Makes monsters run from players whose threat level covers the monster's current biome, by
 * replacing MonsterAI.UpdateAI with a flee call while a per-monster fear timer runs. The prefix
 * keeps cached state per monster in a weak table and rechecks nearby players at most every 0.25 s.
 * It withholds fear from the player who provoked the monster, from monsters with recent fear
 * immunity, and from monsters with a same-faction ally close by. A damage postfix calls
 * OnAttacked, which writes provocation and immunity timestamps onto the monster's ZDO and clears
 * the cached fear so the next prefix call re-evaluates at once. Both paths act only on the owning
 * host.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace PlayerThreatLevel
{
    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    internal static class MonsterFearPatch
    {
        /// <summary>
        /// NextCheck and AfraidUntil are Time.time values, ScaredOf is the player being fled from,
        /// and the three component fields are filled on the first prefix call for the monster.
        /// </summary>
        private class State
        {
            public float NextCheck;
            public float AfraidUntil;
            public Player ScaredOf;
            public Character Char;
            public ZNetView NView;
            public string PrefabName;
        }

        // Weak keys: the entry goes when the monster's GameObject is destroyed.
        private static readonly ConditionalWeakTable<MonsterAI, State> States = new();

        // Who provoked this individual monster, and since when.
        private static readonly int ProvokedByKey = "ThreatLevel_ProvokedBy".GetStableHashCode();
        /// <summary>
        /// Both "until" keys hold DateTime ticks from NowTicks, so they are compared against that
        /// clock, never against Time.time.
        /// </summary>
        private static readonly int ProvokedUntilKey = "ThreatLevel_ProvokedUntil".GetStableHashCode();
        private static readonly int FearlessUntilKey = "ThreatLevel_FearlessUntil".GetStableHashCode();

        /// <summary>
        /// Bound once when the class loads; a null Flee makes the prefix fall through to vanilla AI
        /// for every monster, while a null SetAlerted only skips the alert.
        /// </summary>
        private static readonly Func<BaseAI, float, Vector3, bool> Flee = MakeFlee();
        private static readonly Action<BaseAI, bool> SetAlerted = MakeSetAlerted();

        private static long NowTicks()
        {
            // ZNet time is used when a ZNet instance exists, otherwise UTC wall-clock ticks; both
            // are in ticks, so stored values compare with either.
            return ZNet.instance == null ? DateTime.UtcNow.Ticks : ZNet.instance.GetTime().Ticks;
        }

        /// <summary>
        /// Example: 2.5 seconds becomes 25,000,000 ticks at 10,000,000 ticks per second; any
        /// fraction of a tick is truncated.
        /// </summary>
        private static long SecondsToTicks(float seconds) => (long)(seconds * TimeSpan.TicksPerSecond);

        // Runs on the owning host. Stamps the monster's ZDO so its whole pack knows.
        internal static void OnAttacked(MonsterAI ai, Player attacker)
        {
            var nview = ai.GetComponent<ZNetView>();
            // Only the owner writes the ZDO; other peers return without touching the ZDO or the
            // cache.
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;

            var zdo = nview.GetZDO();
            long now = NowTicks();
            bool stamped = false;

            if (PlayerThreatLevel.HostileIfAttacked)
            {
                float duration = PlayerThreatLevel.HostileDuration;
                zdo.Set(ProvokedByKey, attacker.GetPlayerID());
                // A duration of zero or less means the provocation never expires, stored as
                // long.MaxValue.
                zdo.Set(ProvokedUntilKey, duration <= 0f ? long.MaxValue : now + SecondsToTicks(duration));
                stamped = true;
            }

            float courage = PlayerThreatLevel.FearImmunityAfterAttack;
            if (courage > 0f)
            {
                long until = now + SecondsToTicks(courage);
                // Immunity is only ever extended: if it already runs to T+30s and a hit at T+5s
                // with courage 10 gives T+15s, the stored T+30s stays.
                if (until > zdo.GetLong(FearlessUntilKey, 0L)) zdo.Set(FearlessUntilKey, until);
                stamped = true;
            }

            // With both options off nothing was written, so the cached fear is left running.
            if (!stamped) return;

            // Called from Harmony's OnDamaged postfix on the owner, so a same-frame FindScaryPlayer re-reads the fresh values.
            var st = States.GetOrCreateValue(ai);
            // Zeroing NextCheck makes the next prefix call run the full check instead of waiting
            // out the 0.25 s throttle.
            st.AfraidUntil = 0f;
            st.ScaredOf = null;
            st.NextCheck = 0f;
        }

        /// <summary>
        /// True while the cached state has the monster fleeing from this player.
        /// </summary>
        internal static bool IsFleeingFrom(MonsterAI ai, Player player)
        {
            // Reads only the cache, so the answer can lag the ZDO by up to one check; a monster
            // with no cache entry yet gives false.
            State st;
            return ai != null && player != null && States.TryGetValue(ai, out st)
                && st.ScaredOf == player && Time.time < st.AfraidUntil;
        }

        private static Func<BaseAI, float, Vector3, bool> MakeFlee()
        {
            try
            {
                var m = typeof(BaseAI).GetMethod("Flee",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                    null, new[] { typeof(float), typeof(Vector3) }, null);
                // If no matching method exists, m is null and CreateDelegate throws, which the
                // catch turns into a null delegate; the delegate takes the BaseAI instance as its
                // first argument.
                return (Func<BaseAI, float, Vector3, bool>)Delegate.CreateDelegate(typeof(Func<BaseAI, float, Vector3, bool>), m);
            }
            catch (Exception e)
            {
                PlayerThreatLevel.Log.LogError($"Could not bind BaseAI.Flee - fear disabled: {e.Message}");
                return null;
            }
        }

        private static Action<BaseAI, bool> MakeSetAlerted()
        {
            try
            {
                var m = typeof(BaseAI).GetMethod("SetAlerted",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                    null, new[] { typeof(bool) }, null);
                return (Action<BaseAI, bool>)Delegate.CreateDelegate(typeof(Action<BaseAI, bool>), m);
            }
            catch (Exception e)
            {
                PlayerThreatLevel.Log.LogWarning($"Could not bind BaseAI.SetAlerted - no exclamation mark on fleeing monsters: {e.Message}");
                return null;
            }
        }

        /// <summary>
        /// Any living non-player character of the same faction counts, except self. Squared
        /// distances avoid a square root: radius 10 compares against 100.
        /// </summary>
        private static bool HasAlliesNearby(Character self, float radius)
        {
            if (radius <= 0f) return false;
            Vector3 pos = self.transform.position;
            float r2 = radius * radius;
            Character.Faction faction = self.GetFaction();
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c == self || c is Player || c.IsDead()) continue;
                if (c.GetFaction() != faction) continue;
                if ((c.transform.position - pos).sqrMagnitude <= r2) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the nearest living player with threat level one or more who is inside their
        /// level-scaled radius and whose mask includes the biome at pos, or null if none qualifies.
        /// </summary>
        private static Player FindScaryPlayer(Vector3 pos, long ignoredPlayerId)
        {
            // Only computed once we know there's a candidate
            Heightmap.Biome biome = Heightmap.Biome.None;
            bool biomeKnown = false;
            Player best = null;
            float bestDist = float.MaxValue;

            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p.IsDead()) continue;
                if (ignoredPlayerId != 0 && p.GetPlayerID() == ignoredPlayerId) continue;

                int mask = Threat.GetMask(p);
                int level = Threat.Level(mask);
                if (level <= 0) continue;

                // Example with base 10 and 5 per level: level 3 gives 10 + 5 × 2 = 20.
                float radius = PlayerThreatLevel.BaseFearRadius + PlayerThreatLevel.FearRadiusPerLevel * (level - 1);
                float dist = Vector3.Distance(pos, p.transform.position);
                // Using >= means that on an exact distance tie the first player found is kept.
                if (dist > radius || dist >= bestDist) continue;

                // The biome lookup runs at most once per call, and only after some player has
                // passed the distance checks.
                if (!biomeKnown)
                {
                    biome = Heightmap.FindBiome(pos);
                    biomeKnown = true;
                }
                // Biome values are tested as bits of the player's mask, so a player frightens only
                // in biomes their mask includes.
                if ((mask & (int)biome) == 0) continue;

                best = p;
                bestDist = dist;
            }
            return best;
        }

        /// <summary>
        /// Returning false skips UpdateAI and reports true through __result; returning true runs
        /// the vanilla AI.
        /// </summary>
        private static bool Prefix(MonsterAI __instance, float dt, ref bool __result)
        {
            if (Flee == null) return true;

            var st = States.GetOrCreateValue(__instance);
            if (st.Char == null)
            {
                st.Char = __instance.GetComponent<Character>();
                st.NView = __instance.GetComponent<ZNetView>();
                st.PrefabName = Utils.GetPrefabName(__instance.gameObject);
            }
            // Non-owners run the vanilla AI; fear is decided only where the monster is simulated.
            if (st.Char == null || st.NView == null || !st.NView.IsValid() || !st.NView.IsOwner()) return true;
            if (st.Char.IsDead() || st.Char.IsTamed()) return true;
            if (PlayerThreatLevel.BossesImmune && st.Char.IsBoss()) return true;
            if (PlayerThreatLevel.StarredImmune && st.Char.GetLevel() >= 2) return true;
            if (PlayerThreatLevel.DungeonImmune && st.Char.InInterior()) return true;
            if (!PlayerThreatLevel.IsCreatureEnabled(st.PrefabName)) return true;

            float now = Time.time;
            if (now >= st.NextCheck)
            {
                // At most one fear evaluation every 0.25 s per monster; between checks the cached
                // decision drives fleeing.
                st.NextCheck = now + 0.25f;

                var zdo = st.NView.GetZDO();
                long nowTicks = NowTicks();
                // Active immunity cancels any running fear at once, even mid-flight.
                if (zdo.GetLong(FearlessUntilKey, 0L) > nowTicks)
                {
                    st.AfraidUntil = 0f;
                    st.ScaredOf = null;
                }
                else
                {
                    // A monster is never scared of the player who provoked it
                    long ignored = zdo.GetLong(ProvokedUntilKey, 0L) > nowTicks ? zdo.GetLong(ProvokedByKey, 0L) : 0L;

                    // Inertia: a monster run off its feet keeps running for a beat even once the player steps out of range.
                    bool commitment = now < st.AfraidUntil;

                    // The provoker is excluded only while ProvokedUntil is in the future; after
                    // that, ignored is 0 and the same player can frighten the monster again.
                    Player scary = FindScaryPlayer(st.Char.transform.position, ignored);
                    // With OnlyWhenHostile, a new fear needs the monster to already have a target
                    // or be alerted; fear that is still running is not cancelled by this test.
                    if (scary != null && !commitment && PlayerThreatLevel.OnlyWhenHostile
                        && __instance.GetTargetCreature() == null && !__instance.IsAlerted())
                    {
                        scary = null;
                    }

                    // A nearby ally cancels even a running fear. If the timer is still running but
                    // no player qualifies, nothing changes, so the monster keeps fleeing the
                    // previous player until AfraidUntil passes.
                    if (scary != null || commitment)
                    {
                        if (HasAlliesNearby(st.Char, PlayerThreatLevel.AllyCourageRadius))
                        {
                            st.AfraidUntil = 0f;
                            st.ScaredOf = null;
                        }
                        else if (scary != null)
                        {
                            // Keep the latest player for the run-off
                            st.ScaredOf = scary;
                            // Each check that still finds a player pushes the deadline forward, so
                            // fear lasts FearDuration past the last check that found one.
                            st.AfraidUntil = now + PlayerThreatLevel.FearDuration;
                        }
                    }
                }
            }

            if (now < st.AfraidUntil && st.ScaredOf != null)
            {
                // The monster is re-alerted on every frame it flees.
                if (SetAlerted != null && PlayerThreatLevel.AlertWhenFleeing)
                    SetAlerted(__instance, true);

                // The player's position is read every frame, so the flight direction tracks a
                // moving player.
                Flee(__instance, dt, st.ScaredOf.transform.position);
                __result = true;
                return false; // Skip the original UpdateAI entirely while afraid
            }

            return true; // Not afraid - run the vanilla AI
        }
    }

    [HarmonyPatch(typeof(MonsterAI), "OnDamaged")]
    internal static class MonsterDamagedPatch
    {
        private static void Postfix(MonsterAI __instance, Character attacker)
        {
            Player player = attacker as Player;
            // Damage from non-player attackers, or with no attacker, leaves provocation and
            // immunity untouched.
            if (player == null) return;
            MonsterFearPatch.OnAttacked(__instance, player);
        }
    }
}
