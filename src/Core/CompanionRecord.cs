/*
 * Holds one owner's companion in one slot as a DataContract record persisted inside the roster. It
 * carries the companion's identity, lifecycle state, kills, cooldown, saved health, custom name,
 * and the health basis that CompanionHealth checks. Clone copies every member into a new record.
 */
using System;
using System.Runtime.Serialization;

namespace TrollCompanion.Core
{
    [DataContract]
    public sealed class CompanionRecord
    {
        /// <summary>
        /// An owner of 0 fails roster validation and every owner comparison in RosterOperations.
        /// </summary>
        [DataMember(Order = 1, IsRequired = true)] public long OwnerId { get; set; }
        /// <summary>
        /// Defaults to a new GUID in 32-digit hex form; Validate accepts other GUID formats but
        /// treats case and format variants as one ID.
        /// </summary>
        [DataMember(Order = 2, IsRequired = true)] public string Id { get; set; } = Guid.NewGuid().ToString("N");
        [DataMember(Order = 3, IsRequired = true)] public int Slot { get; set; }
        /// <summary>
        /// Each summon increments it, and most transitions, kills and renames require the caller's
        /// generation to match, so messages about an earlier instance change nothing.
        /// </summary>
        [DataMember(Order = 4, IsRequired = true)] public int Generation { get; set; }
        [DataMember(Order = 5, IsRequired = true)] public long Kills { get; set; }
        /// <summary>
        /// -1 means no saved health; a death writes -1 again, and CompanionHealth.Calculate keeps
        /// it as -1.
        /// </summary>
        [DataMember(Order = 6, IsRequired = true)] public float Health { get; set; } = -1f;
        /// <summary>
        /// UTC ticks before which a summon is refused; a summon resets it to 0.
        /// </summary>
        [DataMember(Order = 7, IsRequired = true)] public long ReadyAtUtcTicks { get; set; }
        /// <summary>
        /// Network identity of the live instance: empty while Available or Recovering, required
        /// while Active, at most 128 characters.
        /// </summary>
        [DataMember(Order = 8, IsRequired = true)] public string ActiveZdo { get; set; } = String.Empty;
        [DataMember(Order = 9, IsRequired = true)] public CompanionState State { get; set; }
        [DataMember(Order = 10)] public string CustomName { get; set; } = String.Empty;
        [DataMember(Order = 11)] public string CustomNameAuthor { get; set; } = String.Empty;

        /// <summary>Saved max-health basis.</summary>
        [DataMember(Order = 12)] public float StoredMaxHealth { get; set; }
        /// <summary>Last star count actually applied to StoredMaxHealth. -1 means unknown legacy seed.</summary>
        [DataMember(Order = 13)] public int AppliedStars { get; set; } = -1;
        [DataMember(Order = 14)] public float AppliedBaseHealth { get; set; }
        [DataMember(Order = 15)] public float AppliedHealthPerStar { get; set; }
        /// <summary>
        /// Both reset to 0 on each summon, and AcceptsSample compares incoming samples against
        /// them.
        /// </summary>
        [DataMember(Order = 16)] public long AppliedStateRevision { get; set; }
        [DataMember(Order = 17)] public long AppliedHealthSequence { get; set; }

        /// <summary>
        /// Strings are immutable, so copying their references leaves the clone independent of this
        /// record.
        /// </summary>
        public CompanionRecord Clone()
        {
            return new CompanionRecord
            {
                OwnerId = OwnerId,
                Id = Id,
                Slot = Slot,
                Generation = Generation,
                Kills = Kills,
                Health = Health,
                ReadyAtUtcTicks = ReadyAtUtcTicks,
                ActiveZdo = ActiveZdo,
                State = State,
                CustomName = CustomName,
                CustomNameAuthor = CustomNameAuthor,
                StoredMaxHealth = StoredMaxHealth,
                AppliedStars = AppliedStars,
                AppliedBaseHealth = AppliedBaseHealth,
                AppliedHealthPerStar = AppliedHealthPerStar,
                AppliedStateRevision = AppliedStateRevision,
                AppliedHealthSequence = AppliedHealthSequence
            };
        }
    }
}
