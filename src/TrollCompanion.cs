/*
 * Boots a BepInEx plugin that initializes the runtime bridge and gameplay components, applies the
 * assembly's Harmony patches, forwards each frame to their Tick methods and tears everything down
 * in order. ConfigDocument decodes configuration bytes into a flat map keyed by section and key.
 * ConfigSchema.Parse then resolves each ConfigSetting from its current name, its legacy name or
 * its default, types the value, copies it onto a RuntimeRules field and returns a ConfigCandidate,
 * rendering rewritten bytes when the migration marker is absent. ConfigFileMonitor polls the file,
 * reports content only after it has settled, and can swap a file in place while keeping a backup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Jotunn.Utils;

namespace TrollCompanion
{
    /// <summary>
    /// The network compatibility attribute declares that every peer must run this mod and that
    /// versions must match down to the patch number.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid, "2.30.2")]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "de.lorveza.valheim.trollcompanion";
        public const string PluginName = "TrollCompanion";
        public const string PluginVersion = "0.2.10";

        private Harmony harmony;

        /// <summary>
        /// The bridge is initialized first, receiving the BepInEx logger, config file and plugin
        /// instance before the gameplay components start. Patches are applied last, so no patched
        /// method can run before these components are initialized.
        /// </summary>
        private void Awake()
        {
            Runtime.RuntimeBridge.Initialize(Logger, Config, this);
            Gameplay.PrefabCatalog.Initialize();
            Gameplay.StaffControls.Initialize();
            Gameplay.CompanionPanel.Initialize();

            harmony = new Harmony(PluginGuid);
            // PatchAll scans the whole assembly for Harmony-annotated classes; the instance is
            // kept so OnDestroy can remove exactly these patches by their id.
            harmony.PatchAll(typeof(Plugin).Assembly);

            Logger.LogInfo("TrollCompanion loaded");
        }

        /// <summary>
        /// Called once per frame; within a frame the bridge ticks before the panel and the staff
        /// controls.
        /// </summary>
        private void Update()
        {
            Runtime.RuntimeBridge.Tick();
            Gameplay.CompanionPanel.Tick();
            Gameplay.StaffControls.Tick();
        }

        private void OnDestroy()
        {
            // Shutdown runs before DisposeSettings so the bridge stops using the settings before
            // they are released.
            Runtime.RuntimeBridge.Shutdown();
            Gameplay.CompanionPanel.Shutdown();
            Runtime.RuntimeBridge.DisposeSettings();
            Gameplay.StaffControls.Shutdown();
            Gameplay.PrefabCatalog.Shutdown();
            // The instance is null only if Awake stopped before the Harmony instance was created.
            harmony?.UnpatchSelf();
        }

    }
}

namespace TrollCompanion.Runtime
{
    /// <summary>
    /// Holds a flat, order-free view of an INI-style file: every entry is stored under a combined
    /// section/key id, so comments, blank lines and the original order are not kept, and Render
    /// produces a normalized layout.
    /// </summary>
    internal sealed class ConfigDocument
    {
        /// <summary>
        /// 262144 bytes is 256 KiB. Both Parse and ConfigFileMonitor.Read enforce it, so a file of
        /// exactly 262144 bytes is accepted and one more byte is rejected.
        /// </summary>
        internal const int MaximumBytes = 262144;
        /// <summary>
        /// Ordinal comparison makes keys and section names case-sensitive: "Combat" and "combat"
        /// are different sections.
        /// </summary>
        internal readonly Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Joins the two names with the unit separator control character; for example, ("Combat",
        /// "HealthPerStar") gives "Combat\x1FHealthPerStar". Parse rejects that character inside
        /// lines, so no section or key can contain it and Render can split the id back into its two
        /// halves.
        /// </summary>
        internal static string Id(string section, string key)
        {
            return section + "\x1F" + key;
        }

        /// <summary>
        /// Every rejected input throws ArgumentException, with the line number where one applies.
        /// Invalid byte sequences also throw, because the encodings are created with
        /// throwOnInvalidBytes set.
        /// </summary>
        internal static ConfigDocument Parse(byte[] bytes)
        {
            if (bytes.Length > MaximumBytes)
            {
                throw new ArgumentException("Configuration is larger than 256 KiB.");
            }
            string text;
            // A byte-order mark picks the encoding: FF FE means UTF-16 little-endian, FE FF means
            // big-endian and EF BB BF means UTF-8. The mark itself is skipped, and text without
            // any mark is read as UTF-8.
            if (bytes.Length >= 2 && bytes[0] == 0xff && bytes[1] == 0xfe)
            {
                text = new System.Text.UnicodeEncoding(false, true, true).GetString(bytes, 2, bytes.Length - 2);
            }
            else if (bytes.Length >= 2 && bytes[0] == 0xfe && bytes[1] == 0xff)
            {
                text = new System.Text.UnicodeEncoding(true, true, true).GetString(bytes, 2, bytes.Length - 2);
            }
            else
            {
                int offset = bytes.Length >= 3 && bytes[0] == 0xef && bytes[1] == 0xbb && bytes[2] == 0xbf ? 3 : 0;
                text = new System.Text.UTF8Encoding(false, true).GetString(bytes, offset, bytes.Length - offset);
            }
            ConfigDocument document = new ConfigDocument();
            string section = "";
            using (StringReader reader = new StringReader(text))
            {
                string raw;
                int line = 0;
                while ((raw = reader.ReadLine()) != null)
                {
                    ++line;
                    string value = raw.Trim();
                    // Lines that begin with # or ; after trimming are comments, which is why the
                    // ## notes written by Render are ignored when the rendered file is read back.
                    if (value.Length == 0 || value.StartsWith("#", StringComparison.Ordinal) || value.StartsWith(";", StringComparison.Ordinal))
                    {
                        continue;
                    }
                    // NUL and the unit separator are refused anywhere in a line, so every id built
                    // by Id can be split unambiguously.
                    if (value.IndexOf('\0') >= 0 || value.IndexOf('\x1f') >= 0)
                    {
                        throw new ArgumentException("Invalid character at configuration line " + line + ".");
                    }
                    if (value[0] == '[')
                    {
                        // A header is accepted only if its sole ] is the last character: "[a]"
                        // passes, "[]" is too short, and "[a]b]" fails because its first ] is not
                        // at the end.
                        if (value.Length < 3 || value[value.Length - 1] != ']' || value.IndexOf(']') != value.Length - 1)
                        {
                            throw new ArgumentException("Invalid section at configuration line " + line + ".");
                        }
                        // Inner whitespace is trimmed, so "[ ]" passes the shape check but then
                        // fails as an empty section.
                        section = value.Substring(1, value.Length - 2).Trim();
                        if (section.Length == 0)
                        {
                            throw new ArgumentException("Empty configuration section.");
                        }
                        continue;
                    }
                    int separator = value.IndexOf('=');
                    // Keys before the first header are errors, as are lines without = (separator
                    // -1) and lines starting with it (separator 0).
                    if (section.Length == 0 || separator <= 0)
                    {
                        throw new ArgumentException("Expected [section] and key = value at line " + line + ".");
                    }
                    string key = value.Substring(0, separator).Trim();
                    // Only the first = splits the line, so " Key = a=b " stores the key "Key" with
                    // the value "a=b". TryAdd turns a repeated key within the same section into an
                    // error instead of letting the later line win.
                    if (key.Length == 0 || !document.Values.TryAdd(Id(section, key), value.Substring(separator + 1).Trim()))
                    {
                        throw new ArgumentException("Empty or duplicate configuration key at line " + line + ".");
                    }
                }
            }
            return document;
        }

        /// <summary>
        /// Copies the entries into a new document, so ConfigSchema.Parse can edit the copy while
        /// still reading the original values.
        /// </summary>
        internal ConfigDocument Clone()
        {
            ConfigDocument clone = new ConfigDocument();
            foreach (KeyValuePair<string, string> pair in Values)
            {
                clone.Values.Add(pair.Key, pair.Value);
            }
            return clone;
        }

        /// <summary>
        /// Writes every entry back out, sorted by id with ordinal comparison. All ids of a section
        /// share the prefix "section plus separator", so sorting keeps each section's keys together
        /// and one header is emitted per section. Entries with a matching definition, and the
        /// migration marker, get a ## description line; unknown keys are written without one.
        /// </summary>
        internal byte[] Render(IReadOnlyList<ConfigSetting> definitions)
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder("## TrollCompanion configuration\n## Gameplay settings are controlled by the server. Input and display options remain local.\n\n");
            // ToDictionary throws if two definitions share an id, so Definitions must keep their
            // section/key pairs unique.
            Dictionary<string, string> notes = definitions.ToDictionary(definition => definition.Id, definition => definition.Description, StringComparer.Ordinal);
            notes[ConfigSchema.MigrationId] = "Internal migration marker. Preserve this value to avoid repeating the 0.2.10 balance migration.";
            string section = "";
            foreach (KeyValuePair<string, string> pair in Values.OrderBy(pair => pair.Key, StringComparer.Ordinal))
            {
                // Splitting yields exactly two parts because Parse keeps the separator out of both
                // halves.
                string[] parts = pair.Key.Split('\x1F');
                if (parts[0] != section)
                {
                    section = parts[0];
                    builder.Append('[').Append(section).Append("]\n\n");
                }
                if (notes.TryGetValue(pair.Key, out string note))
                {
                    builder.Append("## ").Append(note).Append('\n');
                }
                builder.Append(parts[1]).Append(" = ").Append(pair.Value).Append("\n\n");
            }
            // The output has no byte-order mark and uses LF line endings, which Parse reads back
            // as UTF-8.
            return new System.Text.UTF8Encoding(false).GetBytes(builder.ToString());
        }

        /// <summary>
        /// Chooses the parser from the target type, which ConfigSchema.Parse takes from the
        /// setting's default: 25 means int, 2.0d double and 0.25f float. Numbers use the invariant
        /// culture, so "2.5" parses and "2,5" does not, and NaN and infinities are rejected. Any
        /// other type, or a value that fails, throws; for example, "1.5" for an int reports
        /// "Expected a finite Int32 value, got '1.5'."
        /// </summary>
        internal static object ParseValue(string value, Type type)
        {
            if (type == typeof(string)) return value;
            // bool.TryParse accepts true and false in any letter case.
            if (type == typeof(bool) && bool.TryParse(value, out bool boolean)) return boolean;
            if (type == typeof(int) && int.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int integer)) return integer;
            if (type == typeof(float) && float.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float single) && !float.IsNaN(single) && !float.IsInfinity(single)) return single;
            if (type == typeof(double) && double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double real) && !double.IsNaN(real) && !double.IsInfinity(real)) return real;
            throw new ArgumentException("Expected a finite " + type.Name + " value, got '" + value + "'.");
        }

        /// <summary>
        /// Formats values for the written file as the inverse of ParseValue. Floats and doubles use
        /// round-trip format, so reading them back restores the same value: 2f becomes "2" and
        /// 0.25f becomes "0.25". Booleans are lowercase, other values use the invariant culture,
        /// and null becomes an empty string.
        /// </summary>
        internal static string Format(object value)
        {
            if (value is float) return ((float)value).ToString("R", System.Globalization.CultureInfo.InvariantCulture);
            if (value is double) return ((double)value).ToString("R", System.Globalization.CultureInfo.InvariantCulture);
            if (value is bool) return (bool)value ? "true" : "false";
            return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? "";
        }
    }

    /// <summary>
    /// Polls one file path and reports new content only once it has stayed the same across reads.
    /// Contents are compared by SHA-256 fingerprint: processed is the last content handed out or
    /// accepted, pending is a newer content settling since changedAt, and nextRead throttles disk
    /// reads.
    /// </summary>
    internal sealed class ConfigFileMonitor : IDisposable
    {
        private readonly string path;
        /// <summary>
        /// Holds the message of the latest failed read; the next successful read clears it.
        /// </summary>
        internal string LastError { get; private set; } = "";
        private byte[] pendingBytes;
        private string processed = "";
        private string pending = "";
        private double changedAt;
        private double nextRead;
        private bool disposed;

        internal ConfigFileMonitor(string path)
        {
            this.path = path;
        }

        /// <summary>
        /// Marks these bytes as already handled, so Tick stays silent while the file holds exactly
        /// this content, and any change still settling is discarded.
        /// </summary>
        internal void AcceptBytes(byte[] bytes)
        {
            processed = Fingerprint(bytes);
            pending = "";
            pendingBytes = null;
        }

        /// <summary>
        /// Returns true with the new bytes once a changed content has been seen on reads at least
        /// 1.0 apart in the units of now, and reads at most every 0.25. For a fresh monitor, the
        /// read at 0 stores fingerprint F as pending, the reads from 0.25 to 0.75 see F too early,
        /// and the read at 1.0 returns F's bytes. A different content in between restarts the wait.
        /// </summary>
        internal bool Tick(double now, out byte[] bytes)
        {
            bytes = Array.Empty<byte>();
            if (disposed || now < nextRead)
            {
                return false;
            }
            nextRead = now + 0.25;
            byte[] current;
            try
            {
                current = Read(path);
                LastError = "";
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is ArgumentException)
            {
                // A failed read also drops the settling content, so after the error clears the
                // change must settle again from the start.
                LastError = exception.Message;
                pending = "";
                pendingBytes = null;
                return false;
            }
            string fingerprint = Fingerprint(current);
            // Content that is back at the last handled state, such as an undone edit, cancels any
            // pending change.
            if (fingerprint == processed)
            {
                pending = "";
                pendingBytes = null;
                return false;
            }
            if (fingerprint != pending)
            {
                pending = fingerprint;
                pendingBytes = current;
                changedAt = now;
                return false;
            }
            if (now - changedAt < 1.0 || pendingBytes == null)
            {
                return false;
            }
            bytes = pendingBytes;
            processed = pending;
            pending = "";
            pendingBytes = null;
            return true;
        }

        /// <summary>
        /// Reads the whole file while letting other processes keep it open for writing or deletion.
        /// The size is checked before reading and again while copying, because the file can grow in
        /// between; either overrun throws ArgumentException, which Tick records as LastError.
        /// </summary>
        internal static byte[] Read(string path)
        {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Delete | FileShare.Read | FileShare.Write))
            {
                if (stream.Length > ConfigDocument.MaximumBytes)
                {
                    throw new ArgumentException("Configuration is larger than 256 KiB.");
                }
                using (MemoryStream memory = new MemoryStream())
                {
                    byte[] buffer = new byte[4096];
                    int read;
                    while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        if (memory.Length + read > ConfigDocument.MaximumBytes)
                        {
                            throw new ArgumentException("Configuration is larger than 256 KiB.");
                        }
                        memory.Write(buffer, 0, read);
                    }
                    return memory.ToArray();
                }
            }
        }

        /// <summary>
        /// The Base64 of a SHA-256 hash is always 44 characters and never empty, so it never equals
        /// the empty initial values of processed and pending.
        /// </summary>
        internal static string Fingerprint(byte[] bytes)
        {
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
            {
                return Convert.ToBase64String(sha.ComputeHash(bytes));
            }
        }

        /// <summary>
        /// Writes replacement to a uniquely named temporary file. If no file existed, it moves that
        /// file into place and returns an empty string. Otherwise, after confirming the file still
        /// holds exactly expected, it swaps the new file in with File.Replace and returns the
        /// backup path. A mismatch throws IOException before the target is touched.
        /// </summary>
        internal static string ReplaceWithBackup(string path, byte[] expected, byte[] replacement, bool existed)
        {
            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // A UTC timestamp plus a fresh GUID keeps backup names from colliding, even for two
            // runs in the same millisecond.
            string backup = path + ".pre-0.2.10." + DateTime.UtcNow.ToString("yyyyMMdd-HHmmssfff", System.Globalization.CultureInfo.InvariantCulture) + "." + Guid.NewGuid().ToString("N") + ".bak";
            try
            {
                // CreateNew fails instead of overwriting an existing file, and Flush(true) forces
                // the bytes to disk before the file is moved or swapped in.
                using (FileStream output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    output.Write(replacement, 0, replacement.Length);
                    output.Flush(true);
                }
                // With existed false, a non-empty expected means content the caller saw is now
                // gone, so the move is refused; File.Move itself throws if a file has appeared at
                // the path in the meantime.
                if (!existed)
                {
                    if (expected.Length != 0)
                    {
                        throw new IOException("The original configuration disappeared before migration.");
                    }
                    File.Move(temporary, path);
                    return "";
                }
                // FileShare.Delete lets File.Replace inside this block replace the file while this
                // read handle is still open.
                using (FileStream current = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Delete | FileShare.Read))
                using (MemoryStream memory = new MemoryStream())
                {
                    current.CopyTo(memory);
                    if (!expected.SequenceEqual(memory.ToArray()))
                    {
                        throw new IOException("Configuration changed during migration; retrying after the next edit.");
                    }
                    // File.Replace moves the current file to the backup name and puts the
                    // temporary file in its place, consuming the temporary file.
                    File.Replace(temporary, path, backup);
                }
                return backup;
            }
            finally
            {
                // After a successful move or replace the temporary file no longer exists; only a
                // failed attempt leaves one to delete.
                if (File.Exists(temporary))
                {
                    File.Delete(temporary);
                }
            }
        }

        /// <summary>
        /// After disposal Tick returns false without touching the disk.
        /// </summary>
        public void Dispose()
        {
            disposed = true;
            pendingBytes = null;
        }
    }

    /// <summary>
    /// Describes one setting: its current section and key, an optional legacy location consulted
    /// during migration, the default whose runtime type fixes how values are parsed, and an
    /// optional RuntimeRules field that receives the value.
    /// </summary>
    internal sealed class ConfigSetting
    {
        internal readonly string Section;
        internal readonly string Key;
        internal readonly string Id;
        internal readonly string LegacyId;
        internal readonly string Description;
        internal readonly object Default;
        internal readonly FieldInfo Field;
        internal readonly bool Shortcut;

        internal ConfigSetting(string section, string key, string legacySection, string legacyKey, object value, string description, string field = null, bool shortcut = false)
        {
            Section = section;
            Key = key;
            Id = ConfigDocument.Id(section, key);
            // An empty legacy key means there is no legacy location; legacySection is then
            // ignored.
            LegacyId = legacyKey.Length == 0 ? "" : ConfigDocument.Id(legacySection, legacyKey);
            Default = value;
            Description = description;
            Shortcut = shortcut;
            // The name is looked up as a public field of RuntimeRules. An unknown name throws
            // here, and because Definitions is built in a static initializer, that surfaces as a
            // type-initialization failure of ConfigSchema.
            Field = field == null ? null : typeof(RuntimeRules).GetField(field) ?? throw new ArgumentException("Unknown rules field " + field);
        }
    }

    /// <summary>
    /// Holds the result of ConfigSchema.Parse: typed values for every definition keyed by id, the
    /// RuntimeRules built from them, and rewritten file bytes that are set only when a migration
    /// ran.
    /// </summary>
    internal sealed class ConfigCandidate
    {
        internal byte[] MigrationBytes;
        internal RuntimeRules Rules = new RuntimeRules();
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.Ordinal);
    }

    internal static class ConfigSchema
    {
        internal const string MigrationVersion = "1";
        internal static readonly string MigrationId = ConfigDocument.Id("Configuration", "MigrationVersion");

        /// <summary>
        /// Each default's type decides how its value is parsed, so literals such as 2.0d and 25f
        /// must keep their suffixes. Settings without a field name (CombatLogging, Input and
        /// Display) exist only in ConfigCandidate.Values; shortcut entries are also passed to the
        /// shortcut validator.
        /// </summary>
        internal static readonly IReadOnlyList<ConfigSetting> Definitions = new[]
        {
            new ConfigSetting("Companions", "CapacityByBloodMagic", "Begleiter", "LimitNachBlutmagie", "0:2,50:3,100:4", "Increasing Blood Magic:capacity pairs. Locked slots retain their identity and progress.", nameof(RuntimeRules.CapacityCurve)),
            new ConfigSetting("Companions", "TrollVariant", "Begleiter", "Trolltyp", "Ashlands", "Ashlands or Forest. Changes take effect on the next summon; unverified variants remain unavailable.", nameof(RuntimeRules.Variant)),
            new ConfigSetting("Progression", "FirstStarKills", "Fortschritt", "KillsErsterStern", 25, "Eligible kills required for the first star.", nameof(RuntimeRules.FirstStarKills)),
            new ConfigSetting("Progression", "StarGrowth", "Fortschritt", "Wachstumsfaktor", 2.0d, "Growth factor for each additional star requirement: 25, another 50, another 100 by default.", nameof(RuntimeRules.StarGrowth)),
            new ConfigSetting("Progression", "MaxStars", "Fortschritt", "MaxSterne", 2, "Maximum stars, from 0 to 20. Lowering the limit preserves accumulated kills.", nameof(RuntimeRules.MaxStars)),
            new ConfigSetting("Progression", "BloodMagicXpFactor", "Fortschritt", "BlutmagieXpFaktor", 0.25f, "Native Blood Magic skill XP factor per eligible kill. Set to zero to disable.", nameof(RuntimeRules.BloodMagicXp)),
            new ConfigSetting("Progression", "ShareKillProgress", "", "", true, "Share eligible companion kills with the same owner's nearby active companions. Blood Magic XP is awarded only once per kill.", nameof(RuntimeRules.ShareKillProgress)),
            new ConfigSetting("Progression", "SharedKillRadius", "", "", 25f, "Maximum distance in metres from the killed enemy for another active companion to receive shared progress.", nameof(RuntimeRules.SharedKillRadius)),
            new ConfigSetting("Death", "CooldownAtBloodMagic0", "Tod", "WartezeitBeiBlutmagie0", 30f, "Seconds before resummoning after death at Blood Magic 0.", nameof(RuntimeRules.DeathCooldownStart)),
            new ConfigSetting("Death", "CooldownAtBloodMagic100", "Tod", "WartezeitBeiBlutmagie100", 5f, "Seconds at Blood Magic 100, interpolated linearly. Existing death deadlines do not change.", nameof(RuntimeRules.DeathCooldownMinimum)),
            new ConfigSetting("Death", "DropLoot", "Tod", "Todesbeute", false, "Allow loot on actual companion death. Recall never creates loot.", nameof(RuntimeRules.DeathDrops)),
            new ConfigSetting("Combat", "BaseHealthMultiplier", "Kampf", "GrundLebenMultiplikator", 2f, "Multiplier of the shared 600 HP forest-troll baseline. Default 2 gives 1200/2400/3600 maximum HP at 0/1/2 stars. Live configuration changes preserve the health percentage; star gains preserve absolute health.", nameof(RuntimeRules.BaseHealthMultiplier)),
            new ConfigSetting("Combat", "BaseDamageMultiplier", "Kampf", "GrundSchadenMultiplikator", 2f, "Multiplier of the shared club damage profile. Default 2 with DamagePerStar=0.5 gives damage factors 2/3/4 at 0/1/2 stars.", nameof(RuntimeRules.BaseDamageMultiplier)),
            new ConfigSetting("Combat", "ResistancePenetration", "Kampf", "ResistenzDurchdringung", 0.75f, "Fraction of normal-enemy damage resistance bypassed, from 0 to 1. Default 0.75 turns 50 percent damage into 87.5 percent. Excludes bosses, immunities, weak spots and tree/rock damage.", nameof(RuntimeRules.ResistancePenetration)),
            new ConfigSetting("Combat", "BossDamageMultiplier", "Kampf", "SchadenGegenBosseMultiplikator", 0.5f, "Additional damage factor against creatures marked as bosses. Stars still scale damage; native boss resistances remain active. Zero disables companion damage to bosses.", nameof(RuntimeRules.BossDamageMultiplier)),
            new ConfigSetting("Combat", "HealthPerStar", "Kampf", "LebenJeStern", 1f, "Additional base-health fraction per star. 1 means +100 percent.", nameof(RuntimeRules.HealthPerStar)),
            new ConfigSetting("Combat", "DamagePerStar", "Kampf", "SchadenJeStern", 0.5f, "Additional base-damage fraction per star. 0.5 means +50 percent.", nameof(RuntimeRules.DamagePerStar)),
            new ConfigSetting("Costs", "EitrMultiplier", "Kosten", "EitrMultiplikator", 1f, "Multiplier of native Trollstaff Eitr costs.", nameof(RuntimeRules.EitrCostMultiplier)),
            new ConfigSetting("Costs", "HealthMultiplier", "Kosten", "GesundheitMultiplikator", 1f, "Multiplier of native Trollstaff health costs.", nameof(RuntimeRules.HealthCostMultiplier)),
            new ConfigSetting("Costs", "RefundFailedSummons", "Kosten", "ErstattungBeiFehler", true, "Refund actually charged Eitr and health when the server confirms a technical summon failure.", nameof(RuntimeRules.RefundFailedSummons)),
            new ConfigSetting("Commands", "FollowCatchUpDistance", "Befehle", "AufholenDistanz", 100f, "Catch up beyond this distance while following. Attack-move, focus and hold orders suspend catch-up.", nameof(RuntimeRules.FollowDistance)),
            new ConfigSetting("Commands", "CommandRange", "Befehle", "Befehlsreichweite", 80f, "Maximum range of target orders and summons in metres.", nameof(RuntimeRules.CommandRange)),
            new ConfigSetting("Commands", "ArrivalDistance", "Befehle", "Ankunftstoleranz", 4f, "Horizontal arrival tolerance; additional ground and height checks remain active.", nameof(RuntimeRules.ArrivalDistance)),
            new ConfigSetting("Commands", "CombatRadius", "Befehle", "KampfRadius", 25f, "Maximum combat and pursuit radius around the current order's reference point.", nameof(RuntimeRules.CombatRadius)),
            new ConfigSetting("Commands", "StuckSeconds", "Befehle", "StillstandSekunden", 15f, "Hold the current position after this many seconds without movement progress. Combat pauses the timer.", nameof(RuntimeRules.StuckSeconds)),
            new ConfigSetting("Protection", "Players", "Schutz", "Spieler", true, "Prevent companion attacks from damaging players.", nameof(RuntimeRules.ProtectPlayers)),
            new ConfigSetting("Protection", "TamedAnimals", "Schutz", "GezaehmteTiere", true, "Prevent companion attacks from damaging tamed animals.", nameof(RuntimeRules.ProtectTames)),
            new ConfigSetting("Protection", "PlayerStructures", "Schutz", "Spielerbauten", true, "Prevent companion attacks from damaging player structures.", nameof(RuntimeRules.ProtectStructures)),
            new ConfigSetting("Protection", "Environment", "Schutz", "Umgebung", true, "Prevent tree, rock and neutral-object damage from companion attacks.", nameof(RuntimeRules.ProtectEnvironment)),
            new ConfigSetting("Diagnostics", "DiagnosticOnly", "Diagnose", "NurDiagnose", false, "Inspect prefabs while keeping companion summoning disabled.", nameof(RuntimeRules.DiagnosticOnly)),
            new ConfigSetting("Diagnostics", "CombatLogging", "Diagnose", "Kampfprotokoll", false, "Local detailed damage and actual health-change logging on the simulating peer. Enable for testing; produces many log lines."),
            new ConfigSetting("Input", "Recall", "Eingabe", "Rueckruf", "Mouse2", "Recall all active companions while the Trollstaff is equipped.", shortcut: true),
            new ConfigSetting("Input", "Command", "Eingabe", "Zielbefehl", "J", "With the Trollstaff equipped: target ground for attack-move or an enemy for focus attack, then hold position.", shortcut: true),
            new ConfigSetting("Input", "Follow", "Eingabe", "Folgen", "H", "End the current order and follow the owner.", shortcut: true),
            new ConfigSetting("Input", "CompanionPanel", "", "", "F6", "Open or close the companion overview with individual recall controls.", shortcut: true),
            new ConfigSetting("Display", "TargetMarkers", "Anzeige", "Zielmarkierung", true, "Briefly mark confirmed target orders; local display option."),
            new ConfigSetting("Display", "TextMessages", "Anzeige", "Textmeldungen", true, "Show mod messages in the HUD. Diagnostic logging remains complete."),
        };

        /// <summary>
        /// A missing marker means migration mode. Legacy keys are then read as fallbacks, and a
        /// copy of the document is rewritten with current keys, formatted values for every setting
        /// and the marker. Any marker other than "1" is rejected.
        /// </summary>
        internal static ConfigCandidate Parse(byte[] bytes, Action<string> validateShortcut = null)
        {
            ConfigDocument document = ConfigDocument.Parse(bytes);
            bool migrating = !document.Values.TryGetValue(MigrationId, out string marker);
            if (!migrating && marker != MigrationVersion)
            {
                throw new ArgumentException("Unsupported configuration migration version. Expected 1.");
            }
            ConfigCandidate candidate = new ConfigCandidate();
            ConfigDocument edited = document.Clone();
            foreach (ConfigSetting definition in Definitions)
            {
                // A current key always wins; the legacy key is consulted only in migration mode
                // and only when the current key is absent.
                bool hasCurrent = document.Values.TryGetValue(definition.Id, out string raw);
                if (!hasCurrent && migrating && definition.LegacyId.Length != 0)
                {
                    hasCurrent = document.Values.TryGetValue(definition.LegacyId, out raw);
                }
                object value;
                try
                {
                    // An absent setting takes the default object itself, which already has the
                    // right type. For example, in migration mode "[Kampf] LebenJeStern = 1.5"
                    // yields a HealthPerStar value of 1.5 as a float.
                    value = hasCurrent ? ConfigDocument.ParseValue(raw, definition.Default.GetType()) : definition.Default;
                    // Shortcut defaults are strings, so the cast holds. An exception from the
                    // validator is wrapped below only if it is one of the three caught types.
                    if (definition.Shortcut && validateShortcut != null)
                    {
                        validateShortcut((string)value);
                    }
                }
                catch (Exception exception) when (exception is ArgumentException || exception is FormatException || exception is OverflowException)
                {
                    // Prefixes the setting's location to the error, as in "[Progression] MaxStars:
                    // Expected a finite Int32 value, got 'x'.", and keeps the original as the
                    // inner exception.
                    throw new ArgumentException("[" + definition.Section + "] " + definition.Key + ": " + exception.Message, exception);
                }
                // Add cannot collide because every definition id is distinct.
                candidate.Values.Add(definition.Id, value);
                definition.Field?.SetValue(candidate.Rules, value);
                if (migrating)
                {
                    if (definition.LegacyId.Length != 0)
                    {
                        // The legacy entry is dropped even when a current key was also present, so
                        // the rewritten file holds each setting once, under its current name. Keys
                        // that match no definition stay as they were.
                        edited.Values.Remove(definition.LegacyId);
                    }
                    edited.Values[definition.Id] = ConfigDocument.Format(value);
                }
            }
            // Validate runs on the values as read, before migration changes anything, and runs
            // again after the overrides below.
            candidate.Rules.Validate();
            if (migrating)
            {
                // Migration sets both base multipliers to 2 regardless of what was read, in the
                // rules, in the typed values and in the rewritten file; the string "2" matches
                // what Format(2f) produces.
                candidate.Rules.BaseHealthMultiplier = candidate.Rules.BaseDamageMultiplier = 2f;
                foreach (string key in new[] { nameof(RuntimeRules.BaseHealthMultiplier), nameof(RuntimeRules.BaseDamageMultiplier) })
                {
                    string id = ConfigDocument.Id("Combat", key);
                    candidate.Values[id] = 2f;
                    edited.Values[id] = "2";
                }
                edited.Values[MigrationId] = MigrationVersion;
                candidate.Rules.Validate();
                // MigrationBytes is set only here; the rendered text lists every definition with
                // its description, grouped by section and sorted by key.
                candidate.MigrationBytes = edited.Render(Definitions);
            }
            return candidate;
        }
    }
}
