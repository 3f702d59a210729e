/*
 * Defines five data-contract serializable states, from Available through Recovering.
 */
using System.Runtime.Serialization;

namespace TrollCompanion.Core;

[DataContract]
public enum CompanionState
{
    [EnumMember] Available,
    [EnumMember] Spawning,
    [EnumMember] Active,
    [EnumMember] Recalling,
    [EnumMember] Recovering
}
