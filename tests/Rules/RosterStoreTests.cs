/*
 * Checks RosterStore, which keeps one world's companion roster as JSON in a main file and a
 * backup. Load falls back to the backup when the main file is damaged, and Commit writes changes.
 * Each test gets its own temporary directory, which Dispose removes. Loaded opens a store for a
 * world and fails the test with the store's error text when loading fails.
 */
using System;
using System.IO;
using TrollCompanion.Core;
using Xunit;

namespace TrollCompanion.Tests;

public sealed class RosterStoreTests : IDisposable
{
    private readonly string directory = Path.Combine(Path.GetTempPath(), "roster-test-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(directory))
        {
            Directory.Delete(directory, true);
        }
    }

    private RosterStore Loaded(long world = 42)
    {
        RosterStore store = new RosterStore(directory, world);
        Assert.True(store.Load(), store.Error);
        return store;
    }

    /// <summary>
    /// Commit refuses an owner id of 0, as the last test shows, so the added companion gets owner
    /// 7.
    /// </summary>
    private static void SetKills(RosterData data, long kills)
    {
        if (data.Companions.Count == 0)
        {
            data.Companions.Add(new CompanionRecord { OwnerId = 7 });
        }
        data.Companions[0].Kills = kills;
    }

    [Fact]
    public void MissingFilesStartEmptyAndCommitsReload()
    {
        RosterStore store = Loaded();
        Assert.True(store.IsHealthy);
        Assert.Empty(store.Data.Companions);
        // A missing file loads as an empty roster. The first Commit writes both the main file and
        // the backup, and no .tmp file is left behind.
        Assert.False(File.Exists(store.MainPath));

        Assert.True(store.Commit(data => SetKills(data, 3)));
        Assert.EndsWith("world-42.json", store.MainPath);
        Assert.True(File.Exists(store.BackupPath));
        Assert.True(store.Commit(data => SetKills(data, 4)));

        RosterStore reloaded = Loaded();
        Assert.False(reloaded.RecoveredFromBackup);
        Assert.Equal(4, Assert.Single(reloaded.Data.Companions).Kills);
        Assert.Empty(Directory.GetFiles(directory, "*.tmp"));
    }

    [Fact]
    public void DamagedMainIsRecoveredFromBackup()
    {
        RosterStore store = Loaded();
        Assert.True(store.Commit(data => SetKills(data, 3)));
        Assert.True(store.Commit(data => SetKills(data, 4)));
        // The damaged main file makes Load fall back to the backup, which holds the earlier commit
        // with 3 kills, and Error is set. A Commit from that state writes the main file, leaves
        // the backup bytes as they were, and clears RecoveredFromBackup.
        File.WriteAllText(store.MainPath, "{ broken");

        RosterStore recovered = Loaded();
        Assert.True(recovered.RecoveredFromBackup);
        Assert.NotEmpty(recovered.Error);
        Assert.Equal(3, recovered.Data.Companions[0].Kills);
        byte[] backup = File.ReadAllBytes(recovered.BackupPath);
        Assert.True(recovered.Commit(data => SetKills(data, 5)));
        Assert.False(recovered.RecoveredFromBackup);
        Assert.Equal(backup, File.ReadAllBytes(recovered.BackupPath));

        RosterStore reloaded = Loaded();
        Assert.False(reloaded.RecoveredFromBackup);
        Assert.Equal(5, reloaded.Data.Companions[0].Kills);
    }

    [Fact]
    public void BothFilesDamagedLeavesStoreUnhealthy()
    {
        RosterStore other = Loaded(41);
        Assert.True(other.Commit(data => SetKills(data, 3)));
        RosterStore store = new RosterStore(directory, 42);
        // The backup is world 41's valid file, and it is refused for world 42. The store stays
        // unhealthy, refuses Commit, and leaves the damaged main file untouched.
        File.WriteAllText(store.MainPath, "not json");
        File.Copy(other.MainPath, store.BackupPath);

        Assert.False(store.Load());
        Assert.False(store.IsHealthy);
        Assert.NotEmpty(store.Error);
        Assert.False(store.Commit(data => SetKills(data, 9)));
        Assert.Equal("not json", File.ReadAllText(store.MainPath));
    }

    [Fact]
    public void InvalidUpdateIsNotPublished()
    {
        RosterStore store = Loaded();
        RosterData kept = null;
        Assert.True(store.Commit(data => { SetKills(data, 3); kept = data; }));
        // Changing the object handed to an earlier Commit does not reach store.Data, which still
        // reports 3 kills.
        kept.Companions[0].Kills = 99;
        byte[] before = File.ReadAllBytes(store.MainPath);

        // The refused update sets Error and leaves both the data and the main file unchanged.
        Assert.False(store.Commit(data => data.Companions[0].OwnerId = 0));

        Assert.NotEmpty(store.Error);
        Assert.Equal(3, store.Data.Companions[0].Kills);
        Assert.Equal(before, File.ReadAllBytes(store.MainPath));
    }
}
