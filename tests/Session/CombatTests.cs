/*
 * Runs the plug-in inside the shared game session to check combat. It covers kill credit and star
 * gain, which targets a companion's hits leave untouched, damage scaling, the tc_authorized ZDO
 * flag, and death with its cooldown. Each test gets a fresh instance whose constructor recalls
 * everything, summons one companion as companion1 and clears the captured output. Assertions on
 * game.Output therefore only see that test's messages. Tests restore any setting they change,
 * because later tests share the session.
 */
using System.Linq;
using TrollCompanion.Core;
using TrollCompanion.Gameplay;
using UnityEngine;
using Xunit;

namespace TrollCompanion.Tests
{
    [Collection("Game")]
    public sealed class CombatTests
    {
        private readonly GameFixture game;

        public CombatTests(GameFixture game)
        {
            this.game = game;
            game.RecallAll();
            game.Summon("10 32 0");
            game.ClearOutput();
        }

        /// <summary>
        /// Companion 1 is the one the constructor summons. Spawn returns the label that hit
        /// commands and Status lines use.
        /// </summary>
        private CompanionAgent Companion => game.Session.Companion("1");
        private string Spawn(string prefab, float x, float z) => game.Session.Spawn(prefab, new Vector3(x, 32f, z));
        private Character Live(string label) => game.Session.Find(label).GetComponent<Character>();

        [Fact]
        public void KillsAreCreditedOncePerVictimToNearbyCompanionsAndGiveAStar()
        {
            // A second companion is summoned 10 units away so it stands near the kill and shares
            // it.
            game.Summon("10 32 10");
            CompanionAgent near = game.Session.Companion("2");
            float skill = game.Session.Player.GetSkillLevel(Skills.SkillType.BloodMagic);
            long kills = Companion.Kills, nearKills = near.Kills;
            string victim = Spawn("Brute", 0f, -20f);
            Character boar = Live(Spawn("Boar", 0f, -25f));
            Assert.True(CompanionAgent.IsEligibleEnemy(Companion.Character, Live(victim)));
            Assert.False(CompanionAgent.IsEligibleEnemy(Companion.Character, game.Session.Player));
            // The brute counts as an enemy, but the player, the boar and another companion do not.
            Assert.False(CompanionAgent.IsEligibleEnemy(Companion.Character, boar));
            Assert.False(CompanionAgent.IsEligibleEnemy(Companion.Character, near.Character));
            game.Session.Run("hit companion1 " + victim + " 500");
            game.Session.Step(1f);
            // The victim's label is gone from the status lines, so the 500 hit killed it.
            Assert.DoesNotContain(game.Session.Status(), line => line.StartsWith(victim + " "));
            Assert.Equal(kills + 1, Companion.Kills);
            Assert.Equal(nearKills + 1, near.Kills);
            // The credited kill raises the player's BloodMagic skill by 0.25.
            Assert.Equal(skill + 0.25f, game.Session.Player.GetSkillLevel(Skills.SkillType.BloodMagic));

            // The second companion is moved 60 units away with its AI off so it cannot walk back.
            // The following kills must then not be shared with it.
            near.transform.position = new Vector3(60f, 32f, 0f);
            near.GetComponent<MonsterAI>().enabled = false;
            game.Session.Step(0.1f);
            long farKills = near.Kills;
            // Brings the first companion's kill total to exactly 25, the count at which it gains
            // its first star.
            int starKills = 25 - (int)Companion.Kills;
            for (int i = 0; i < starKills; i++)
            {
                game.Session.Run("hit companion1 " + Spawn("Brute", 0f, -20f) + " 500");
            }
            float health = Companion.Character.GetHealth();
            game.Session.Step(1f);
            near.GetComponent<MonsterAI>().enabled = true;
            Assert.Equal(farKills, near.Kills);
            Assert.Contains("[HUD] Troll companion 1 gained a star!", game.Output);
            Assert.Equal(1, Companion.Stars);
            Assert.Equal(2, Companion.Character.GetLevel());
            Assert.Equal(2400f, Companion.Character.GetMaxHealth());
            // The star raises the level to 2 and max health to 2400, but current health stays as
            // it was.
            Assert.Equal(health, Companion.Character.GetHealth());
            Assert.Equal(25, game.Session.Roster().Single(r => r.Slot == 0).Kills);
        }

        [Fact]
        public void ProtectedTargetsAndOtherCompanionsTakeNoDamage()
        {
            game.Summon("10 32 10");
            string[] targets = { Spawn("Boar", 5f, 5f), Spawn("Wall", 0f, 10f), Spawn("Tree", 0f, -10f) };
            float player = game.Session.Player.GetHealth(), other = game.Session.Companion("2").Character.GetHealth();
            foreach (string target in targets.Concat(new[] { "player", "companion2" }))
                game.Session.Run("hit companion1 " + target + " 50");
            Assert.Equal(player, game.Session.Player.GetHealth());
            Assert.Equal(other, game.Session.Companion("2").Character.GetHealth());
            // The backreference requires current and max hp to be equal, so none of the three
            // targets lost health. The count check makes sure all three were found.
            Assert.All(game.Session.Status().Where(l => targets.Any(t => l.StartsWith(t + " "))), line => Assert.Matches(@"hp=(\d+)/\1 ", line));
            Assert.Equal(3, game.Session.Status().Count(l => targets.Any(t => l.StartsWith(t + " "))));
        }

        [Fact]
        public void ClubHitsScaleWithStarsPenetrateResistanceAndSpareBosses()
        {
            string golemLabel = Spawn("Golem", 12f, 0f), warlordLabel = Spawn("Warlord", -12f, 0f);
            Character golem = Live(golemLabel), warlord = Live(warlordLabel);
            game.Session.Run("hit companion1 " + golemLabel + " 100");
            game.Session.Run("hit companion1 " + warlordLabel + " 100");
            Assert.Equal(1000f - 87.5f, golem.GetHealth());
            Assert.Equal(2000f - 50f, warlord.GetHealth());
            ZNetScene.instance.Destroy(golem.gameObject);
            ZNetScene.instance.Destroy(warlord.gameObject);

            // The multiplier is read before the troll fight and compared with the star count: 2 at
            // zero stars, 3 otherwise.
            float factor = Companion.DamageMultiplier;
            Character troll = Live(Spawn("Troll", 6f, 0f));
            troll.GetComponent<MonsterAI>().enabled = false;
            game.Session.Step(0.1f);
            Assert.Equal(factor, Companion.Stars == 0 ? 2f : 3f);
            // Steps up to 200 frames of 0.02 s until the companion's first blow lands. That blow
            // is expected to take 70 times the multiplier.
            for (int frame = 0; frame < 200 && troll.GetHealth() == 600f; frame++) game.Session.Step(0.02f);
            Assert.Equal(600f - 70f * factor, troll.GetHealth());
            ZNetScene.instance.Destroy(troll.gameObject);
        }

        [Fact]
        public void AnUnauthorizedCompanionDealsAndTakesNoDamage()
        {
            string label = Spawn("Brute", 0f, -20f);
            Character brute = Live(label);
            // With the flag false, the companion's hit leaves the brute at 200, the player's hit
            // leaves the companion unchanged, and StartAttack refuses. The flag is set back at the
            // end because the session is shared.
            Companion.View.GetZDO().Set("tc_authorized", false);
            game.Session.Run("hit companion1 " + label + " 100");
            float health = Companion.Character.GetHealth();
            game.Session.Run("hit player companion1 100");
            Assert.Equal(200f, brute.GetHealth());
            Assert.Equal(health, Companion.Character.GetHealth());
            Assert.False(((Humanoid)Companion.Character).StartAttack(brute, false));
            Companion.View.GetZDO().Set("tc_authorized", true);
        }

        [Fact]
        public void ADeadCompanionRecoversAfterTheBloodMagicCooldownWithoutLoot()
        {
            // At skill 100 the announced cooldown is 5 seconds.
            game.Session.Run("skill 100");
            game.Session.Step(2.5f);
            game.Session.Run("hit " + Spawn("Brute", 0f, -20f) + " companion1 5000");
            game.Session.Step(0.5f);
            Assert.Contains("[HUD] A troll has fallen. Available again in 5 seconds.", game.Output);
            // No troll hide is among the loaded item drops, so the death dropped nothing.
            Assert.DoesNotContain(Resources.FindObjectsOfTypeAll<ItemDrop>(), item => item.name == "TrollHide(Clone)");
            CompanionRecord record = game.Session.Roster().Single(r => r.Slot == 0);
            Assert.Equal(CompanionState.Recovering, record.State);
            // Recovery is timed against the real clock, so WaitReal is used, and 5.5 s clears the
            // 5 s cooldown.
            game.WaitReal(5.5f);
            game.Summon("10 32 0");
            // Summoned health is 1200 times one plus the star count, with the stars taken by
            // integer division of kills by 25. For example, 25 kills give 2400.
            Assert.Equal(1200f * (1 + game.Session.Roster().Single(r => r.Slot == 0).Kills / 25), game.Session.Companion("1").Character.GetHealth());
            // Skill goes back to 0 for the other tests sharing the session.
            game.Session.Run("skill 0");
            game.Session.Step(2.5f);
        }
    }
}
