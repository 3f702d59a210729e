/*
 * Checks that the roster survives session ends, restarts, crashes and a damaged file. Some tests
 * write rosters into fresh temporary directories through RosterStore and then restart the game
 * against them. Others round-trip a live companion's health through quit and restart.
 */
using System;
using System.IO;
using System.Linq;
using TrollCompanion.Core;
using TrollCompanion.Example;
using Xunit;

namespace TrollCompanion.Tests
{
    [Collection("Game")]
    public sealed class PersistenceTests
    {
        private readonly GameFixture game;

        public PersistenceTests(GameFixture game)
        {
            this.game = game;
            game.RecallAll();
            game.ClearOutput();
        }

        /// <summary>
        /// A new GUID makes each call return a new directory, so stores from different tests and
        /// cases never share files.
        /// </summary>
        private static string Fresh() => Path.Combine(Path.GetTempPath(), "trollcompanion-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Builds the store path the game reads from under the given data directory, for the
        /// example world, and fails the test at once if loading fails.
        /// </summary>
        private static RosterStore Store(string directory)
        {
            var store = new RosterStore(Path.Combine(directory, "config", "TrollCompanion", "worlds"), Session.WorldId);
            Assert.True(store.Load());
            return store;
        }

        [Fact]
        public void SessionEndRecallsWithHealthAndARestartLoadsTheRoster()
        {
            game.Summon("10 32 0");
            game.Session.Run("hit player companion1 250");
            float health = game.Session.Companion("1").Character.GetHealth();
            // Quitting must remove every Harmony patch owned by the plugin and write the damaged
            // companion's current health into its record.
            game.Session.Run("quit");
            Assert.DoesNotContain(HarmonyLib.Harmony.GetAllPatchedMethods(), method => HarmonyLib.Harmony.GetPatchInfo(method).Owners.Contains(Plugin.PluginGuid));
            Assert.Equal(health, game.Session.Roster().Single(r => r.Slot == 0).Health);
            game.Start(game.Session.DataDir);
            // A clean restart on the same data directory must leave no .bak files, and the record
            // must come back Available with the same health, which a new summon then restores.
            Assert.Empty(Directory.GetFiles(game.Session.ConfigPath, "*.bak"));
            CompanionRecord record = game.Session.Roster().Single(r => r.Slot == 0);
            Assert.Equal(CompanionState.Available, record.State);
            Assert.Equal(health, record.Health);
            game.Summon("10 32 0");
            Assert.Equal(health, game.Session.Companion("1").Character.GetHealth());
        }

        [Fact]
        public void ACrashedActiveRecordIsMadeAvailableAndADamagedFileIsReadFromTheBackup()
        {
            string crashed = Fresh();
            // Begins a summon and activates slot 0 inside a commit, so the saved record reads as
            // Active as if the game had stopped mid-session. On boot every record must be made
            // Available.
            Assert.True(Store(crashed).Commit(data =>
            {
                RosterOperations.EnsureSlots(data, Session.PlayerId, 2);
                CompanionRecord first = data.Companions.Single(r => r.Slot == 0);
                Assert.True(RosterOperations.TryBeginSummon(first, DateTime.UtcNow));
                Assert.True(RosterOperations.TryActivate(first, first.Generation, "5:5"));
            }));
            game.Session.Stop();
            game.Start(crashed);
            Assert.Contains("Companion roster ready; old instances removed.", game.BootLog);
            Assert.All(game.Session.Roster(), r => Assert.Equal(CompanionState.Available, r.State));

            string damaged = Fresh();
            // Two commits come first, then the main file is overwritten with invalid JSON. The
            // three "roster " status lines after the restart show that all three slots were still
            // read.
            Assert.True(Store(damaged).Commit(data => RosterOperations.EnsureSlots(data, Session.PlayerId, 3)));
            RosterStore store = Store(damaged);
            Assert.True(store.Commit(data => data.Companions.Single(r => r.Slot == 2).Kills = 0));
            File.WriteAllText(store.MainPath, "{ damaged");
            game.Session.Stop();
            game.Start(damaged);
            Assert.Equal(3, game.Session.Status().Count(line => line.StartsWith("roster ")));
        }
    }
}
