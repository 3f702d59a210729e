/*
 * Checks that RuntimeRules refuses out-of-range fields in both Validate and Serialize. It also
 * checks that the text form reads back to the same text, while an altered, added, duplicated,
 * malformed or misplaced line is refused.
 */
using System;
using TrollCompanion.Runtime;
using Xunit;

namespace TrollCompanion.Tests;

public class RuntimeRulesTests
{
    [Theory]
    [InlineData("CapacityCurve", "0:2,50:1")]
    [InlineData("Variant", "Swamp")]
    [InlineData("MaxStars", 21)]
    [InlineData("StarGrowth", 0.5d)]
    [InlineData("HealthCostMultiplier", -1f)]
    [InlineData("CommandRange", 0f)]
    [InlineData("DeathCooldownMinimum", 31f)]
    [InlineData("ResistancePenetration", 1.5f)]
    [InlineData("DeathCooldownStart", 4e7f)]
    [InlineData("EitrCostMultiplier", 2e6f)]
    [InlineData("FollowDistance", 2e5f)]
    public void ValidateRefusesOutOfRangeValue(string field, object value)
    {
        RuntimeRules rules = new RuntimeRules();
        // The defaults must pass first, so the exception can only come from the one field set
        // next.
        rules.Validate();
        // SetValue needs the boxed value to match the field's type, which is why the data rows mix
        // int, double and float literals.
        typeof(RuntimeRules).GetField(field).SetValue(rules, value);
        Assert.ThrowsAny<ArgumentException>(() => rules.Validate());
        // Serialize applies the same checks, so these values cannot be written out.
        Assert.ThrowsAny<ArgumentException>(() => rules.Serialize());
    }

    [Fact]
    public void SerializedRulesReadBackIdentically()
    {
        RuntimeRules rules = new RuntimeRules
        {
            CapacityCurve = "0:1,10:5",
            Variant = "Forest",
            StarGrowth = 1.5,
            MaxStars = 7,
            BloodMagicXp = 0.1f,
            DeathDrops = true,
            ProtectPlayers = false,
            CommandRange = 12.34f
        };
        string text = rules.Serialize();

        RuntimeRules read = RuntimeRules.ReadSerialized(text);

        Assert.StartsWith("TrollCompanionRules:1\n", text);
        // Serializing what was read must give the same text, which also shows the float 12.34
        // survives the round trip exactly.
        Assert.Equal(text, read.Serialize());
        Assert.Equal(12.34f, read.CommandRange);
        Assert.Equal("Forest", read.Variant);
        Assert.True(read.DeathDrops);
    }

    [Theory]
    [InlineData("MaxStars=2\n", "MaxStars=2\nExtra=1\n")]
    [InlineData("MaxStars=2\n", "Extra=2\n")]
    [InlineData("MaxStars=2\n", "MaxStars=2\nMaxStars=2\n")]
    [InlineData("MaxStars=2\n", "MaxStars=many\n")]
    [InlineData("Variant=Ashlands\n", "Variant=Swamp\n")]
    [InlineData("TrollCompanionRules:1\n", "TrollCompanionRules:2\n")]
    [InlineData("\nArrivalDistance=", "\n\nArrivalDistance=")]
    public void ReadSerializedRefusesAlteredSnapshot(string original, string replacement)
    {
        string text = new RuntimeRules().Serialize();
        // Makes sure each row really alters the text before the read is expected to fail. The last
        // row only inserts a blank line.
        Assert.Contains(original, text);

        Assert.ThrowsAny<ArgumentException>(() => RuntimeRules.ReadSerialized(text.Replace(original, replacement)));
    }
}
