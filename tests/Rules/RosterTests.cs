/*
 * Checks the roster rules without a running game. RosterData.Validate must reject each single
 * inconsistency planted in an otherwise valid roster. The RosterOperations calls are driven
 * through summon, activate, recall, death, kill credit, kill sharing and rename. Each check pairs
 * an accepted call with refused variants that change one argument, so a refusal can be traced to
 * that argument. Records are tied to an owner id, a slot, a generation that grows with each summon
 * and the ZDO string of the spawned body. The operations shown refuse when the owner, generation
 * or ZDO passed does not match the record.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using TrollCompanion.Core;
using Xunit;

namespace TrollCompanion.Tests;

public class RosterTests
{
    /// <summary>
    /// A fixed UTC timestamp. Its kind matters, because a DateTime of unspecified kind makes
    /// TryBeginSummon throw.
    /// </summary>
    private static readonly DateTime Now = new DateTime(2030, 1, 1, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Builds an activated record for the given owner and slot. The first summon gives it
    /// generation 1, which is why TryActivate is passed 1 together with the body's ZDO string.
    /// </summary>
    private static CompanionRecord Active(long owner, int slot, string zdo)
    {
        CompanionRecord record = new CompanionRecord { OwnerId = owner, Slot = slot };
        Assert.True(RosterOperations.TryBeginSummon(record, Now));
        Assert.True(RosterOperations.TryActivate(record, 1, zdo));
        return record;
    }

    [Theory]
    [InlineData("schema")]
    [InlineData("world")]
    [InlineData("id spelling")]
    [InlineData("owner")]
    [InlineData("slot")]
    [InlineData("same slot")]
    [InlineData("active blank")]
    [InlineData("shared zdo")]
    [InlineData("idle zdo")]
    [InlineData("name")]
    [InlineData("basis")]
    [InlineData("state")]
    [InlineData("event")]
    public void ValidateRefusesInconsistentRoster(string fault)
    {
        // The roster is made valid and validated against world 5 before any fault is planted. Each
        // exception therefore comes from the single change the switch makes, not from the setup.
        RosterData data = new RosterData { WorldId = 5 };
        CompanionRecord first = Active(7, 0, "zdo-a");
        CompanionRecord second = new CompanionRecord { OwnerId = 7, Slot = 1 };
        data.Companions.Add(first);
        data.Companions.Add(second);
        data.KillEvents.Add("kill-1");
        data.Validate(5);
        switch (fault)
        {
            case "schema": data.SchemaVersion = 2; break;
            case "world": data.WorldId = 6; break;
            // Gives the second record the first record's GUID written in hyphenated form, so a
            // record whose Id is that GUID in another spelling must be refused.
            case "id spelling": second.Id = Guid.Parse(first.Id).ToString("D"); break;
            case "owner": second.OwnerId = 0; break;
            case "slot": second.Slot = 64; break;
            // Both records belong to owner 7, so moving the second to slot 0 duplicates the
            // owner-and-slot pair.
            case "same slot": second.Slot = 0; break;
            case "active blank": first.ActiveZdo = " "; break;
            // Two records claim the same ZDO string, and this must be refused even while one of
            // them is only spawning.
            case "shared zdo": second.State = CompanionState.Spawning; second.ActiveZdo = "zdo-a"; break;
            // The second record was never summoned, so any ZDO string on it is inconsistent.
            case "idle zdo": second.ActiveZdo = "zdo-b"; break;
            case "name": second.CustomName = "Elevenchars"; break;
            case "basis": second.AppliedStars = 0; break;
            case "state": second.State = (CompanionState)9; break;
            // A repeated event id in KillEvents is refused.
            case "event": data.KillEvents.Add("kill-1"); break;
        }
        Assert.Throws<SerializationException>(() => data.Validate(5));
    }

    [Fact]
    public void SummonActivateRecallCycle()
    {
        RosterData data = new RosterData { WorldId = 5 };
        RosterOperations.EnsureSlots(data, 7, 2);
        // Asking for fewer slots afterwards neither removes nor duplicates any, so the roster
        // keeps slots 0 and 1 in order.
        RosterOperations.EnsureSlots(data, 7, 1);
        Assert.Equal(new[] { 0, 1 }, data.Companions.Select(record => record.Slot));
        CompanionRecord companion = data.Companions[1];
        // A nonzero revision is planted so the next check can show that beginning a summon resets
        // it to 0.
        companion.AppliedStateRevision = 3;

        Assert.True(RosterOperations.TryBeginSummon(companion, Now));
        Assert.Equal((1, CompanionState.Spawning, 0L), (companion.Generation, companion.State, companion.AppliedStateRevision));
        // A second begin is refused while the record is still spawning. Activation must carry the
        // generation the summon produced, so generation 2 is refused.
        Assert.False(RosterOperations.TryBeginSummon(companion, Now));
        Assert.False(RosterOperations.TryActivate(companion, 2, "zdo"));
        Assert.True(RosterOperations.TryActivate(companion, 1, "zdo"));
        // Once activated, the record refuses another activation even with the right generation, so
        // its ZDO string cannot be swapped.
        Assert.False(RosterOperations.TryActivate(companion, 1, "zdo-2"));
        data.Validate(5);
        // Recall is checked against owner, id, generation and ZDO. The two refused calls change
        // only the sixth argument or only the ZDO string, and either change is enough to refuse.
        Assert.True(RosterOperations.CanRecallOne(companion, 7, companion.Id, 1, "zdo", 2, true));
        Assert.False(RosterOperations.CanRecallOne(companion, 7, companion.Id, 1, "zdo", 1, true));
        Assert.False(RosterOperations.CanRecallOne(companion, 7, companion.Id, 1, "old", 2, true));

        // Beginning a recall stores the health passed in and keeps the ZDO string. Completing it
        // needs the matching generation and then clears the ZDO.
        Assert.True(RosterOperations.TryBeginRecall(companion, 1, 480f));
        Assert.Equal((CompanionState.Recalling, 480f, "zdo"), (companion.State, companion.Health, companion.ActiveZdo));
        Assert.False(RosterOperations.TryCompleteRecall(companion, 2));
        Assert.True(RosterOperations.TryCompleteRecall(companion, 1));
        Assert.Equal((CompanionState.Available, ""), (companion.State, companion.ActiveZdo));
        // The health saved at recall carries into the next summon, which raises the generation to
        // 2.
        Assert.True(RosterOperations.TryBeginSummon(companion, Now));
        Assert.Equal((2, 480f), (companion.Generation, companion.Health));
        // Now is UTC. A date with unspecified kind makes the call throw rather than return false.
        Assert.Throws<ArgumentException>(() => RosterOperations.TryBeginSummon(companion, new DateTime(2030, 1, 1)));
    }

    [Fact]
    public void DeathStartsCooldownAndForgetsHealth()
    {
        CompanionRecord companion = Active(7, 0, "zdo");
        companion.Health = 900f;
        // Death with the wrong generation is refused. The accepted one moves the record to
        // Recovering, replaces the 900 health with -1 and clears the ZDO string.
        Assert.False(RosterOperations.TryRecordDeath(companion, 2, Now, 30));
        Assert.True(RosterOperations.TryRecordDeath(companion, 1, Now, 30));

        Assert.Equal((CompanionState.Recovering, -1f, ""), (companion.State, companion.Health, companion.ActiveZdo));
        Assert.False(RosterOperations.TryBeginRecall(companion, 1, 100f));
        // The 30 second cooldown counts from the death time. A summon 29 seconds after Now is
        // refused and one at exactly 30 seconds is accepted, so the boundary is inclusive.
        Assert.False(RosterOperations.TryBeginSummon(companion, Now.AddSeconds(29)));
        Assert.True(RosterOperations.TryBeginSummon(companion, Now.AddSeconds(30)));
        Assert.Equal(2, companion.Generation);
    }

    [Fact]
    public void KillCountsOncePerEventForItsGeneration()
    {
        RosterData data = new RosterData { WorldId = 5 };
        CompanionRecord companion = Active(7, 0, "zdo");
        data.Companions.Add(companion);

        // Each event id is credited once, and only for the record's current generation 1.
        Assert.True(RosterOperations.TryRecordKill(data, companion.Id, 1, "e1"));
        Assert.False(RosterOperations.TryRecordKill(data, companion.Id, 1, "e1"));
        Assert.False(RosterOperations.TryRecordKill(data, companion.Id, 2, "e2"));
        Assert.True(RosterOperations.TryBeginRecall(companion, 1, 10f));
        // During a recall a plain kill is refused, but the same call with the trailing true
        // argument accepts it.
        Assert.False(RosterOperations.TryRecordKill(data, companion.Id, 1, "e3"));
        Assert.True(RosterOperations.TryRecordKill(data, companion.Id, 1, "e3", true));
        Assert.True(RosterOperations.TryCompleteRecall(companion, 1));
        Assert.True(RosterOperations.TryBeginSummon(companion, Now));
        // After the new summon raises the generation to 2, a leased kill for generation 1 is still
        // accepted while generation 3 is refused. The flagged plain call for generation 2 is also
        // refused.
        Assert.True(RosterOperations.TryRecordLeasedKill(data, companion.Id, 1, "e4"));
        Assert.False(RosterOperations.TryRecordLeasedKill(data, companion.Id, 3, "e5"));
        Assert.False(RosterOperations.TryRecordKill(data, companion.Id, 2, "e5", true));

        // Only the three accepted calls count, and KillEvents keeps their ids in the order they
        // were recorded.
        Assert.Equal(3, companion.Kills);
        Assert.Equal(new[] { "e1", "e3", "e4" }, data.KillEvents);
    }

    [Fact]
    public void SharedKillCreditsEveryRecipientOnceOrNobody()
    {
        RosterData data = new RosterData { WorldId = 5 };
        // Owner 7 gets indices 0 to 2 and owner 8 gets index 3, so Companions[3] belongs to
        // another owner.
        RosterOperations.EnsureSlots(data, 7, 3);
        RosterOperations.EnsureSlots(data, 8, 1);
        string killer = data.Companions[0].Id, mate = data.Companions[1].Id;

        // Each list holds one bad recipient: another owner's companion, an unknown id, or null.
        // The whole share is refused, and the next two checks show nobody was credited and no
        // event was stored.
        Assert.False(RosterOperations.TryRecordSharedKill(data, killer, new[] { mate, data.Companions[3].Id }, "victim"));
        Assert.False(RosterOperations.TryRecordSharedKill(data, killer, new[] { mate, "unknown" }, "victim"));
        Assert.False(RosterOperations.TryRecordSharedKill(data, killer, new[] { mate, null }, "victim"));
        Assert.All(data.Companions, record => Assert.Equal(0, record.Kills));
        Assert.Empty(data.KillEvents);

        // Duplicate recipients, and the killer listed as a recipient, are credited once each,
        // giving kills 1, 1, 0, 0. The stored victim event then blocks a second share of that
        // victim even with a different killer.
        Assert.True(RosterOperations.TryRecordSharedKill(data, killer, new[] { mate, killer, mate }, "victim"));
        Assert.False(RosterOperations.TryRecordSharedKill(data, mate, new[] { killer }, "victim"));
        Assert.Equal(new long[] { 1, 1, 0, 0 }, data.Companions.Select(record => record.Kills));
        Assert.Equal("victim", Assert.Single(data.KillEvents));
    }

    [Fact]
    public void ShareNeedsLiveSameOwnerCompanionInRadius()
    {
        CompanionRecord killer = Active(7, 0, "a"), mate = Active(7, 1, "b");

        // Only this call is accepted. The refusals each change one input: 25.5 against 25 in the
        // last two values, a zero fifth value, the first flag false, or a mate of owner 8.
        Assert.True(RosterOperations.CanShareKill(killer, mate, true, false, 10f, 0f, 0f));
        Assert.False(RosterOperations.CanShareKill(killer, mate, true, false, 10f, 25.5f, 25f));
        Assert.False(RosterOperations.CanShareKill(killer, mate, true, false, 0f, 1f, 25f));
        Assert.False(RosterOperations.CanShareKill(killer, mate, false, false, 10f, 1f, 25f));
        Assert.False(RosterOperations.CanShareKill(killer, Active(8, 0, "c"), true, false, 10f, 1f, 25f));
    }

    [Fact]
    public void RenameNeedsOwnerCurrentIdentityAndValidName()
    {
        CompanionRecord companion = Active(7, 0, "zdo");

        // The name is trimmed before it is stored, and the author is stored with it.
        Assert.True(RosterOperations.TryRename(companion, 7, 1, "zdo", "  Grok  ", "author"));
        Assert.Equal(("Grok", "author"), (companion.CustomName, companion.CustomNameAuthor));
        Assert.False(RosterOperations.TryRename(companion, 8, 1, "zdo", "Bob", "x"));
        Assert.False(RosterOperations.TryRename(companion, 7, 2, "zdo", "Bob", "x"));
        Assert.False(RosterOperations.TryRename(companion, 7, 1, "old", "Bob", "x"));
        // After trimming this name has ten letters and is still refused, while Grok was accepted.
        // A null name is refused too, and the earlier name stays.
        Assert.False(RosterOperations.TryRename(companion, 7, 1, "zdo", " Tenletters", "x"));
        Assert.False(RosterOperations.TryRename(companion, 7, 1, "zdo", null, "x"));
        Assert.Equal("Grok", companion.CustomName);

        // After death the normal rename is refused. The trailing true argument accepts a rename
        // with a different ZDO string and an empty name, which clears the stored name.
        Assert.True(RosterOperations.TryRecordDeath(companion, 1, Now, 0));
        Assert.False(RosterOperations.TryRename(companion, 7, 1, "zdo", "Bob", "x"));
        Assert.True(RosterOperations.TryRename(companion, 7, 1, "gone", "", "x", true));
        Assert.Equal("", companion.CustomName);
        Assert.True(RosterOperations.TryBeginSummon(companion, Now));
        // Once a new summon has begun at generation 2, the flagged rename is refused even with the
        // matching generation.
        Assert.False(RosterOperations.TryRename(companion, 7, 2, "zdo", "Bob", "x", true));
    }
}
