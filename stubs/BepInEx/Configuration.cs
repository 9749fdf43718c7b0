/*
 * Stand-in for BepInEx's config files: `[section]` lines, `##` descriptions and `Key = value`
 * lines, really read and written. Values: bool, float (invariant) and Color as RRGGBBAA hex.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        // Per bound entry: its file text now, and how it takes a text read from the file.
        private readonly List<(string Section, string Key, string Description, Func<string> Text, Action<string> Load)> _entries = [];
        private Dictionary<string, string> _stored;

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            _stored = Read();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        // The value stored in the file wins over the default; the file is then written anew.
        // A value that does not parse leaves the entry as it was.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Each call adds a new entry, even for a section and key already bound, whereas
            // BepInEx hands back the entry it already holds.
            var entry = new ConfigEntry<T>(configDescription.AcceptableValues) { Value = defaultValue };
            _entries.Add((section, key, configDescription.Description, () => Write(entry.Value),
                text => { if (Parse(entry.Value, text) is T value) { entry.Value = value; } }));
            Load();
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            // Only the description goes above each key here, whereas BepInEx also writes the
            // setting type and the default value as # lines.
            File.WriteAllLines(ConfigFilePath, _entries.GroupBy(e => e.Section).SelectMany(s => s
                .SelectMany(e => new[] { "", "## " + e.Description, e.Key + " = " + e.Text() })
                .Prepend($"[{s.Key}]").Append("")));
            return entry;
        }

        public void Reload()
        {
            _stored = Read();
            Load();
        }

        private void Load()
        {
            foreach (var e in _entries)
            {
                if (_stored.TryGetValue(e.Section + "\n" + e.Key, out string text)) { e.Load(text); }
            }
        }

        private Dictionary<string, string> Read()
        {
            var stored = new Dictionary<string, string>();
            string section = "";
            foreach (string line in File.Exists(ConfigFilePath) ? File.ReadAllLines(ConfigFilePath) : [])
            {
                string[] pair = line.Split('=', 2);
                if (line.StartsWith("[")) { section = line.Trim().Trim('[', ']'); }
                else if (!line.StartsWith("#") && pair.Length == 2) { stored[section + "\n" + pair[0].Trim()] = pair[1].Trim(); }
            }
            return stored;
        }

        private static string Write(object value) => value is Color c
            ? $"{Byte(c.r):X2}{Byte(c.g):X2}{Byte(c.b):X2}{Byte(c.a):X2}"
            : Convert.ToString(value, CultureInfo.InvariantCulture).ToLowerInvariant();

        private static int Byte(float channel) => Mathf.RoundToInt(Mathf.Clamp01(channel) * 255f);

        // Null where the text is no value of the entry's type.
        private static object Parse(object current, string text) => current switch
        {
            bool => bool.TryParse(text, out bool b) ? b : null,
            float => float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : null,
            _ => text.Length == 8 && uint.TryParse(text, NumberStyles.AllowHexSpecifier, null, out uint x)
                ? new Color((x >> 24) / 255f, (x >> 16 & 255) / 255f, (x >> 8 & 255) / 255f, (x & 255) / 255f) : null,
        };
    }

    public sealed class ConfigDescription
    {
        public readonly string Description;
        public readonly AcceptableValueBase AcceptableValues;

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
            => (Description, AcceptableValues) = (description, acceptableValues);
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _min, _max;

        /// <summary>
        /// Nothing checks that the minimum lies below the maximum, unlike BepInEx, which throws an
        /// ArgumentException.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) => (_min, _max) = (minValue, maxValue);

        public override object Clamp(object value)
            => _min.CompareTo(value) > 0 ? _min : _max.CompareTo(value) < 0 ? (object)_max : value;
    }

    public sealed class ConfigEntry<T>
    {
        private readonly AcceptableValueBase _acceptable;
        private T _value;

        internal ConfigEntry(AcceptableValueBase acceptable) => _acceptable = acceptable;

        // A value outside the acceptable range is brought into it.
        public T Value
        {
            get => _value;
            // Setting the value raises no SettingChanged event here, unlike BepInEx.
            set => _value = _acceptable == null ? value : (T)_acceptable.Clamp(value);
        }
    }
}
