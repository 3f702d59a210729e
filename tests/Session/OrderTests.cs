/*
 * Drives companion orders in the shared session through keys and aim points. J at open ground
 * gives an advance order that turns into a hold near the point, J aimed at an enemy gives a focus
 * order, and H returns to following. Further tests cover following after a move and a portal, and
 * the health saved by recall and restored by the next summon. Another checks that an actuation
 * message with an older sequence number changes nothing on the companion's ZDO.
 */
using System;
using System.Linq;
using System.Reflection;
using TrollCompanion.Core;
using TrollCompanion.Gameplay;
using TrollCompanion.Runtime;
using UnityEngine;
using Xunit;

namespace TrollCompanion.Tests
{
    [Collection("Game")]
    public sealed class OrderTests
    {
        private readonly GameFixture game;

        public OrderTests(GameFixture game)
        {
            this.game = game;
            game.RecallAll();
            game.Summon("10 32 0");
            game.ClearOutput();
        }

        private CompanionAgent Companion => game.Session.Companion("1");
        /// <summary>
        /// The advance order's marker is expected while the advance runs and gone once it turns
        /// into a hold.
        /// </summary>
        private static bool Marker() => Resources.FindObjectsOfTypeAll<LineRenderer>().Any(r => r.name == "TrollCompanion_OrderMarker");
        /// <summary>
        /// Horizontal distance that ignores height, so placement checks compare ground positions
        /// only.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;

        [Fact]
        public void GroundOrderAdvancesAndHoldsAndFocusHoldsOnceTheTargetIsDead()
        {
            game.Session.Run("aim 0 32 30");
            game.Session.Run("press J");
            game.Session.Step(0.5f);
            Assert.Contains("[HUD] Advance and fight, then hold position.", game.Output);
            Assert.True(Marker());
            Assert.Equal(CompanionOrder.AttackMove, Companion.Order);
            game.Session.Step(12f);
            Assert.False(Marker());
            Assert.Equal(CompanionOrder.Hold, Companion.Order);
            // After 12 s the companion holds within 4 units of the ordered point.
            Assert.InRange(Flat(Companion.transform.position, new Vector3(0f, 32f, 30f)), 0f, 4f);

            game.Session.Run("spawn Brute 0 32 20");
            // Aiming one unit above the brute's spawn point makes J give a focus order instead of
            // a ground order.
            game.Session.Run("aim 0 33 20");
            game.Session.Run("press J");
            game.Session.Step(0.5f);
            Assert.Contains("[HUD] Attack the target, then hold position.", game.Output);
            Assert.Equal(CompanionOrder.FocusTarget, Companion.Order);
            game.Session.Step(10f);
            Assert.DoesNotContain(Character.GetAllCharacters(), c => c.m_name == "Brute");
            Assert.Equal(CompanionOrder.Hold, Companion.Order);
        }

        [Fact]
        public void FocusOnATargetThatLeavesTheCombatRadiusTurnsIntoHold()
        {
            game.Session.Run("spawn Brute 0 32 15");
            Character brute = Character.GetAllCharacters().Last(c => c.m_name == "Brute");
            game.Session.Run("aim 0 33 15");
            game.Session.Run("press J");
            game.Session.Step(0.5f);
            // The brute is moved 60 units away, and one second later the focus order has become a
            // hold.
            brute.transform.position = new Vector3(0f, 32f, 60f);
            game.Session.Step(1f);
            Assert.Equal(CompanionOrder.Hold, Companion.Order);
            ZNetScene.instance.Destroy(brute.gameObject);
        }

        [Fact]
        public void FollowCatchesUpAfterAMoveAndAPortalAndAnUnreachablePointEndsInHold()
        {
            // At height 45 the point cannot be reached, so after 20 s the companion gives up and
            // holds.
            game.Session.Run("aim 22 45 22");
            game.Session.Run("press J");
            game.Session.Step(20f);
            Assert.Contains("[HUD] The troll cannot reach its destination and is holding position.", game.Output);
            Assert.Equal(CompanionOrder.Hold, Companion.Order);
            game.Session.Run("press H");
            game.Session.Step(0.5f);
            Assert.Contains("[HUD] Companions are following again.", game.Output);
            Assert.Equal(CompanionOrder.Follow, Companion.Order);
            game.Session.Run("move 150 32 0");
            game.Session.Step(5f);
            // After the 150 unit move the companion is within 30 units of the player after 5 s,
            // and likewise after the portal.
            Assert.InRange(Flat(Companion.transform.position, game.Session.Player.transform.position), 0f, 30f);
            game.Session.Run("portal -100 32 0");
            game.Session.Step(6f);
            Assert.InRange(Flat(Companion.transform.position, new Vector3(-100f, 32f, 0f)), 0f, 30f);
        }

        [Fact]
        public void RecallSavesTheHealthThatTheNextSummonRestores()
        {
            float health = Companion.Character.GetHealth() - 300f;
            game.Session.Run("hit player companion1 300");
            Assert.Equal(health, Companion.Character.GetHealth());
            game.Session.Run("press Mouse2");
            Assert.Contains("[HUD] Recalling companions.", game.Output);
            game.Session.Step(3f);
            // After 3 s every remaining agent is already being removed.
            Assert.DoesNotContain(CompanionAgent.All, a => a && !a.IsRemoving);
            CompanionRecord record = game.Session.Roster().Single(r => r.Slot == 0);
            Assert.Equal(CompanionState.Available, record.State);
            // The record is Available and holds the health the companion had when it was recalled.
            Assert.Equal(health, record.Health);
            game.Session.Run("press J");
            // With no companion out, the order key only reports that.
            Assert.Contains("[HUD] No active companions.", game.Output);
            game.Summon("10 32 0");
            Assert.Equal(health, Companion.Character.GetHealth());
        }

        [Fact]
        public void AnOrderWithAnOlderSequenceIsRefused()
        {
            game.Session.Run("aim 0 32 30");
            game.Session.Run("press J");
            game.Session.Step(0.5f);
            // The sequence set by the J press is read so the forged message can use one less.
            ZDO zdo = Companion.View.GetZDO();
            long sequence = zdo.GetLong("trollcompanion_sequence");
            // The fields must be written in the order HandleActuation reads them. The message
            // reuses the companion's id, generation, ZDO id and owner, so only the sequence makes
            // it stale.
            var package = new ZPackage();
            package.Write(Guid.NewGuid().ToString("N")); package.Write(Companion.CompanionId); package.Write(Companion.Generation);
            package.Write(zdo.m_uid); package.Write(Companion.OwnerId); package.Write(2); package.Write(1000L);
            package.Write((int)CompanionOrder.Follow); package.Write(Vector3.zero); package.Write(ZDOID.None); package.Write(sequence - 1);
            package.Write(0L); package.Write(0); package.Write(""); package.Write(""); package.Write(1L);
            for (int i = 0; i < 6; i++) package.Write(1f);
            package.SetPos(0);
            // HandleActuation is private and static, so it is reached through reflection.
            typeof(RuntimeBridge).GetMethod("HandleActuation", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { package });
            Assert.Equal(sequence, zdo.GetLong("trollcompanion_sequence"));
            // Both the sequence and the AttackMove order are unchanged, so the Follow order was
            // refused.
            Assert.Equal((int)CompanionOrder.AttackMove, zdo.GetInt("trollcompanion_order"));
        }
    }
}
