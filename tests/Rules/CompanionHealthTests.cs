/*
 * Checks how CompanionHealth rescales saved health when the health tuning or the star count
 * changes. It also checks how Apply writes the result and its basis into a CompanionRecord, how
 * HasValidBasis judges that basis, and which health samples AcceptsSample takes by generation,
 * revision and sequence.
 */
using System;
using TrollCompanion.Core;
using Xunit;

namespace TrollCompanion.Tests;

public class CompanionHealthTests
{
    [Theory]
    [InlineData(150f, 300f, 0, 400f, 1f, 0, 200f, 400f)]      // tuning change keeps the fraction
    [InlineData(600f, 1200f, 0, 1200f, 1f, 1, 600f, 2400f)]   // star gain keeps absolute health
    [InlineData(2000f, 2400f, 1, 1200f, 1f, 0, 1200f, 1200f)] // star loss clamps to new maximum
    [InlineData(5000f, 1200f, 0, 1200f, 1f, 1, 1200f, 2400f)] // above old maximum is capped first
    [InlineData(-5f, 1200f, 0, 1200f, 1f, 2, -1f, 3600f)]     // death marker survives
    [InlineData(500f, 0f, -1, 1200f, 1f, 0, 500f, 1200f)]     // legacy basis is not rescaled
    public void CalculateRescalesSavedHealth(float health, float oldMax, int oldStars, float newBase, float perStar, int newStars, float expected, float max)
    {
        // The maximum is newBase × (1 + perStar × newStars), so 1200 with one star gives 2400. A
        // tuning change keeps the fraction: 150 of 300 becomes 200 of 400. A star change keeps the
        // absolute value, clamped to the new maximum. Any negative health comes back as -1. A
        // maximum of 0 with -1 stars is a legacy basis and is not rescaled.
        CompanionHealthResult result = CompanionHealth.Calculate(health, oldMax, oldStars, newBase, perStar, newStars);
        Assert.Equal(expected, result.Health, 3);
        Assert.Equal(max, result.MaxHealth);
    }

    [Theory]
    [InlineData(0f, 0)]
    [InlineData(1200f, -1)]
    [InlineData(-1f, 0)]
    public void CalculateRefusesMixedBasis(float oldMax, int oldStars)
    {
        // A zero old maximum is allowed only together with -1 stars, and -1 stars only with a zero
        // maximum. A negative maximum is refused.
        Assert.Throws<ArgumentException>(() => CompanionHealth.Calculate(100f, oldMax, oldStars, 1200f, 1f, 0));
    }

    [Fact]
    public void ApplyStoresBasisThatValidates()
    {
        CompanionRecord record = new CompanionRecord { Health = 700f };
        Assert.True(CompanionHealth.HasValidBasis(record));

        // Legacy health is only clamped (to the floor maximum 1); the later tuning change keeps the
        // full bar and the star gain does not heal beyond it.
        CompanionHealth.Apply(record, 0.25f, 1f, 0);
        Assert.Equal((1f, 1f, 0), (record.Health, record.StoredMaxHealth, record.AppliedStars));
        // From 1 of 1 at zero stars, the new base of 1200 keeps the full fraction. That gives
        // 1200, and two stars then raise only the maximum, to 1200 × 3 = 3600.
        CompanionHealth.Apply(record, 1200f, 1f, 2);

        Assert.Equal((1200f, 3600f, 2, 1200f, 1f), (record.Health, record.StoredMaxHealth, record.AppliedStars, record.AppliedBaseHealth, record.AppliedHealthPerStar));
        Assert.True(CompanionHealth.HasValidBasis(record));
        // The basis is refused when the stored maximum disagrees with base × (1 + perStar ×
        // stars). It is also refused when health exceeds the maximum, or when only some basis
        // fields are set, as in the legacy record.
        record.StoredMaxHealth = 3000f;
        Assert.False(CompanionHealth.HasValidBasis(record));
        record.StoredMaxHealth = 3600f;
        record.Health = 3601f;
        Assert.False(CompanionHealth.HasValidBasis(record));
        CompanionRecord legacy = new CompanionRecord { AppliedBaseHealth = 1200f };
        Assert.False(CompanionHealth.HasValidBasis(legacy));
    }

    [Fact]
    public void SamplesMustAdvanceWithinGeneration()
    {
        CompanionRecord record = new CompanionRecord { Generation = 2, AppliedStateRevision = 5, AppliedHealthSequence = 10 };
        // Before Apply, the sample equal to the stored counters is accepted. After Apply, the same
        // sample is refused.
        Assert.True(CompanionHealth.AcceptsSample(record, 2, 5, 10));
        CompanionHealth.Apply(record, 1200f, 1f, 0);

        // A different generation is refused, and so is an older revision. Within one revision the
        // sequence must rise, but a newer revision accepts any sequence, even 0.
        Assert.False(CompanionHealth.AcceptsSample(record, 1, 6, 11));
        Assert.False(CompanionHealth.AcceptsSample(record, 2, 4, 11));
        Assert.False(CompanionHealth.AcceptsSample(record, 2, 5, 10));
        Assert.True(CompanionHealth.AcceptsSample(record, 2, 5, 11));
        Assert.True(CompanionHealth.AcceptsSample(record, 2, 6, 0));
    }
}
