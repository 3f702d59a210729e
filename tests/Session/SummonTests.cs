/*
 * Covers the staff summon from cast to active companion: what it costs, when it is refused, the
 * refund when the arrival fails, and which input may start it. The constructor recalls all
 * companions and clears output, so every test starts with free slots and the staff ready.
 */
using System.Linq;
using TrollCompanion.Core;
using TrollCompanion.Gameplay;
using UnityEngine;
using Xunit;

namespace TrollCompanion.Tests
{
    [Collection("Game")]
    public sealed class SummonTests
    {
        private readonly GameFixture game;
        private Player Player => game.Session.Player;

        public SummonTests(GameFixture game)
        {
            this.game = game;
            game.RecallAll();
            game.ClearOutput();
        }

        [Fact]
        public void StaffSummonChargesTheCostAndBringsAnAuthorizedCompanion()
        {
            // Eitr and health are captured before the attack, because a summon must take exactly
            // 40 Eitr and 5 health.
            float eitr = Player.GetEitr(), health = Player.GetHealth();
            game.Session.Run("aim 10 32 0");
            game.Session.Run("attack");
            // 1.2 seconds in, an arrival effect must be active. The companion exists only after
            // the further three-second step.
            game.Session.Step(1.2f);
            Assert.Contains(Resources.FindObjectsOfTypeAll<CompanionArrivalEffect>(), e => e.gameObject.activeInHierarchy);
            game.Session.Step(3f);
            Assert.Contains("[HUD] Troll companion 1 summoned.", game.Output);
            Assert.Equal(eitr - 40f, Player.GetEitr());
            Assert.Equal(health - 5f, Player.GetHealth());
            CompanionAgent companion = game.Session.Companion("1");
            Assert.True(companion.Authorized);
            Assert.Equal(CompanionOrder.Follow, companion.Order);
            // A new companion starts at full health (1200 of 1200), set to Follow and authorized,
            // and its roster slot 0 is Active.
            Assert.Equal(1200f, companion.Character.GetMaxHealth());
            Assert.Equal(1200f, companion.Character.GetHealth());
            Assert.Equal(CompanionState.Active, game.Session.Roster().Single(r => r.Slot == 0).State);
        }

        [Fact]
        public void FullSlotsAndWaterRefuseTheSummonWithoutCost()
        {
            // Two summons fill the capacity at base skill. The third must be refused with the
            // slots message and must not take any Eitr.
            game.Summon("10 32 0");
            game.Summon("10 32 10");
            float eitr = Player.GetEitr();
            game.Summon("-10 32 0");
            Assert.Contains("[HUD] All companion slots are active, being recalled or recovering.", game.Output);
            Assert.Equal(eitr, Player.GetEitr());
            game.RecallAll();
            eitr = Player.GetEitr();
            // The player is moved so that the target is in or near water. They are moved back
            // afterwards so that later tests start from the usual spot.
            game.Session.Run("move 38 32 0");
            game.Summon("50 27 0");
            Assert.Contains("The summon location is in water or too close to the water surface.", game.Output);
            game.Session.Run("move 0 32 0");
            Assert.Equal(eitr, Player.GetEitr());
        }

        [Fact]
        public void GroundBlockedDuringTheArrivalRefundsTheCost()
        {
            float eitr = Player.GetEitr();
            game.Session.Run("aim 10 32 0");
            game.Session.Run("attack");
            // After 0.4 seconds the cost has already been taken. A wall spawned on the target then
            // blocks the arrival, and both costs must be refunded with no record left Active.
            game.Session.Step(0.4f);
            Assert.Equal(eitr - 40f, Player.GetEitr());
            game.Session.Run("spawn Wall 10 32 0");
            game.Session.Step(3f);
            Assert.Contains("Refunded: 40 Eitr, 5 health.", game.Output);
            Assert.Equal(eitr, Player.GetEitr());
            Assert.DoesNotContain(game.Session.Roster(), r => r.State == CompanionState.Active);
        }

        [Fact]
        public void StaffKeysNeedTheStaffAndNoOpenScreenAndSecondaryAttackNeverStarts()
        {
            float eitr = Player.GetEitr();
            game.Session.Run("aim 10 32 0");
            // With the inventory open, the attack and H are both ignored. A secondary attack and
            // an attack with no staff are then tried. After two seconds there must be no attack in
            // progress, no Eitr taken and no HUD message.
            game.Session.Run("ui inventory on");
            game.Session.Run("attack");
            game.Session.Run("press H");
            game.Session.Run("ui inventory off");
            game.Session.Run("attack secondary");
            game.Session.Run("equip none");
            game.Session.Run("attack");
            game.Session.Run("equip TrollStaff");
            game.Session.Step(2f);
            Assert.False(Player.InAttack());
            Assert.Equal(eitr, Player.GetEitr());
            Assert.DoesNotContain("[HUD]", game.Output);
        }
    }
}
