/*
 * Checks two parts of the config code. ConfigDocument parses INI-style UTF-8 bytes into
 * section-and-key values and renders them back. ConfigSchema turns those values into typed rules,
 * migrates older section and key names such as Kampf and Befehle, and rejects markers and values
 * it cannot use.
 */
using System;
using System.Text;
using TrollCompanion.Runtime;
using Xunit;

namespace TrollCompanion.Tests;

public class ConfigTests
{
    private static byte[] Bytes(string text) => Encoding.UTF8.GetBytes(text);

    [Theory]
    [InlineData("[a]b]\nx = 1")]
    [InlineData("[ ]")]
    [InlineData("x = 1\n[a]")]
    [InlineData("[a]\n= 1")]
    [InlineData("[a]\nx\u001Fy = 1")]
    [InlineData("[a]\nx = 1\0")]
    [InlineData("[a]\nx = 1\nx = 2")]
    public void DocumentRefusesMalformedOrDuplicateLines(string text)
    {
        // Each row breaks one rule: a ']' inside a section name, a blank section name, or a key
        // before any section. The others are an empty key, a control character in a key, a NUL,
        // and a key repeated within one section.
        Assert.Throws<ArgumentException>(() => ConfigDocument.Parse(Bytes(text)));
    }

    [Fact]
    public void DocumentReadsTrimmedCaseSensitiveValuesAndRendersBack()
    {
        // The bytes start with a UTF-8 byte order mark, which the parser has to skip.
        byte[] bom = { 0xef, 0xbb, 0xbf };
        byte[] body = Bytes("# note\n; note\n[ A ]\n  k = v = w  \nK =\n[B]\nk = 1\n");
        byte[] bytes = new byte[bom.Length + body.Length];
        bom.CopyTo(bytes, 0);
        body.CopyTo(bytes, bom.Length);

        ConfigDocument document = ConfigDocument.Parse(bytes);

        // Lines starting with # or ; are dropped, and section names and values are trimmed. Only
        // the first '=' splits, so "k = v = w" yields "v = w". Keys are case-sensitive, so k and K
        // in [A] plus k in [B] make three values.
        Assert.Equal(3, document.Values.Count);
        Assert.Equal("v = w", document.Values[ConfigDocument.Id("A", "k")]);
        Assert.Equal("", document.Values[ConfigDocument.Id("A", "K")]);
        // Rendering with the schema definitions and parsing again gives the same values.
        ConfigDocument again = ConfigDocument.Parse(document.Render(ConfigSchema.Definitions));
        Assert.Equal(document.Values, again.Values);
    }

    [Fact]
    public void LegacyFileIsMigratedWithForcedBaseMultipliers()
    {
        ConfigCandidate candidate = ConfigSchema.Parse(Bytes(
            "[Kampf]\nGrundLebenMultiplikator = 3\nGrundSchadenMultiplikator = 4\n[Befehle]\nBefehlsreichweite = 50\nKampfRadius = 30\n"
            + "[Commands]\nCombatRadius = 35\n[Custom]\nKeep = me\n"));

        // CommandRange comes from the legacy Befehlsreichweite. CombatRadius takes the current
        // [Commands] value of 35 over the legacy 30. The legacy base multipliers 3 and 4 are
        // replaced by 2, and FirstStarKills gets its default of 25.
        Assert.Equal(50f, candidate.Rules.CommandRange);
        Assert.Equal(35f, candidate.Rules.CombatRadius);
        Assert.Equal(2f, candidate.Rules.BaseHealthMultiplier);
        Assert.Equal(2f, candidate.Rules.BaseDamageMultiplier);
        Assert.Equal(2f, candidate.Values[ConfigDocument.Id("Combat", "BaseHealthMultiplier")]);
        Assert.Equal(25, candidate.Values[ConfigDocument.Id("Progression", "FirstStarKills")]);
        Assert.NotNull(candidate.MigrationBytes);
        // The migrated text carries the version marker, the current names and the [Custom]
        // section. It keeps none of the legacy names.
        string text = Encoding.UTF8.GetString(candidate.MigrationBytes);
        Assert.Contains("MigrationVersion = 1\n", text);
        Assert.Contains("CommandRange = 50\n", text);
        Assert.Contains("BaseHealthMultiplier = 2\n", text);
        Assert.Contains("Keep = me\n", text);
        foreach (string legacy in new[] { "Kampf", "Befehle", "GrundLebenMultiplikator", "Befehlsreichweite" })
        {
            Assert.DoesNotContain(legacy, text);
        }

        // The migrated bytes parse again without a further migration and give equal rules and
        // values.
        ConfigCandidate reparsed = ConfigSchema.Parse(candidate.MigrationBytes);
        Assert.Null(reparsed.MigrationBytes);
        Assert.Equal(candidate.Rules.Serialize(), reparsed.Rules.Serialize());
        Assert.Equal(candidate.Values, reparsed.Values);
    }

    [Fact]
    public void CurrentFileKeepsValuesAndIgnoresLegacyKeys()
    {
        ConfigCandidate candidate = ConfigSchema.Parse(Bytes(
            "[Configuration]\nMigrationVersion = 1\n[Combat]\nBaseHealthMultiplier = 3\n[Befehle]\nBefehlsreichweite = 50\n[Input]\nFollow = K\n"));

        // With MigrationVersion 1 already present, nothing is migrated. The legacy keys are
        // ignored, so CommandRange keeps its default of 80, and the base multiplier of 3 is kept
        // rather than forced to 2.
        Assert.Null(candidate.MigrationBytes);
        Assert.Equal(3f, candidate.Rules.BaseHealthMultiplier);
        Assert.Equal(80f, candidate.Rules.CommandRange);
        Assert.Equal("K", candidate.Values[ConfigDocument.Id("Input", "Follow")]);
    }

    [Theory]
    [InlineData("[Configuration]\nMigrationVersion = 2\n", "migration version")]
    [InlineData("[Commands]\nCommandRange = far\n", "[Commands] CommandRange")]
    [InlineData("[Progression]\nMaxStars = 2.5\n", "[Progression] MaxStars")]
    [InlineData("[Commands]\nCommandRange = 0\n", "positive")]
    public void SchemaRefusesUnsupportedMarkerAndInvalidValues(string text, string message)
    {
        // The error text names the cause: an unknown migration version, or the section and key of
        // a value that is not a number, not a whole number, or not positive.
        ArgumentException error = Assert.ThrowsAny<ArgumentException>(() => ConfigSchema.Parse(Bytes(text)));
        Assert.Contains(message, error.Message);
    }

    [Fact]
    public void SchemaChecksShortcutsWithCallback()
    {
        // The callback checks each shortcut name, and the FormatException it throws surfaces as an
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => ConfigSchema.Parse(Bytes("[Input]\nRecall = Bogus\n"), key =>
        {
            if (key == "Bogus")
            {
                throw new FormatException("bad key");
            }
        }));
    }
}
