/*
 * Checks three Progression rules: capacity read from a skill milestone curve, stars and next
 * thresholds from kill counts with growing requirements, and a death cooldown that falls as the
 * skill rises. Malformed curves and out-of-range inputs are refused.
 */
using System;
using TrollCompanion.Core;
using Xunit;

namespace TrollCompanion.Tests;

public class ProgressionTests
{
    /// <summary>
    /// Comma-separated skill:capacity pairs.
    /// </summary>
    private const string Curve = "0:2,50:3,100:4";

    [Theory]
    [InlineData(-10f, 2)]
    [InlineData(0f, 2)]
    [InlineData(49.9f, 2)]
    [InlineData(50f, 3)]
    [InlineData(100f, 4)]
    public void CapacityFollowsMilestones(float skill, int capacity)
    {
        // Skill below the first milestone still gets its capacity, and 49.9 stays at 2 until 50 is
        // reached.
        Assert.Equal(capacity, Progression.Capacity(skill, Curve));
    }

    [Theory]
    [InlineData("10:2")]
    [InlineData("0:2,50")]
    [InlineData("0:2,0:3")]
    [InlineData("0:3,50:2")]
    [InlineData("0:2,101:3")]
    [InlineData("0:65")]
    public void CapacityRefusesMalformedMilestones(string milestones)
    {
        // The rows are refused for these reasons: the first milestone is not at 0, a value is
        // missing, or a skill repeats. The others are a falling capacity, a skill above 100, and a
        // capacity of 65.
        Assert.Throws<ArgumentException>(() => Progression.Capacity(0f, milestones));
    }

    [Theory]
    [InlineData(24L, 0, 25L)]
    [InlineData(25L, 1, 75L)]
    [InlineData(74L, 1, 75L)]
    [InlineData(75L, 2, null)]
    public void StarsAndNextThresholdGrowByFactor(long kills, int stars, long? next)
    {
        // The first star needs 25 kills and the second 25 × 2 = 50 more, so 75 in total. At the
        // maximum of two stars the next threshold is null.
        Assert.Equal(stars, Progression.Stars(kills, 25, 2.0, 2));
        Assert.Equal(next, Progression.NextStarThreshold(kills, 25, 2.0, 2));
    }

    [Fact]
    public void StarRequirementsRoundUp()
    {
        // 5, then ceil(7.5) = 8, then ceil(11.25) = 12.
        Assert.Equal(1, Progression.Stars(12, 5, 1.5, 5));
        // Requirements add up: two stars need 5 + 8 = 13 kills, so 12 gives one and 24 gives two.
        // The third star needs 5 + 8 + 12 = 25.
        Assert.Equal(2, Progression.Stars(24, 5, 1.5, 5));
        Assert.Equal(25L, Progression.NextStarThreshold(13, 5, 1.5, 5));
    }

    [Theory]
    [InlineData(0f, 30d)]
    [InlineData(50f, 17.5d)]
    [InlineData(100f, 5d)]
    [InlineData(250f, 5d)]
    public void DeathCooldownIsLinearInBloodMagic(float skill, double seconds)
    {
        // The rows fit 30 − 25 × skill / 100, held at 5 from skill 100 upward. For example, 50
        // gives 30 − 12.5 = 17.5.
        Assert.Equal(seconds, Progression.DeathCooldown(skill, 30, 5), 6);
    }

    [Fact]
    public void InvalidInputsAreRefused()
    {
        // Errors are raised for a minimum above the maximum, a NaN skill, a growth factor below 1,
        // and negative kills.
        Assert.Throws<ArgumentException>(() => Progression.DeathCooldown(0f, 5, 30));
        Assert.Throws<ArgumentOutOfRangeException>(() => Progression.DeathCooldown(float.NaN, 30, 5));
        Assert.Throws<ArgumentOutOfRangeException>(() => Progression.Stars(0, 25, 0.5, 2));
        Assert.Throws<ArgumentOutOfRangeException>(() => Progression.NextStarThreshold(-1, 25, 2, 2));
    }
}
