/*
 * Binds every schema setting into a BepInEx config file and keeps one accepted rule set plus local
 * input and display options. The constructor reads and prepares the file before binding. If that
 * fails, the entries are still bound with their defaults and HasValidConfiguration stays false.
 * Tick polls the file monitor with elapsed seconds; on new bytes, Prepare parses them and writes
 * any migration, then Adopt pushes the values into the bound entries and swaps in the rules and
 * options. Read and Tick hand out clones.
 */
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Extensions;
using UnityEngine;
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TrollCompanion.Core;

namespace TrollCompanion.Runtime {
  // Recreates one exact schema and swaps after a complete candidate commits.
  internal sealed class Settings : IDisposable {
    private readonly ConfigFile config;
    internal readonly ConfigEntry<KeyboardShortcut> Recall, Order, Follow, PanelKey;
    internal readonly ConfigEntry<bool> ShowMarkers, ShowMessages, CombatDiagnostics;
    /// <summary>
    /// Keyed by ConfigDocument.Id(section, key). It is filled once in the constructor from
    /// ConfigSchema.Definitions, then read by Entry and written through by Adopt.
    /// </summary>
    private readonly Dictionary<string, ConfigEntryBase> entries = new Dictionary<string, ConfigEntryBase>(StringComparer.Ordinal);
    private readonly ConfigFileMonitor monitor;
    private readonly Stopwatch clock = Stopwatch.StartNew();
    /// <summary>
    /// Starts as defaults and is replaced only by Adopt; Read refuses to return it until one
    /// adoption has succeeded.
    /// </summary>
    private RuntimeRules accepted = new RuntimeRules();
    /// <summary>
    /// Holds the last parse failure so Tick can report it when the monitor itself has no error;
    /// adoption clears it.
    /// </summary>
    private string candidateError = "";
    internal bool HasValidConfiguration { get; private set; }
    internal string LastError { get; private set; } = "";
    internal string MigrationBackupPath { get; private set; } = "";
    internal LocalOptions Local { get; private set; } = new LocalOptions();

    internal Settings(ConfigFile config) {
      this.config = config;
      // With automatic saving off, binding entries and setting BoxedValue in Adopt do not write
      // the file back, so the file stays the source the monitor reads.
      config.SaveOnConfigSet = false;
      monitor = new ConfigFileMonitor(config.ConfigFilePath);
      ConfigCandidate startup = null;
      try {
        // A missing file is prepared as empty bytes with existed false, and that flag passes on to
        // the migration backup step.
        bool exists = System.IO.File.Exists(config.ConfigFilePath);
        byte[] bytes = exists ? ConfigFileMonitor.Read(config.ConfigFilePath) : new byte[0];
        startup = Prepare(bytes, exists);
      } catch (Exception exception) when (Recoverable(exception)) {
        LastError = candidateError = exception.Message;
      }

      foreach (var definition in ConfigSchema.Definitions) entries.Add(definition.Id, Bind(definition));
      // The marker is bound so the file keeps it; its value is not read here.
      config.Bind("Configuration", "MigrationVersion", "1", "Internal migration marker; preserve this value.");
      Recall = Entry<KeyboardShortcut>("Input", "Recall");
      Order = Entry<KeyboardShortcut>("Input", "Command");
      Follow = Entry<KeyboardShortcut>("Input", "Follow");
      PanelKey = Entry<KeyboardShortcut>("Input", "CompanionPanel");
      ShowMarkers = Entry<bool>("Display", "TargetMarkers");
      ShowMessages = Entry<bool>("Display", "TextMessages");
      CombatDiagnostics = Entry<bool>("Diagnostics", "CombatLogging");
      // Adopt must run after all entries exist, because it writes into them through the entries
      // dictionary.
      if (startup != null) Adopt(startup);
    }

    internal RuntimeRules Read() {
      if (!HasValidConfiguration) throw new ArgumentException(LastError.Length == 0 ? "No valid configuration has been accepted." : LastError);
      return accepted.Clone();
    }

    internal bool Tick(out RuntimeRules rules) {
      // Set first, so even a false return hands back the last accepted rules, or defaults if
      // nothing was ever adopted.
      rules = accepted.Clone();
      byte[] bytes;
      if (!monitor.Tick(clock.Elapsed.TotalSeconds, out bytes)) {
        // A false result covers both no change and a monitor failure. The monitor's error takes
        // precedence; otherwise the last candidate error stays visible.
        LastError = monitor.LastError.Length != 0 ? monitor.LastError : candidateError;
        return false;
      }
      try {
        // If parsing or migration throws a recoverable exception, the accepted rules and options
        // stay as they were.
        var candidate = Prepare(bytes, true);
        Adopt(candidate);
        rules = accepted.Clone();
        return true;
      } catch (Exception exception) when (Recoverable(exception)) {
        LastError = candidateError = exception.Message;
        return false;
      }
    }

    private ConfigCandidate Prepare(byte[] bytes, bool existed) {
      // The delegate lets schema parsing check shortcut text with the same parser Adopt uses
      // later; its KeyboardShortcut result is dropped.
      var candidate = ConfigSchema.Parse(bytes, delegate (string text) { ParseShortcut(text); });
      if (candidate.MigrationBytes != null) {
        // When a migration is produced, the file is replaced with a backup kept and its path
        // recorded, then BepInEx reloads it. The monitor is given the migrated bytes instead of
        // the bytes read.
        MigrationBackupPath = ConfigFileMonitor.ReplaceWithBackup(config.ConfigFilePath, bytes, candidate.MigrationBytes, existed);
        config.Reload();
        monitor.AcceptBytes(candidate.MigrationBytes);
      } else {
        monitor.AcceptBytes(bytes);
      }
      return candidate;
    }

    private void Adopt(ConfigCandidate candidate) {
      // The new local options are built as a fresh object and only replace Local at the end,
      // together with the accepted rules and the validity flag.
      var local = new LocalOptions {
        Recall = ParseShortcut((string)candidate.Values[ConfigDocument.Id("Input", "Recall")]),
        Order = ParseShortcut((string)candidate.Values[ConfigDocument.Id("Input", "Command")]),
        Follow = ParseShortcut((string)candidate.Values[ConfigDocument.Id("Input", "Follow")]),
        PanelKey = ParseShortcut((string)candidate.Values[ConfigDocument.Id("Input", "CompanionPanel")]),
        ShowMarkers = (bool)candidate.Values[ConfigDocument.Id("Display", "TargetMarkers")],
        ShowMessages = (bool)candidate.Values[ConfigDocument.Id("Display", "TextMessages")],
        CombatDiagnostics = (bool)candidate.Values[ConfigDocument.Id("Diagnostics", "CombatLogging")]
      };
      foreach (var definition in ConfigSchema.Definitions) {
        var value = candidate.Values[definition.Id];
        // Shortcut settings arrive as text and are stored in their entries as parsed
        // KeyboardShortcut values; other values are stored as they are.
        entries[definition.Id].BoxedValue = definition.Shortcut ? ParseShortcut((string)value) : value;
      }
      // Cloned so that later use of the candidate cannot alter the accepted rules.
      accepted = candidate.Rules.Clone();
      Local = local;
      HasValidConfiguration = true;
      LastError = candidateError = "";
    }

    private ConfigEntryBase Bind(ConfigSetting definition) {
      if (definition.Shortcut) {
        return config.Bind(definition.Section, definition.Key, ParseShortcut((string)definition.Default), definition.Description);
      }
      // The runtime type of the default selects the typed BindValue call, so the entry type
      // matches the default; any other type throws.
      if (definition.Default is string) return BindValue(definition, (string)definition.Default);
      if (definition.Default is bool) return BindValue(definition, (bool)definition.Default);
      if (definition.Default is int) return BindValue(definition, (int)definition.Default);
      if (definition.Default is float) return BindValue(definition, (float)definition.Default);
      if (definition.Default is double) return BindValue(definition, (double)definition.Default);
      throw new ArgumentException("Unsupported configuration type.");
    }

    private ConfigEntry<T> BindValue<T>(ConfigSetting definition, T value) {
      // Definitions tied to a rule field are bound through Jotunn as server-synced; the rest are
      // plain local entries.
      return definition.Field == null
        ? config.Bind(definition.Section, definition.Key, value, definition.Description)
        : config.BindConfig(definition.Section, definition.Key, value, definition.Description, synced: true);
    }

    private ConfigEntry<T> Entry<T>(string section, string key) {
      // The cast throws if the entry was bound with a different type, for example if a Display key
      // is read as a shortcut.
      return (ConfigEntry<T>)entries[ConfigDocument.Id(section, key)];
    }

    internal static KeyboardShortcut ParseShortcut(string text) {
      if (text == null || text.Length > 256) throw new ArgumentException("Invalid keyboard shortcut.");
      // Keys may be separated by spaces, tabs, '+', ',' or ';'. The first key becomes the main key
      // and the rest its modifiers, so "J + LeftShift" gives main key J with modifier LeftShift.
      var parts = text.Split(new[] { ' ', '\t', '+', ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
      // Blank or separator-only text means no shortcut.
      if (parts.Length == 0) return new KeyboardShortcut(KeyCode.None);
      var codes = new List<KeyCode>();
      foreach (var part in parts) {
        KeyCode code;
        // Leading digits and '-' are refused because Enum.TryParse would otherwise accept numeric
        // strings. IsDefined rejects names that do not map to a defined key.
        if (part.Length == 0 || char.IsDigit(part[0]) || part[0] == '-' ||
            !Enum.TryParse(part, true, out code) || !Enum.IsDefined(typeof(KeyCode), code)) {
          throw new ArgumentException("Unknown input key: " + part);
        }
        if (codes.Contains(code)) throw new ArgumentException("Duplicate key in keyboard shortcut.");
        codes.Add(code);
      }
      // "None J" is refused, while "None" alone gives an empty shortcut.
      if (codes.Count > 1 && codes.Contains(KeyCode.None)) throw new ArgumentException("None cannot be combined with another key.");
      return new KeyboardShortcut(codes[0], codes.Skip(1).ToArray());
    }

    /// <summary>
    /// Exceptions of these types are reported through LastError; any other exception propagates to
    /// the caller.
    /// </summary>
    private static bool Recoverable(Exception exception) {
      return exception is ArgumentException || exception is System.IO.IOException || exception is UnauthorizedAccessException ||
        exception is FormatException || exception is OverflowException;
    }

    public void Dispose() => monitor.Dispose();

    internal sealed class LocalOptions {
      /// <summary>
      /// These defaults apply until the first candidate is adopted.
      /// </summary>
      internal KeyboardShortcut Recall = new KeyboardShortcut(KeyCode.Mouse2);
      internal KeyboardShortcut Order = new KeyboardShortcut(KeyCode.J);
      internal KeyboardShortcut Follow = new KeyboardShortcut(KeyCode.H);
      internal KeyboardShortcut PanelKey = new KeyboardShortcut(KeyCode.F6);
      internal bool ShowMarkers = true, ShowMessages = true, CombatDiagnostics;
    }
  }
}
