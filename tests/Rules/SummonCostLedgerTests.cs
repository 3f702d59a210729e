/*
 * Covers SummonCostLedger, which tracks the eitr and health debited for one summon id from Begin
 * through Resolve to a single TryConsume. A refund is handed back only when the cast failed, a
 * refund was requested, and the same owner with the same life object and a live caster consumes
 * it. Any accepted consume ends the entry, whether or not it pays.
 */
using System;
using TrollCompanion.Core;
using Xunit;

namespace TrollCompanion.Tests;

public class SummonCostLedgerTests
{
    private static readonly string Id = Guid.NewGuid().ToString("N");
    private static readonly object Life = NewLife();

    // Equal tuples are distinct instances, so only the exact object passed to Begin qualifies.
    private static object NewLife() => Tuple.Create(7);

    /// <summary>
    /// Debits of 20/5 and 10/0 add up to 30 eitr and 5 health, the amounts the refund later
    /// reports.
    /// </summary>
    private static SummonCostLedger FailedCast(bool refund)
    {
        SummonCostLedger ledger = new SummonCostLedger();
        Assert.True(ledger.Begin(Id, 7, Life));
        Assert.True(ledger.RecordDebit(Id, 20f, 5f));
        Assert.True(ledger.RecordDebit(Id, 10f, 0f));
        Assert.True(ledger.Resolve(Id, false, refund, "blocked"));
        return ledger;
    }

    [Fact]
    public void RefundIsPaidOnceToSameOwnerAndInstance()
    {
        SummonCostLedger ledger = FailedCast(true);
        // A resolved id cannot be resolved again.
        Assert.False(ledger.Resolve(Id, true, false, "late"));

        Assert.True(ledger.TryConsume(Id, 7, Life, true, out SummonCostLedger.Outcome outcome));
        Assert.Equal((false, 30f, 5f, "blocked"), (outcome.Success, outcome.Eitr, outcome.Health, outcome.Reason));
        // After consumption the id is spent: consuming, beginning or debiting it again is refused.
        Assert.False(ledger.TryConsume(Id, 7, Life, true, out _));
        Assert.False(ledger.Begin(Id, 7, Life));
        Assert.False(ledger.RecordDebit(Id, 1f, 1f));
    }

    [Theory]
    [InlineData(8L, true, true, true)]
    [InlineData(7L, false, true, true)]
    [InlineData(7L, true, false, true)]
    [InlineData(7L, true, true, false)]
    public void RefundIsWithheldUnlessEveryConditionHolds(long owner, bool sameLife, bool alive, bool refundRequested)
    {
        SummonCostLedger ledger = FailedCast(refundRequested);

        // A withheld refund still consumes the entry and returns zero amounts, so a later correct
        // consume finds nothing.
        Assert.True(ledger.TryConsume(Id, owner, sameLife ? Life : NewLife(), alive, out SummonCostLedger.Outcome outcome));
        Assert.Equal((0f, 0f), (outcome.Eitr, outcome.Health));
        Assert.False(ledger.TryConsume(Id, 7, Life, true, out _));
    }

    [Fact]
    public void SuccessfulOrUnresolvedCastsRefundNothing()
    {
        SummonCostLedger ledger = new SummonCostLedger();
        Assert.True(ledger.Begin(Id, 7, Life));
        ledger.RecordDebit(Id, 20f, 5f);
        // Nothing can be consumed before Resolve. A successful cast returns no eitr even when a
        // refund was requested.
        Assert.False(ledger.TryConsume(Id, 7, Life, true, out _));
        Assert.True(ledger.Resolve(Id, true, true, "ok"));
        Assert.True(ledger.TryConsume(Id, 7, Life, true, out SummonCostLedger.Outcome outcome));
        Assert.Equal((true, 0f), (outcome.Success, outcome.Eitr));

        ledger.Clear();
        Assert.True(ledger.Begin(Id, 7, Life));
        Assert.Throws<ArgumentException>(() => ledger.Begin("not-a-guid", 7, Life));
        Assert.Throws<ArgumentOutOfRangeException>(() => ledger.RecordDebit(Id, -1f, 0f));
        // float.MaxValue is accepted once, but a second debit would overflow the running total and
        // throws.
        Assert.True(ledger.RecordDebit(Id, float.MaxValue, 0f));
        Assert.Throws<ArgumentOutOfRangeException>(() => ledger.RecordDebit(Id, float.MaxValue, 0f));
    }
}
