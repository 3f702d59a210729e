/*
 * Plain data holders for the companion panel: a snapshot carries sequence, world, owner and timing
 * values, a notice and one entry per companion with its stats, progress and recall state.
 */
namespace TrollCompanion.Runtime {
  internal sealed class CompanionPanelSnapshot {
    internal long Sequence, World, Owner, ServerUtcTicks;
    internal float ReceivedAt;
    internal string Notice = "";
    /// <summary>
    /// Starts as an empty array rather than null, so a snapshot that is never filled can still be
    /// iterated.
    /// </summary>
    internal CompanionPanelEntry[] Entries = new CompanionPanelEntry[0];
  }

  internal sealed class CompanionPanelEntry {
    internal int Slot, Generation, Stars;
    internal long Kills, ReadyAtTicks, NextStar = -1;
    internal string Id = "", Name = "", Author = "", Variant = "", Status = "", ValuesFrom = "", Damage = "";
    internal bool CanRecall, StatsPending;
    internal ZDOID Instance;
    internal float Health, MaxHealth, DamageFactor, Penetration, BossFactor;
  }
}
