using System;
using System.IO;
using System.Linq;
using TrollCompanion.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TrollCompanion.Tests
{
    /// <summary>One host-mode session of the example host, shared by the tests that run the plug-in.</summary>
    public sealed class GameFixture : IDisposable
    {
        private readonly StringWriter output = new StringWriter();
        public Session Session { get; private set; }

        public GameFixture()
        {
            Console.SetOut(TextWriter.Synchronized(output));
            // The game first offers a staff whose projectile has no SpawnAbility: the inspection fails
            // and is retried with the game's own prefabs on the next start.
            Session = new Session(Fresh());
            Session.Start(withSpawnAbility: false);
            Gameplay.PrefabCatalog.CanUseVariant("Ashlands", out string reason);
            InspectionFailure = reason;
            Session.Step(1f);
            Summon("10 32 0");
            FailedBootLog = Output;
            Session.Stop();
            ClearOutput();
            Session = Start(Fresh());
        }

        public string Output => output.ToString();
        public string BootLog { get; private set; }
        public string FailedBootLog { get; }
        public string InspectionFailure { get; }
        private static string Fresh() => Path.Combine(Path.GetTempPath(), "trollcompanion-tests-" + Guid.NewGuid().ToString("N"));
        public void ClearOutput() => output.GetStringBuilder().Clear();

        public Session Start(string directory)
        {
            Session = new Session(directory);
            Session.Start();
            Session.Step(1f);
            BootLog = Output;
            return Session;
        }

        /// <summary>Runs the game while the real clock advances, for the parts that read it.</summary>
        public void WaitReal(float seconds)
        {
            Session.RealTime = true;
            Session.Step(seconds);
            Session.RealTime = false;
        }

        /// <summary>Recalls every companion and waits until their slots can be summoned again.</summary>
        public void RecallAll()
        {
            if (Session.Panel()[0] != "panel closed") Session.Run("press Escape");
            foreach (Character other in Character.GetAllCharacters().Where(c => !c.IsPlayer() && !c.GetComponent<Gameplay.CompanionAgent>()))
                ZNetScene.instance.Destroy(other.gameObject);
            Session.Run("move 0 32 0");
            Session.Step(1f);
            Session.Run("press Mouse2");
            Session.Step(2f);
            Session.Player.AddEitr(1000f);
            Session.Player.Heal(1000f);
        }

        public void Summon(string point)
        {
            Session.Run("aim " + point);
            Session.Run("attack");
            Session.Step(4f);
        }

        public void Dispose() => Session.Stop();
    }

    [CollectionDefinition("Game")]
    public sealed class GameCollection : ICollectionFixture<GameFixture> { }
}
