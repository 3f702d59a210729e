/*
 * Checks three CombatBalance rules: the resistance compensation factor, the star multiplier, and
 * the range check on penetration and boss factor.
 */
using System;
using TrollCompanion.Core;
using Xunit;

namespace TrollCompanion.Tests;

public class CombatBalanceTests
{
    [Theory]
    [InlineData(0.5f, 0.75f, 1.75f)]
    [InlineData(0.25f, 1f, 4f)]
    [InlineData(0.5f, 0f, 1f)]
    [InlineData(1.5f, 0.75f, 1f)]
    [InlineData(0f, 0.75f, 1f)]
    public void ResistanceCompensationOnlyTouchesPartialResistance(float coefficient, float penetration, float factor)
    {
        // The rows fit 1 + penetration × (1 / coefficient − 1). For example, 0.5 and 0.75 give 1 +
        // 0.75 × 1 = 1.75. A coefficient of 0, or of 1 or more, gives 1, and so does zero
        // penetration.
        Assert.Equal(factor, CombatBalance.CompensateResistance(coefficient, penetration), 5);
    }

    [Fact]
    public void StarMultiplierAddsPerStarFraction()
    {
        // This fits base × (1 + stars × fraction), here 2 × (1 + 3 × 0.5) = 5. A zero base,
        // negative stars, a negative fraction and a result beyond float range all throw.
        Assert.Equal(5f, CombatBalance.StarMultiplier(2f, 3, 0.5f));
        Assert.Equal(2f, CombatBalance.StarMultiplier(2f, 0, 1f));
        Assert.Throws<ArgumentOutOfRangeException>(() => CombatBalance.StarMultiplier(0f, 1, 1f));
        Assert.Throws<ArgumentOutOfRangeException>(() => CombatBalance.StarMultiplier(2f, -1, 1f));
        Assert.Throws<ArgumentOutOfRangeException>(() => CombatBalance.StarMultiplier(2f, 1, -0.5f));
        Assert.Throws<ArgumentOutOfRangeException>(() => CombatBalance.StarMultiplier(float.MaxValue, 100, 1f));
    }

    [Theory]
    [InlineData(0f, 0f, true)]
    [InlineData(1f, 1e6f, true)]
    [InlineData(-0.1f, 0.5f, false)]
    [InlineData(1.1f, 0.5f, false)]
    [InlineData(0.5f, -1f, false)]
    [InlineData(0.5f, 2e6f, false)]
    [InlineData(0.5f, float.NaN, false)]
    public void ValidateBoundsPenetrationAndBossFactor(float penetration, float boss, bool valid)
    {
        // Penetration must lie in 0 to 1 and the boss factor in 0 to 1e6, both ends included. NaN
        // is refused as out of range.
        Exception error = Record.Exception(() => CombatBalance.Validate(penetration, boss));
        Assert.Equal(valid, error == null);
        Assert.True(valid || error is ArgumentOutOfRangeException);
    }
}
