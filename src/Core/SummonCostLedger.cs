/*
 * Tracks what a cast cost, keyed by a GUID-formatted ID, through the steps begin, debit, resolve
 * and consume. Begin registers an ID once, RecordDebit adds eitr and health to it, and Resolve
 * fixes its result once. TryConsume then removes the receipt and reports the amounts to give back.
 * Calls made out of order return false: debits on an unknown ID, a second Resolve, or a consume
 * before Resolve.
 */
using System;
using System.Collections.Generic;

namespace TrollCompanion.Core;

// A refund is only granted to the same owner and the same character instance while it is alive.
// Every receipt is consumed exactly once.
public sealed class SummonCostLedger
{
    public sealed class Outcome
    {
        public bool Success { get; internal set; }
        public float Eitr { get; internal set; }
        public float Health { get; internal set; }
        public string Reason { get; internal set; } = "";
    }

    private sealed class Receipt
    {
        internal long Owner;
        internal object? Life;
        internal float Eitr;
        internal float Health;
        internal bool Resolved;
        internal bool Success;
        internal bool Refund;
        internal string Reason = "";
    }

    private readonly Dictionary<string, Receipt> receipts = new();
    /// <summary>
    /// Holds every ID ever begun, even after consume or Forget, so Begin rejects a replayed ID;
    /// only Clear allows an ID to be used again.
    /// </summary>
    private readonly HashSet<string> seen = new();

    public bool Begin(string id, long owner, object life)
    {
        // The "N" format requires 32 hex digits without hyphens.
        if (!Guid.TryParseExact(id, "N", out _) || owner == 0 || life == null)
        {
            throw new ArgumentException("A cast requires an ID, owner and character instance.");
        }
        if (!this.seen.Add(id))
        {
            return false;
        }
        this.receipts.Add(id, new Receipt { Owner = owner, Life = life });
        return true;
    }

    public bool RecordDebit(string id, float eitr, float health)
    {
        if (!Finite(eitr) || !Finite(health) || eitr < 0f || health < 0f)
        {
            throw new ArgumentOutOfRangeException(nameof(eitr), "Resource debits must be finite and nonnegative.");
        }
        if (!this.receipts.TryGetValue(id, out var r))
        {
            return false;
        }
        // Checks the sums before changing either total; for example, float.MaxValue plus
        // float.MaxValue becomes infinity and is rejected.
        if (!Finite(r.Eitr + eitr) || !Finite(r.Health + health))
        {
            throw new ArgumentOutOfRangeException(nameof(eitr), "Resource debit overflow.");
        }
        r.Eitr += eitr;
        r.Health += health;
        return true;
    }

    public bool Resolve(string id, bool success, bool refund, string reason)
    {
        if (!this.receipts.TryGetValue(id, out var r) || r.Resolved)
        {
            return false;
        }
        r.Resolved = true;
        r.Success = success;
        // A refund is kept only for failed casts; a successful cast ignores the refund argument.
        r.Refund = !success && refund;
        r.Reason = reason;
        return true;
    }

    public bool TryConsume(string id, long owner, object? life, bool alive, out Outcome outcome)
    {
        outcome = null!;
        if (!this.receipts.TryGetValue(id, out var r) || !r.Resolved)
        {
            return false;
        }
        // The receipt is removed before the checks below, so a mismatched owner or character still
        // uses it up and returns zero amounts.
        this.receipts.Remove(id);

        // Life is compared by reference, so an equal but different character object gets no
        // refund.
        bool refund = r.Refund && alive && owner == r.Owner && ReferenceEquals(life, r.Life);
        outcome = new Outcome
        {
            Success = r.Success,
            Reason = r.Reason,
            Eitr = refund ? r.Eitr : 0f,
            Health = refund ? r.Health : 0f
        };
        return true;
    }

    /// <summary>
    /// Drops a receipt without an outcome; the ID stays in seen, so Begin cannot start it again.
    /// </summary>
    public void Forget(string id) => this.receipts.Remove(id);
    public void Clear()
    {
        this.receipts.Clear();
        this.seen.Clear();
    }

    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
}
