/*
 * Holds the gameplay tuning values as public fields and converts them to and from a versioned,
 * line-based text snapshot. Serialize validates, then writes a header and one name=value line for
 * each public instance field in ordinal name order. ReadSerialized checks the header, collects the
 * lines, requires exactly the known set of field names, parses each value through ConfigDocument
 * and validates the result. Validate is the shared gate, so neither direction produces rules it
 * rejects, and Clone gives callers independent copies.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using TrollCompanion.Core;

namespace TrollCompanion.Runtime {
  public sealed class RuntimeRules {
    /// <summary>
    /// Reflected once. Ordinal name order fixes the line order in Serialize, and the array length
    /// is the exact field count ReadSerialized demands, so adding a public instance field also adds
    /// it to the snapshot format.
    /// </summary>
    private static readonly FieldInfo[] Fields = typeof(RuntimeRules).GetFields(BindingFlags.Instance | BindingFlags.Public)
      .OrderBy(field => field.Name, StringComparer.Ordinal).ToArray();

    public string CapacityCurve = "0:2,50:3,100:4";
    public string Variant = "Ashlands";
    public int FirstStarKills = 25;
    public double StarGrowth = 2;
    public int MaxStars = 2;
    public float BloodMagicXp = 0.25f;
    public bool ShareKillProgress = true;
    public float SharedKillRadius = 25;
    public float DeathCooldownStart = 30;
    public float DeathCooldownMinimum = 5;
    public float HealthPerStar = 1;
    public float DamagePerStar = 0.5f;
    public float BaseHealthMultiplier = 2;
    public float BaseDamageMultiplier = 2;
    public float ResistancePenetration = 0.75f;
    public float BossDamageMultiplier = 0.5f;
    public float EitrCostMultiplier = 1;
    public float HealthCostMultiplier = 1;
    public bool RefundFailedSummons = true;
    public float FollowDistance = 100;
    public float CommandRange = 80;
    public float ArrivalDistance = 4;
    public float CombatRadius = 25;
    public float StuckSeconds = 15;
    public bool ProtectPlayers = true;
    public bool ProtectTames = true;
    public bool ProtectStructures = true;
    public bool ProtectEnvironment = true;
    public bool DeathDrops;
    public bool DiagnosticOnly;

    /// <summary>
    /// A shallow copy is enough, because every field is a value type or an immutable string, so the
    /// copy shares nothing mutable with the original.
    /// </summary>
    public RuntimeRules Clone() => (RuntimeRules)MemberwiseClone();

    public void Validate() {
      if (CapacityCurve == null || CapacityCurve.Length > 2048 || CapacityCurve.IndexOfAny(new[] { '\r', '\n' }) >= 0) {
        throw new ArgumentException("Invalid capacity milestones.");
      }
      // The result is discarded; the call is made only for any exception it raises on a curve it
      // cannot use.
      Progression.Capacity(0, CapacityCurve);
      if (Variant != "Forest" && Variant != "Ashlands") throw new ArgumentException("TrollVariant must be Forest or Ashlands.");
      // With the defaults (25 kills, growth 2, MaxStars 2) this passes; growth 0.5, FirstStarKills
      // 0 or MaxStars 21 throws.
      if (FirstStarKills < 1 || MaxStars < 0 || MaxStars > 20 || !Finite(StarGrowth) || StarGrowth < 1 || StarGrowth > 1000000) {
        throw new ArgumentException("Star thresholds must be finite; MaxStars must be between 0 and 20 and StarGrowth between 1 and 1000000.");
      }
      // The float values widen to double for Finite. NaN is rejected before the sign check,
      // because NaN < 0 is false and NaN would otherwise slip through.
      foreach (var value in new[] { BloodMagicXp, DeathCooldownStart, DeathCooldownMinimum, HealthPerStar, DamagePerStar, EitrCostMultiplier, HealthCostMultiplier }) {
        if (!Finite(value) || value < 0) throw new ArgumentException("Costs, cooldowns, bonuses and star factors must be finite and nonnegative.");
      }
      foreach (var value in new[] { BaseHealthMultiplier, BaseDamageMultiplier, FollowDistance,
        CommandRange, ArrivalDistance, CombatRadius, StuckSeconds, SharedKillRadius }) {
        if (!Finite(value) || value <= 0) {
          throw new ArgumentException("Base multipliers, distances and movement timeout must be positive and finite.");
        }
      }
      // A start of 30 with a minimum of 5 passes; a minimum of 40 against a start of 30 throws.
      if (DeathCooldownMinimum > DeathCooldownStart) throw new ArgumentException("Death cooldown cannot increase with Blood Magic.");
      CombatBalance.Validate(ResistancePenetration, BossDamageMultiplier);
      // The limit is 365 × 86400 = 31536000 seconds.
      if (DeathCooldownStart > 365f * 86400f) throw new ArgumentException("Death cooldown cannot exceed 31536000 seconds (365 days).");
      foreach (var value in new[] { BloodMagicXp, HealthPerStar, DamagePerStar, BaseHealthMultiplier,
        BaseDamageMultiplier, EitrCostMultiplier, HealthCostMultiplier }) {
        if (value > 1000000) throw new ArgumentException("Multipliers and XP factors cannot exceed 1000000.");
      }
      foreach (var value in new[] { FollowDistance, CommandRange, ArrivalDistance, CombatRadius,
        StuckSeconds, SharedKillRadius }) {
        if (value > 100000) throw new ArgumentException("Distances and movement timeout cannot exceed 100000.");
      }
      // Checks the largest products the star bonuses can reach. With the defaults, health gives 2
      // × (1 + 2 × 1) = 6 and boss damage gives 2 × (1 + 2 × 0.5) × 0.5 = 2.
      if (!Finite(BaseHealthMultiplier * (1 + MaxStars * HealthPerStar)) ||
          !Finite(BaseDamageMultiplier * (1 + MaxStars * DamagePerStar) * BossDamageMultiplier)) {
        throw new ArgumentException("Combined combat multipliers must remain finite.");
      }
    }

    public string Serialize() {
      // Validating first means an invalid instance throws instead of being written out.
      Validate();
      var text = new StringBuilder("TrollCompanionRules:1\n");
      foreach (var field in Fields) {
        // Each line ends in '\n', so the text ends with an empty segment after Split, which
        // ReadSerialized skips.
        text.Append(field.Name).Append('=').Append(ConfigDocument.Format(field.GetValue(this))).Append('\n');
      }
      return text.ToString();
    }

    public static RuntimeRules ReadSerialized(string value) {
      // Caps the input at 32768 characters before any splitting.
      if (value == null || value.Length > 32768) throw new ArgumentException("Invalid rules snapshot size.");
      var lines = value.Split('\n');
      // The first line must match the version header exactly; another version or a leading blank
      // line is refused.
      if (lines.Length == 0 || lines[0] != "TrollCompanionRules:1") {
        throw new ArgumentException("Unsupported rules snapshot format.");
      }
      var fields = new Dictionary<string, string>(StringComparer.Ordinal);
      for (var index = 1; index < lines.Length; index++) {
        // Only the empty segment after the final newline is skipped; an empty line anywhere else
        // has no '=' and fails below.
        if (index == lines.Length - 1 && lines[index].Length == 0) continue;
        var separator = lines[index].IndexOf('=');
        // separator < 1 rejects a line with no '=' or with an empty name. Everything after the
        // first '=' is the value, so values may contain '='. TryAdd fails on a repeated name.
        if (separator < 1 || !fields.TryAdd(lines[index].Substring(0, separator), lines[index].Substring(separator + 1))) {
          throw new ArgumentException("Malformed or duplicate rules snapshot field.");
        }
      }
      // Equal counts plus a successful lookup of every known name below rule out unknown names: an
      // unknown name at the same count means a known name is missing.
      if (fields.Count != Fields.Length) throw new ArgumentException("Incomplete rules snapshot.");
      RuntimeRules result = new RuntimeRules();
      foreach (var field in Fields) {
        string serialized;
        if (!fields.TryGetValue(field.Name, out serialized)) throw new ArgumentException("Missing rules snapshot field: " + field.Name);
        // Every field of the fresh instance is overwritten, so constructor defaults never leak
        // into the result.
        field.SetValue(result, ConfigDocument.ParseValue(serialized, field.FieldType));
      }
      // Each value parses on its own, so the cross-field checks run only here.
      result.Validate();
      return result;
    }

    private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
  }
}
