/*
 * Root of the persisted roster for one world, holding the schema version, the companion records
 * and the IDs of kill events already counted. Clone makes a deep copy whose records and event list
 * can change without touching the source. Validate checks a loaded roster against its world and
 * throws SerializationException at the first bad field, duplicate or state contradiction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Serialization;

namespace TrollCompanion.Core
{
    [DataContract]
    public sealed class RosterData
    {
        [DataMember(Order = 1, IsRequired = true)] public int SchemaVersion { get; set; } = 3;
        [DataMember(Order = 2, IsRequired = true)] public long WorldId { get; set; }
        [DataMember(Order = 3, IsRequired = true)] public List<CompanionRecord> Companions { get; set; } = new List<CompanionRecord>();
        /// <summary>
        /// Every counted kill event ID stays here so that RosterOperations can refuse to count the
        /// same event twice.
        /// </summary>
        [DataMember(Order = 4, IsRequired = true)] public List<string> KillEvents { get; set; } = new List<string>();

        public RosterData Clone()
        {
            RosterData clone = new RosterData { SchemaVersion = SchemaVersion, WorldId = WorldId };
            // Each record is cloned, while the event IDs are strings, so copying the list is
            // enough.
            foreach (CompanionRecord record in Companions) clone.Companions.Add(record.Clone());
            clone.KillEvents.AddRange(KillEvents);
            return clone;
        }

        public void Validate(long expectedWorldId)
        {
            // Only schema 3 is accepted; any other version is refused, not migrated.
            if (SchemaVersion != 3) throw new SerializationException("Unsupported roster schema version: " + SchemaVersion);
            if (WorldId != expectedWorldId) throw new SerializationException("Roster belongs to a different world.");
            if (Companions == null || KillEvents == null) throw new SerializationException("Roster collections are missing.");

            // IDs are compared as parsed GUIDs in N form with case ignored, so the same GUID
            // written in another format counts as a duplicate.
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Keys of the form owner:slot, so each owner holds each slot at most once.
            var owners = new HashSet<string>(StringComparer.Ordinal);
            var activeIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (CompanionRecord record in Companions)
            {
                Guid parsed;
                // HasValidBasis rejects records whose stored maximum no longer matches the health
                // formula they record as applied.
                if (record == null || !Guid.TryParse(record.Id, out parsed) || !ids.Add(parsed.ToString("N")) || record.OwnerId == 0 || record.Slot < 0 || record.Slot >= 64 || !owners.Add(record.OwnerId.ToString(CultureInfo.InvariantCulture) + ":" + record.Slot.ToString(CultureInfo.InvariantCulture)) || record.Generation < 0 || record.Kills < 0 || Single.IsNaN(record.Health) || Single.IsInfinity(record.Health) || record.ReadyAtUtcTicks < 0 || record.ReadyAtUtcTicks > DateTime.MaxValue.Ticks || record.ActiveZdo == null || record.ActiveZdo.Length > 128 || !CompanionNameRules.IsValid(record.CustomName, record.CustomNameAuthor) || !CompanionHealth.HasValidBasis(record) || !Enum.IsDefined(typeof(CompanionState), record.State)) throw new SerializationException("Roster contains an invalid or duplicate companion.");
                if (record.State == CompanionState.Active && String.IsNullOrWhiteSpace(record.ActiveZdo)) throw new SerializationException("Active companion has no network identity.");
                // Identities must be unique across all records, including Spawning and Recalling
                // ones, which may hold one or not.
                if (record.ActiveZdo.Length != 0 && !activeIds.Add(record.ActiveZdo)) throw new SerializationException("Two companions share a network identity.");
                if ((record.State == CompanionState.Available || record.State == CompanionState.Recovering) && record.ActiveZdo.Length != 0) throw new SerializationException("Inactive companion has an active network identity.");
            }
            var events = new HashSet<string>(StringComparer.Ordinal);
            foreach (string eventId in KillEvents)
            {
                // Kill event IDs are matched exactly, unlike companion IDs.
                if (String.IsNullOrWhiteSpace(eventId) || eventId.Length > 256 || !events.Add(eventId)) throw new SerializationException("Roster contains an invalid or duplicate kill event.");
            }
        }
    }
}
