// Stand-in for the BepInEx plug-in loader (BepInEx, BepInEx.Configuration, BepInEx.Logging): plug-in base class
// and attributes, paths, the configuration file with its typed entries, keyboard shortcuts and the log source.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }
        /// <summary>
        /// The minimum version is dropped in this stub, which keeps only the GUID; the real
        /// BepInDependency also keeps a version range for the loader to check.
        /// </summary>
        public BepInDependency(string DependencyGUID, string MinimumVersion) { this.DependencyGUID = DependencyGUID; }
    }

    public static class Paths
    {
        /// <summary>The loader's configuration folder; the host sets it.</summary>
        public static string ConfigPath { get; set; } = "config";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)GetType().GetCustomAttributes(typeof(BepInPlugin), false).Single();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), false);
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        /// <summary>
        /// The source name is ignored here, so log lines show only the level; the real
        /// ManualLogSource tags each line with its source name.
        /// </summary>
        public ManualLogSource(string sourceName) { }
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        private static void Write(string level, object data) => Console.Out.WriteLine("[" + level + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    }

    public abstract class ConfigEntryBase
    {
        private object boxed;
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public string Description { get; }
        public Type SettingType { get; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, string description)
        {
            ConfigFile = file; Definition = definition; SettingType = type; Description = description;
            boxed = defaultValue;
        }

        public object BoxedValue
        {
            get => boxed;
            set
            {
                boxed = value;
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        internal string Serialized() => TomlTypeConverter.ConvertToString(boxed);
        internal void SetSerialized(string text) { if (TomlTypeConverter.TryConvert(text, SettingType, out object value)) boxed = value; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, string description)
            : base(file, definition, typeof(T), defaultValue, description) { }
        public T Value { get => (T)BoxedValue; set => BoxedValue = value; }
    }

    internal static class TomlTypeConverter
    {
        internal static string ConvertToString(object value)
        {
            switch (value)
            {
                case bool flag: return flag ? "true" : "false";
                case float single: return single.ToString("R", CultureInfo.InvariantCulture);
                case double real: return real.ToString("R", CultureInfo.InvariantCulture);
                case IFormattable number: return number.ToString(null, CultureInfo.InvariantCulture);
                default: return value?.ToString() ?? "";
            }
        }

        /// <summary>
        /// Only strings, bools, ints, floats, doubles and shortcuts are read back here, so an enum
        /// entry keeps its default; the real converter also reads enums.
        /// </summary>
        internal static bool TryConvert(string text, Type type, out object value)
        {
            value = null;
            if (type == typeof(string)) value = text;
            else if (type == typeof(bool) && bool.TryParse(text, out bool flag)) value = flag;
            else if (type == typeof(int) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int integer)) value = integer;
            else if (type == typeof(float) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float single)) value = single;
            else if (type == typeof(double) && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double real)) value = real;
            else if (type == typeof(KeyboardShortcut)) value = KeyboardShortcut.Deserialize(text);
            return value != null;
        }
    }

    public sealed class ConfigFile
    {
        private readonly Dictionary<(string, string), ConfigEntryBase> entries = new Dictionary<(string, string), ConfigEntryBase>();
        private Dictionary<(string, string), string> onDisk = new Dictionary<(string, string), string>();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            Reload();
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (entries.TryGetValue((section, key), out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, description);
            if (onDisk.TryGetValue((section, key), out string text)) entry.SetSerialized(text);
            entries.Add((section, key), entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>Reads the file's values again and applies them to the bound entries.</summary>
        public void Reload()
        {
            onDisk = new Dictionary<(string, string), string>();
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int split = line.IndexOf('=');
                if (line.StartsWith("#") || split <= 0) continue;
                onDisk[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
            }
            foreach (var pair in entries) if (onDisk.TryGetValue(pair.Key, out string text)) pair.Value.SetSerialized(text);
        }

        /// <summary>
        /// Writes only the section headers, each entry's description and its value. The real
        /// ConfigFile also writes a file header, each setting's type and default, and keeps values
        /// on disk that no entry is bound to; this stub drops such lines.
        /// </summary>
        public void Save()
        {
            var builder = new StringBuilder();
            foreach (var group in entries.Values.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                builder.Append('[').Append(group.Key).Append("]\n\n");
                foreach (ConfigEntryBase entry in group)
                    builder.Append("## ").Append(entry.Description).Append('\n').Append(entry.Definition.Key).Append(" = ").Append(entry.Serialized()).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, builder.ToString());
        }
    }

    public struct KeyboardShortcut
    {
        private readonly KeyCode[] keys;
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { keys = new[] { mainKey }.Concat(modifiers ?? Array.Empty<KeyCode>()).ToArray(); }
        public KeyCode MainKey => keys == null || keys.Length == 0 ? KeyCode.None : keys[0];
        public IEnumerable<KeyCode> Modifiers => keys == null ? Enumerable.Empty<KeyCode>() : keys.Skip(1);

        /// <summary>True on the frame the main key goes down while every modifier is held.</summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);

        public override string ToString() => MainKey == KeyCode.None ? "Not set" : string.Join(" + ", keys);

        public static KeyboardShortcut Deserialize(string text)
        {
            try
            {
                KeyCode[] parsed = text.Split(new[] { ' ', '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(part => (KeyCode)Enum.Parse(typeof(KeyCode), part, true)).ToArray();
                return parsed.Length == 0 ? new KeyboardShortcut(KeyCode.None) : new KeyboardShortcut(parsed[0], parsed.Skip(1).ToArray());
            }
            catch (ArgumentException)
            {
                return new KeyboardShortcut(KeyCode.None);
            }
        }
    }
}
