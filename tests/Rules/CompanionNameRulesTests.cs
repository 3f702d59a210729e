/*
 * Checks CompanionNameRules. TryNormalize and Normalize trim a companion name and check its length
 * and characters, and IsValid checks a raw name together with its author text.
 */
using System;
using TrollCompanion.Core;
using Xunit;

namespace TrollCompanion.Tests;

public class CompanionNameRulesTests
{
    [Theory]
    [InlineData(null, true, "")]
    [InlineData("  Grok  ", true, "Grok")]
    [InlineData("   Tenletters   ", true, "Tenletters")]
    [InlineData("Elevenchars", false, "")]
    [InlineData("Gr\tok", false, "")]
    [InlineData("\uD83D\uDC3Bbear", true, "\uD83D\uDC3Bbear")]
    [InlineData("\uD83D\uDC3Bbear12345", false, "")]
    public void TryNormalizeTrimsAndChecksLength(string value, bool ok, string normalized)
    {
        // The rows fit a limit of ten UTF-16 chars after trimming. The bear emoji takes two chars,
        // so with "bear12345" it makes eleven and fails. Null normalises to an empty name, and an
        // inner tab is refused.
        Assert.Equal(ok, CompanionNameRules.TryNormalize(value, out string result));
        Assert.Equal(normalized, result);
        if (!ok)
        {
            Assert.Throws<ArgumentException>(() => CompanionNameRules.Normalize(value));
        }
    }

    [Fact]
    public void IsValidChecksRawNameAndAuthor()
    {
        // Raw names are not trimmed, so a leading space fails. The author may be empty-free up to
        // 256 chars; null, 257 chars and a newline are refused.
        Assert.True(CompanionNameRules.IsValid("", new string('a', 256)));
        Assert.False(CompanionNameRules.IsValid(null, "a"));
        Assert.False(CompanionNameRules.IsValid(" Tenletters", "a"));
        Assert.False(CompanionNameRules.IsValid("Bob", new string('a', 257)));
        Assert.False(CompanionNameRules.IsValid("Bob", null));
        Assert.False(CompanionNameRules.IsValid("Bob", "a\nb"));
        // Lone surrogates cannot travel through attribute data, so they are built here.
        Assert.False(CompanionNameRules.IsValid("bad\uD83D", "a"));
        Assert.False(CompanionNameRules.IsValid("\uDC3Bbad", "a"));
        // A high surrogate followed by an ordinary letter is also refused.
        Assert.False(CompanionNameRules.TryNormalize("\uD83Dx", out _));
    }
}
