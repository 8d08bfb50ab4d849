/*
 * Checks when monsters run from a feared player and when they do not: bosses, tamed or calm
 * monsters, monsters owned by another peer, hits, hostility timers and the marks shown over
 * fleeing monsters. The constructor makes Meadows feared before every test, so each case starts at
 * level 1. Most checks compare a monster's distance from the player before and after a timed wait.
 */
using Xunit;

namespace PlayerThreatLevel.Tests
{
    /// <summary>
    /// Jobs 7, 8 and 11: monsters flee from a feared player, fight back once hit, and show a
    /// yellow mark while they flee.
    /// </summary>
    public sealed class FearTests : HostTest
    {
        public FearTests(HostFixture fixture) : base(fixture)
        {
            Run("threat add meadows");
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void AMonsterFleesAlertedFromAPlayerWhoBeatItsBiomesBoss(bool onlyWhenHostile)
        {
            // Without OnlyWhenHostile it flees before its own AI has seen anyone, so only fleeing
            // alerts it.
            Set("Fear", "OnlyWhenHostile", onlyWhenHostile);
            // Greyling belongs to Meadows, which the constructor already made feared.
            Assert.True(Flees("Greyling 8"));
            Assert.True(Creature("Greyling").GetComponent<MonsterAI>().IsAlerted());
        }

        [Theory]
        [InlineData("Greyling", "spawn Greyling 8 2")]
        [InlineData("Eikthyr", "spawn Eikthyr 8")]
        [InlineData("Greyling", "goto 0 0 5000", "spawn Greyling 8")]
        [InlineData("Greyling", "goto 1500 0", "spawn Greyling 8")]
        [InlineData("Greyling", "spawn Greyling 8", "tame Greyling")]
        [InlineData("Greyling", "spawn Greydwarf 9", "spawn Greyling 8")]
        [InlineData("Neck", "spawn Neck 8")]
        public void StarredBossesDungeonsOtherBiomesTamedAlliedAndCalmMonstersStay(string creature, params string[] setup)
        {
            // The cases cover each exception in turn: a starred spawn, a boss, a far-off position,
            // another biome, a tamed monster, one near an ally, and a calm creature.
            Run(setup);
            float before = Distance(creature);
            Run("wait 1");
            // Staying means the monster never moves away from the player; it may hold its ground
            // or come closer.
            Assert.True(Distance(creature) <= before);
        }

        [Theory]
        [InlineData("threat add meadows", false)]
        [InlineData("threat add blackforest", true)]
        public void TheRadiusGrowsWithEachLevel(string add, bool fled)
        {
            Set("Fear", "OnlyWhenHostile", false);
            // Adding Meadows again keeps the level at 1, so a Greyling 15 away is out of reach;
            // adding the Black Forest gives level 2, and the larger radius now reaches it.
            Run(add);
            Assert.Equal(fled, Flees("Greyling 15"));
        }

        [Theory]
        [InlineData(6f, "", true)]
        [InlineData(0.3f, "", false)]
        [InlineData(6f, "spawn Greydwarf 41", false)]
        public void AMonsterKeepsRunningForFearDurationOutOfRangeUnlessAnAllyComes(float duration, string ally, bool running)
        {
            Set("Fear", "FearDuration", duration);
            // The player moves away after one second of fleeing, so any further running comes from
            // the FearDuration timer and not from being in range; the ally, when given, is spawned
            // after that move.
            Run("spawn Greyling 8", "wait 1", "goto -30 0", ally);
            float before = Distance("Greyling");
            Run("wait 1.5");
            // Running means the distance kept growing during the next 1.5 seconds: a 6-second fear
            // still runs, a 0.3-second fear has run out, and a nearby ally stops it early.
            Assert.Equal(running, Distance("Greyling") > before);
        }

        [Fact]
        public void AMonsterOwnedByAnotherPeerRunsItsNormalAI()
        {
            Set("Fear", "OnlyWhenHostile", false);
            Run("spawn Greyling 8");
            // Handing the monster's ZDO to peer 2 leaves this client as a non-owner.
            Creature("Greyling").GetComponent<ZNetView>().GetZDO().SetOwner(2L);
            Run("wait 1");
            // Compared to three decimal places, so the monster must not have moved at all.
            Assert.Equal(8f, Distance("Greyling"), 3);
        }

        [Fact]
        public void AHitMonsterFightsBack()
        {
            // The wait lets the monster start fleeing before it is hit, so its later approach
            // shows it turned to fight.
            Run("spawn Greyling 8", "wait 1", "hit Greyling");
            float before = Distance("Greyling");
            Run("wait 1");
            Assert.True(Distance("Greyling") < before);
        }

        [Theory]
        [InlineData(true, 0f, 0f, 0f, false)]
        [InlineData(true, 1f, 0f, 0f, true)]
        [InlineData(false, 30f, 20f, 1f, false)]
        [InlineData(false, 30f, 1f, 1f, true)]
        public void HostilityAndFearImmunityAfterAHitLastTheirTime(bool hostile, float hostileSeconds, float firstImmunity, float secondImmunity, bool fleesLater)
        {
            Set("Fear", "HostileIfAttacked", hostile);
            Set("Fear", "HostileDuration", hostileSeconds);
            Set("Fear", "FearImmunityAfterAttack", firstImmunity);
            // The first hit uses the first immunity length, and the second hit uses the second.
            Run("spawn Greyling 8", "wait 1", "hit Greyling");
            Set("Fear", "FearImmunityAfterAttack", secondImmunity);
            Run("hit Greyling", "wait 3");
            float before = Distance("Greyling");
            Run("wait 1");
            // With immunities of 20 and then 1 second it still does not flee after 3 seconds, so a
            // shorter later immunity does not cut an earlier longer one short; with 1 and 1 it
            // flees again.
            Assert.Equal(fleesLater, Distance("Greyling") > before);
        }

        [Fact]
        public void AMonsterFleeingFromYouShowsAYellowMarkAndARedOneOnceHit()
        {
            Run("spawn Greyling 8", "wait 1");
            Assert.Contains("mark yellow", Run("list"));
            Assert.Contains("mark red", Run("hit Greyling", "wait 1", "list"));
        }

        [Fact]
        public void WithYellowWhenAfraidOffTheMarkStaysRed()
        {
            Set("Fear", "YellowWhenAfraid", false);
            Assert.True(Flees("Greyling 8"));
            Assert.Contains("mark red", Run("list"));
        }
    }
}
