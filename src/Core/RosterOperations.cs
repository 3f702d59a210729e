/*
 * Drives the companion lifecycle and the kill bookkeeping on CompanionRecord and RosterData. A
 * companion goes from Available or Recovering through TryBeginSummon to Spawning and through
 * TryActivate to Active. From there it returns through TryBeginRecall and TryCompleteRecall to
 * Available, or goes through TryRecordDeath to Recovering with a cooldown. Each summon bumps
 * Generation, and most steps require the caller's generation to match; kill methods store event
 * IDs so that a repeated event counts once. The Try methods return false without changing anything
 * when a check fails, and throw on malformed arguments.
 */
using System;
using System.Collections.Generic;

namespace TrollCompanion.Core
{
    public static class RosterOperations
    {
        /// <summary>
        /// Adds empty records for missing slots below capacity and never removes records. If the
        /// owner holds slots 0 and 2 and capacity is 4, slots 1 and 3 are added, while an existing
        /// slot 5 would stay.
        /// </summary>
        public static void EnsureSlots(RosterData data, long ownerId, int capacity)
        {
            if (data == null) throw new ArgumentNullException("data");
            if (ownerId == 0) throw new ArgumentOutOfRangeException("ownerId");
            if (capacity < 0 || capacity > 64) throw new ArgumentOutOfRangeException("capacity");
            var occupied = new HashSet<int>();
            foreach (CompanionRecord record in data.Companions) if (record.OwnerId == ownerId) occupied.Add(record.Slot);
            for (int slot = 0; slot < capacity; slot++) if (!occupied.Contains(slot)) data.Companions.Add(new CompanionRecord { OwnerId = ownerId, Slot = slot });
        }

        /// <summary>
        /// A side-effect-free check; instance match, retirement, health and distance come from the
        /// caller, and a candidate exactly at the radius still qualifies.
        /// </summary>
        public static bool CanShareKill(CompanionRecord killer, CompanionRecord candidate, bool instanceMatches, bool retired, float health, float distance, float radius) { return killer != null && candidate != null && killer.OwnerId != 0L && killer.OwnerId == candidate.OwnerId && candidate.State == CompanionState.Active && candidate.Generation > 0 && !String.IsNullOrWhiteSpace(candidate.ActiveZdo) && instanceMatches && !retired && Finite(health) && health > 0f && Finite(distance) && distance >= 0f && Finite(radius) && radius >= 0f && distance <= radius; }
        /// <summary>
        /// Fails when the slot is at or above the given capacity, or when the instance doesn't
        /// match ActiveZdo exactly.
        /// </summary>
        public static bool CanRecallOne(CompanionRecord record, long owner, string id, int generation, string instance, int capacity, bool validLivingInstance) { return record != null && owner != 0L && record.OwnerId == owner && record.Id == id && generation > 0 && record.Generation == generation && !String.IsNullOrWhiteSpace(instance) && record.ActiveZdo == instance && record.State == CompanionState.Active && capacity >= 0 && capacity <= 64 && record.Slot >= 0 && record.Slot < capacity && validLivingInstance; }

        public static bool TryRecordKill(RosterData data, string companionId, int generation, string eventId)
        {
            // Without the grace flag, only an Active companion of the matching generation is
            // credited.
            return TryRecordKill(data, companionId, generation, eventId, false);
        }

        public static bool TryRecordKill(RosterData data, string companionId, int generation, string eventId, bool allowRecentlyRetiredGeneration)
        {
            if (data == null) throw new ArgumentNullException("data");
            if (String.IsNullOrWhiteSpace(eventId) || eventId.Length > 256) throw new ArgumentException("A stable kill event ID of at most 256 characters is required.", "eventId");
            // A known event ID returns false, so a repeated report adds no second kill; the event
            // is stored only on success, so a rejected event can be retried later.
            if (data.KillEvents.Contains(eventId)) return false;
            CompanionRecord record = data.Companions.Find(delegate (CompanionRecord item) { return item.Id == companionId; });
            if (record == null || generation <= 0 || record.Generation != generation) return false;
            // With the flag, a kill that arrives after a recall or death still counts while the
            // generation matches, which lasts until the next summon increments it.
            bool retirementWithinGrace = record.State == CompanionState.Available || record.State == CompanionState.Recalling || record.State == CompanionState.Recovering;
            if (record.State != CompanionState.Active && !(allowRecentlyRetiredGeneration && retirementWithinGrace)) return false;
            if (record.Kills == Int64.MaxValue) return false;
            record.Kills++;
            data.KillEvents.Add(eventId);
            return true;
        }

        public static bool TryRecordLeasedKill(RosterData data, string companionId, int reportedGeneration, string eventId)
        {
            if (data == null) throw new ArgumentNullException("data");
            if (String.IsNullOrWhiteSpace(eventId) || eventId.Length > 256) throw new ArgumentException("A stable kill event ID of at most 256 characters is required.", "eventId");
            if (data.KillEvents.Contains(eventId)) return false;
            CompanionRecord record = data.Companions.Find(delegate (CompanionRecord item) { return item.Id == companionId; });
            // Any generation from 1 up to the current one is accepted, in any state: with
            // Generation 5, a report from generation 3 counts and one from generation 6 is
            // refused.
            if (record == null || reportedGeneration <= 0 || reportedGeneration > record.Generation || record.Kills == Int64.MaxValue) return false;
            record.Kills++;
            data.KillEvents.Add(eventId);
            return true;
        }

        public static bool TryRecordSharedKill(RosterData data, string killerId, IEnumerable<string> eligibleRecipientIds, string eventId)
        {
            if (data == null) throw new ArgumentNullException("data");
            if (eligibleRecipientIds == null) throw new ArgumentNullException("eligibleRecipientIds");
            if (String.IsNullOrWhiteSpace(eventId) || eventId.Length > 256) throw new ArgumentException("A stable kill event ID of at most 256 characters is required.", "eventId");
            if (data.KillEvents.Contains(eventId)) return false;
            CompanionRecord killer = data.Companions.Find(delegate (CompanionRecord item) { return item.Id == killerId; });
            if (killer == null || killer.OwnerId == 0L || killer.Kills < 0L || killer.Kills == Int64.MaxValue) return false;
            // The killer is credited once even if its own ID is also in the list, and repeated
            // recipient IDs are skipped the same way.
            var ids = new HashSet<string>(StringComparer.Ordinal) { killer.Id };
            var recipients = new List<CompanionRecord> { killer };
            foreach (string id in eligibleRecipientIds)
            {
                // Validate the whole caller-supplied batch before mutating anything.
                // This keeps null or replayed input from partially crediting a kill.
                if (id == null) return false;
                if (!ids.Add(id)) continue;
                CompanionRecord candidate = data.Companions.Find(delegate (CompanionRecord item) { return item.Id == id; });
                // Only existence, owner and kill overflow are checked here; live state, health and
                // distance are the tests in CanShareKill.
                if (candidate == null || candidate.OwnerId != killer.OwnerId || candidate.Kills < 0L || candidate.Kills == Int64.MaxValue) return false;
                recipients.Add(candidate);
            }
            foreach (CompanionRecord record in recipients) record.Kills++;
            data.KillEvents.Add(eventId);
            return true;
        }

        public static bool TryBeginSummon(CompanionRecord record, DateTime nowUtc)
        {
            RequireUtc(nowUtc);
            if (record == null) throw new ArgumentNullException("record");
            // Refused while the cooldown in ReadyAtUtcTicks is still running, or when Generation
            // would overflow.
            if ((record.State != CompanionState.Available && record.State != CompanionState.Recovering) || record.ReadyAtUtcTicks > nowUtc.Ticks || record.Generation == Int32.MaxValue) return false;
            // The new generation makes reports about the previous instance fail their generation
            // checks. Revision and sequence restart at 0, so AcceptsSample takes the new
            // instance's samples once their revision or sequence is positive. Health is left as it
            // is.
            record.Generation++;
            record.State = CompanionState.Spawning;
            record.ActiveZdo = String.Empty;
            record.ReadyAtUtcTicks = 0;
            record.AppliedStateRevision = 0;
            record.AppliedHealthSequence = 0;
            return true;
        }
        public static bool TryActivate(CompanionRecord record, int generation, string activeZdo)
        {
            if (record == null) throw new ArgumentNullException("record");
            // The identity is checked before the state, so a malformed one throws even when the
            // transition would be refused.
            if (String.IsNullOrWhiteSpace(activeZdo) || activeZdo.Length > 128) throw new ArgumentException("A network identity is required.", "activeZdo");
            if (record.State != CompanionState.Spawning || record.Generation != generation) return false;
            record.ActiveZdo = activeZdo;
            record.State = CompanionState.Active;
            return true;
        }
        public static bool TryBeginRecall(CompanionRecord record, int generation, float health)
        {
            if (record == null) throw new ArgumentNullException("record");
            if (Single.IsNaN(health) || Single.IsInfinity(health) || health <= 0f) throw new ArgumentOutOfRangeException("health");
            if (record.State != CompanionState.Active || record.Generation != generation) return false;
            // The positive health checked above is kept in the record while the companion leaves.
            record.Health = health;
            record.State = CompanionState.Recalling;
            return true;
        }
        public static bool TryCompleteRecall(CompanionRecord record, int generation)
        {
            if (record == null) throw new ArgumentNullException("record");
            if (record.State != CompanionState.Recalling || record.Generation != generation) return false;
            // ReadyAtUtcTicks is still 0 from the summon, so a recalled companion can be summoned
            // again at once.
            record.ActiveZdo = String.Empty;
            record.State = CompanionState.Available;
            return true;
        }
        public static bool TryRecordDeath(CompanionRecord record, int generation, DateTime nowUtc, double cooldownSeconds)
        {
            RequireUtc(nowUtc);
            if (record == null) throw new ArgumentNullException("record");
            if (Double.IsNaN(cooldownSeconds) || Double.IsInfinity(cooldownSeconds) || cooldownSeconds < 0) throw new ArgumentOutOfRangeException("cooldownSeconds");
            if (record.State != CompanionState.Active || record.Generation != generation) return false;
            // The ready time is now plus the cooldown, for example 330 seconds later; AddSeconds
            // throws past DateTime.MaxValue before any field changes.
            long ready = nowUtc.AddSeconds(cooldownSeconds).Ticks;
            record.State = CompanionState.Recovering;
            record.ActiveZdo = String.Empty;
            record.Health = -1f;
            record.ReadyAtUtcTicks = ready;
            return true;
        }
        public static bool TryRename(CompanionRecord record, long ownerId, int generation, string activeZdo, string name, string authorId, bool allowRecentlyRetiredGeneration = false)
        {
            if (record == null) throw new ArgumentNullException("record");
            string nextName;
            // IsValid checks the raw name before TryNormalize trims it, so a null name is refused
            // and untrimmed whitespace counts toward the 10-unit limit.
            if (ownerId == 0L || record.OwnerId != ownerId || generation <= 0 || record.Generation != generation || String.IsNullOrWhiteSpace(activeZdo) || activeZdo.Length > 128 || !CompanionNameRules.IsValid(name, authorId) || !CompanionNameRules.TryNormalize(name, out nextName)) return false;
            bool liveIdentityRequired = record.State == CompanionState.Active || record.State == CompanionState.Recalling;
            bool recentlyRetired = record.State == CompanionState.Available || record.State == CompanionState.Recovering;
            // Active and Recalling companions need the caller's identity to equal ActiveZdo.
            // Available and Recovering ones are renamed only with the flag, and Spawning ones
            // never.
            if (liveIdentityRequired ? record.ActiveZdo != activeZdo : !(allowRecentlyRetiredGeneration && recentlyRetired)) return false;
            record.CustomName = nextName; record.CustomNameAuthor = authorId;
            return true;
        }
        /// <summary>
        /// Local and Unspecified timestamps throw, so the ticks that summon and death compare or
        /// store are UTC.
        /// </summary>
        private static void RequireUtc(DateTime value) { if (value.Kind != DateTimeKind.Utc) throw new ArgumentException("Use a UTC timestamp."); }
        private static bool Finite(float value) { return !Single.IsNaN(value) && !Single.IsInfinity(value); }
    }
}
