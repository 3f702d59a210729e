/*
 * Drives the companion panel through text commands and checks the lines it renders: opening and
 * closing, slot details, recall of a single companion, paging, rejection of forged snapshots, and
 * renaming. Each test starts from the same state, because the constructor recalls everything and
 * summons two companions. The shared fixture outlives each test, so any test that changes
 * configuration or skill must put it back before it ends.
 */
using System;
using System.Linq;
using System.Reflection;
using TrollCompanion.Core;
using TrollCompanion.Gameplay;
using TrollCompanion.Runtime;
using Xunit;

namespace TrollCompanion.Tests
{
    /// <summary>
    /// The xUnit "Game" collection runs these classes one after another on one shared GameFixture,
    /// so no two tests touch the session at once.
    /// </summary>
    [Collection("Game")]
    public sealed class PanelTests
    {
        private readonly GameFixture game;

        /// <summary>
        /// xUnit builds a new instance for each test, so this reset runs before every test: two
        /// active companions and empty output.
        /// </summary>
        public PanelTests(GameFixture game)
        {
            this.game = game;
            game.RecallAll();
            game.Summon("10 32 0");
            game.Summon("10 32 10");
            game.ClearOutput();
        }

        /// <summary>
        /// Reaches a non-public static RuntimeBridge handler by name, so a test can pass a
        /// hand-built package straight to it instead of going through the network.
        /// </summary>
        private static void Invoke(string method, params object[] args)
            => typeof(RuntimeBridge).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);

        [Fact]
        public void WindowListsTheSlotsAndRecallsOnlyTheSelectedCompanion()
        {
            // With the map open, F6 must leave the panel closed. The map is then closed before F6
            // is pressed again.
            game.Session.Run("ui map on");
            game.Session.Run("press F6");
            Assert.Equal(new[] { "panel closed" }, game.Session.Panel());
            game.Session.Run("ui map off");
            game.Session.Run("press F6");
            // The step gives the panel time to fill from its snapshot before its lines are read.
            game.Session.Step(1.5f);
            var panel = game.Session.Panel();
            Assert.Equal("Your companions", panel[0]);
            // The leading "> " marks the selected entry. The list shows Companion 1 and Slot 1
            // while the roster stores it as Slot 0.
            Assert.Contains("[> Companion 1   0 stars\n1200 / 1200 HP  |  Following]", panel);
            Assert.Contains(panel, line => line.StartsWith("1 / "));
            Assert.Contains(panel, line => line.StartsWith("Slot 1  |  Ashlands troll\nFollowing") && line.Contains("Kills: 0\n25 kills until next star") && line.Contains("Club attack 1: 140") && line.Contains("Damage factor: x2"));
            Assert.Contains(panel, line => line.Contains("F6 / Escape to close."));
            game.Session.Run("click Companion 2");
            game.Session.Run("click Recall this companion");
            // Only the clicked companion changes to Recalling; after three seconds its roster slot
            // (1) is Available and slot 0 is still Active.
            Assert.Contains("[> Companion 2   0 stars\n1200 / 1200 HP  |  Recalling]", game.Session.Panel());
            game.Session.Step(3f);
            Assert.Equal(CompanionState.Available, game.Session.Roster().Single(r => r.Slot == 1).State);
            Assert.Equal(CompanionState.Active, game.Session.Roster().Single(r => r.Slot == 0).State);
            Assert.Contains("[> Companion 2   0 stars\n1200 / 1200 HP  |  Recalled]", game.Session.Panel());
            game.Session.Run("press Escape");
            Assert.Equal(new[] { "panel closed" }, game.Session.Panel());
            // Escape must hide the menu as well as the panel.
            Assert.False(Menu.IsVisible());
        }

        [Fact]
        public void MoreThanEightSlotsArePaged()
        {
            // Capacity comes from blood magic skill thresholds. At skill 100 there are nine slots,
            // and with eight per page (see the test name) page 2 holds only Companion 9, so Next
            // and Previous are each disabled on one page.
            game.Session.EditConfig("Companions.CapacityByBloodMagic", "0:2,50:3,100:9");
            game.Session.Run("skill 100");
            game.WaitReal(2.5f);
            game.Session.Run("press F6");
            game.Session.Step(1.5f);
            Assert.Contains("1 / 2", game.Session.Panel());
            Assert.Contains("[Previous] [disabled]", game.Session.Panel());
            game.Session.Run("click Next");
            Assert.Contains("2 / 2", game.Session.Panel());
            Assert.Contains(game.Session.Panel(), line => line.StartsWith("[Companion 9   0 stars"));
            Assert.Contains("[Next] [disabled]", game.Session.Panel());
            game.Session.Run("click Previous");
            Assert.Contains("1 / 2", game.Session.Panel());
            // F6 closes the panel. The capacity and skill are then reset to values with a
            // four-slot top so that later tests on the shared fixture are not affected.
            game.Session.Run("press F6");
            game.Session.EditConfig("Companions.CapacityByBloodMagic", "0:2,50:3,100:4");
            game.Session.Run("skill 0");
            game.WaitReal(2.5f);
        }

        [Fact]
        public void AStaleSnapshotOrAForeignTokenIsIgnored()
        {
            game.Session.Run("press F6");
            game.Session.Step(1.5f);
            CompanionPanelSnapshot shown = RuntimeBridge.PanelSnapshot;
            // Two forged cases: an unknown token with a newer sequence, and an empty token with
            // the current sequence. In both, the stored snapshot must stay the same object.
            foreach (var (token, sequence) in new[] { (Guid.NewGuid().ToString("N"), shown.Sequence + 1), ("", shown.Sequence) })
            {
                // Fields in order: token, sequence, world id, player id, UTC ticks, a name string
                // and a count. SetPos(0) rewinds the package so the handler reads from the first
                // field.
                var package = new ZPackage();
                package.Write(token); package.Write(sequence); package.Write(Example.Session.WorldId); package.Write(game.Session.Player.GetPlayerID());
                package.Write(DateTime.UtcNow.Ticks); package.Write("forged"); package.Write(0);
                package.SetPos(0);
                Invoke("ReceivePanelSnapshot", package);
                Assert.Same(shown, RuntimeBridge.PanelSnapshot);
            }
            game.Session.Run("press F6");
        }

        [Fact]
        public void RenameIsSavedAndShownAndRefusedWhenTooLongOrOld()
        {
            game.Session.Run("rename 1 Grom");
            game.Session.Step(1f);
            Assert.Contains("[HUD] Companion name saved.", game.Output);
            CompanionAgent companion = game.Session.Companion("1");
            Assert.Equal("Grom", companion.GetComponent<Tameable>().GetHoverName());
            Assert.Equal("Grom", game.Session.Roster().Single(r => r.Slot == 0).CustomName);
            // "Abcdefghijkl" is 12 characters, more than the limit of 10, so the saved name "Grom"
            // stays.
            game.Session.Run("rename 1 Abcdefghijkl");
            Assert.Contains("[HUD] Invalid name: use at most 10 characters, with no control characters.", game.Output);

            // A forged rename message for the current companion id, generation and ZDO with stamp
            // 1L and name "Old". Once handled, the roster must still say "Grom".
            var package = new ZPackage();
            package.Write(15); package.Write(Guid.NewGuid().ToString("N"));
            package.Write(companion.CompanionId); package.Write(companion.Generation); package.Write(companion.View.GetZDO().m_uid);
            package.Write(1L); package.Write("Old"); package.Write("host");
            package.SetPos(0);
            Invoke("HandleServer", ZNet.GetUID(), package);
            game.Session.Step(1f);
            Assert.Equal("Grom", game.Session.Roster().Single(r => r.Slot == 0).CustomName);

            // The name has to survive a recall and a new summon. After that, rename with no name
            // restores the default.
            game.RecallAll();
            game.Summon("10 32 0");
            Assert.Equal("Grom", game.Session.Companion("1").GetComponent<Tameable>().GetText());
            game.Session.Run("rename 1");
            Assert.Contains("[HUD] Default name saved.", game.Output);
        }
    }
}
