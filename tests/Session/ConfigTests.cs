/*
 * Checks live configuration in the shared session. Edits take effect on the rules and on active
 * companions, while an out-of-range edit is refused and the last accepted rules stay. An old
 * config file with German section and key names is migrated at start, with a backup of the
 * original. Rules received from a server replace the local ones until the next start. Each test
 * ends by putting back the settings or the data directory the other tests rely on.
 */
using System.IO;
using System.Linq;
using Jotunn.Managers;
using TrollCompanion.Core;
using TrollCompanion.Runtime;
using Xunit;

namespace TrollCompanion.Tests
{
    [Collection("Game")]
    public sealed class LiveConfigTests
    {
        private readonly GameFixture game;

        public LiveConfigTests(GameFixture game)
        {
            this.game = game;
            game.RecallAll();
            game.Summon("10 32 0");
            game.ClearOutput();
        }

        private void Edit(params string[] lines)
        {
            // Each entry is a key and a value separated by one space. The checks run after 2.5
            // real seconds.
            foreach (string line in lines) game.Session.EditConfig(line.Split(' ')[0], line.Split(' ')[1]);
            game.WaitReal(2.5f);
        }

        [Fact]
        public void AnEditIsAppliedToTheRulesAndLiveCompanionsAndAnInvalidOneIsRefused()
        {
            var companion = game.Session.Companion("1");
            game.Session.Run("hit player companion1 600");
            // The health share before the edit must be kept after max health changes.
            float share = companion.Character.GetHealth() / companion.Character.GetMaxHealth();
            Edit("Combat.BaseHealthMultiplier 3", "Costs.EitrMultiplier 2", "Protection.Players false", "Input.Follow K");
            Assert.Contains("[Info] Server configuration accepted; companion stats are being synchronized.", game.Output);
            // A health multiplier of 3 gives 1800 max health and 2 later gives 1200, so each step
            // is worth 600.
            Assert.Equal(1800f, companion.Character.GetMaxHealth());
            Assert.Equal(share, companion.Character.GetHealth() / companion.Character.GetMaxHealth(), 3);

            float player = game.Session.Player.GetHealth();
            // With player protection off, the companion's hit reaches the player.
            game.Session.Run("hit companion1 player 50");
            Assert.Equal(player - 50f, game.Session.Player.GetHealth());
            game.Session.Run("aim 0 32 30");
            game.Session.Run("press J");
            game.Session.Step(0.5f);
            // The follow key is now K instead of H.
            game.Session.Run("press K");
            Assert.Contains("[HUD] Companions are following again.", game.Output);
            game.RecallAll();
            float eitr = game.Session.Player.GetEitr();
            game.Summon("10 32 0");
            // At an eitr multiplier of 2, a summon costs 80 eitr.
            Assert.Equal(eitr - 80f, game.Session.Player.GetEitr());

            // MaxStars 50 is out of range and refused, so MaxStars 2 and the health multiplier 3
            // from the last accepted edit remain.
            Edit("Progression.MaxStars 50");
            Assert.Contains("[Error] Configuration rejected; the last accepted rules remain active: ", game.Output);
            Assert.Equal(2, RuntimeBridge.Rules.MaxStars);
            Assert.Equal(3f, RuntimeBridge.Rules.BaseHealthMultiplier);

            // Puts back the values the other tests expect, including H as the follow key.
            Edit("Progression.MaxStars 2", "Combat.BaseHealthMultiplier 2", "Costs.EitrMultiplier 1", "Protection.Players true", "Input.Follow H");
            Assert.Equal(2f, RuntimeBridge.Rules.BaseHealthMultiplier);
            Assert.Equal(1200f, game.Session.Companion("1").Character.GetMaxHealth());
        }

        [Fact]
        public void AnOldGermanFileIsMigratedOnStartWithABackup()
        {
            string directory = Path.Combine(Path.GetTempPath(), "trollcompanion-tests-" + System.Guid.NewGuid().ToString("N"));
            // The migrated file keeps CommandRange 50 but sets both multipliers to 2 instead of
            // the legacy 3, and records MigrationVersion 1.
            string legacy = "[Kampf]\nGrundLebenMultiplikator = 3\n\n[Befehle]\nBefehlsreichweite = 50\n";
            Directory.CreateDirectory(Path.Combine(directory, "config"));
            File.WriteAllText(Path.Combine(directory, "config", Plugin.PluginGuid + ".cfg"), legacy);
            game.Session.Stop();
            game.Start(directory);
            string migrated = File.ReadAllText(game.Session.ConfigFile);
            Assert.Contains("[Combat]", migrated);
            Assert.Contains("BaseHealthMultiplier = 2\n", migrated);
            Assert.Contains("BaseDamageMultiplier = 2\n", migrated);
            Assert.Contains("CommandRange = 50\n", migrated);
            Assert.Contains("MigrationVersion = 1", migrated);
            Assert.DoesNotContain("Kampf", migrated);
            // The backup holds the legacy text unchanged.
            Assert.Equal(legacy, File.ReadAllText(Directory.GetFiles(game.Session.ConfigPath, "*.pre-0.2.10.*.bak").Single()));
            Assert.Equal(50f, RuntimeBridge.Rules.CommandRange);
            Assert.Equal(2f, RuntimeBridge.Rules.BaseHealthMultiplier);
            game.Session.Stop();
            // Restarts in a fresh directory so later tests do not start from the migrated file.
            game.Start(Path.Combine(Path.GetTempPath(), "trollcompanion-tests-" + System.Guid.NewGuid().ToString("N")));
        }

        [Fact]
        public void AClientTakesTheRulesTheServerSends()
        {
            RuntimeRules served = RuntimeBridge.Rules.Clone();
            served.CommandRange = 33f;
            var server = new ZNetPeer { m_uid = 7, m_server = true };
            ZNet.instance.AddPeer(server);
            // The local side is made a client so it takes the rules from the server peer. The
            // server flag is set back and the peer disconnected right after.
            ZNet.instance.m_isServer = false;
            var package = new ZPackage();
            package.Write(110); package.Write(5L); package.Write(true); package.Write(served.Serialize());
            package.SetPos(0);
            NetworkManager.Instance.GetRPC("TrollCompanion_Protocol2").Receive(7, package, false);
            ZNet.instance.m_isServer = true;
            ZNet.instance.Disconnect(server);
            Assert.Equal(33f, RuntimeBridge.Rules.CommandRange);
            game.Session.Stop();
            game.Start(game.Session.DataDir);
            // After a restart the local value 80 is back, so the served rules were not kept.
            Assert.Equal(80f, RuntimeBridge.Rules.CommandRange);
        }
    }
}
