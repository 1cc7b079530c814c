/*
 * Stand-in for BepInEx's configuration (BepInEx.Configuration): a ConfigFile reads its .cfg file
 * and writes it back as BepInEx does ([Section], the description as ## comments, Key = Value), so
 * Bind returns the value a user set there; setting an entry's Value saves the file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        internal abstract string Describe();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _min, _max;

        /// <summary>
        /// Nothing here clamps a value: a value outside this range is kept, whereas BepInEx clamps
        /// an entry's value into its acceptable range.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { _min = minValue; _max = maxValue; }

        internal override string Describe() { return "# Acceptable value range: From " + ConfigFile.Write(_min) + " to " + ConfigFile.Write(_max); }
    }

    public sealed class ConfigDefinition
    {
        internal ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
        internal string Description { get; }
        internal AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigFile File;
        internal ConfigDescription Description;
        internal object Default;

        public ConfigDefinition Definition { get; internal set; }
        internal abstract object Boxed { get; }

        /// <summary>The value, as a settings menu sets it.</summary>
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        public T Value
        {
            get { return _value; }
            // This stub saves on every set, even when the value is unchanged, and raises no
            // SettingChanged event, whereas BepInEx skips equal values, raises SettingChanged and
            // saves only when SaveOnConfigSet is on.
            set { _value = value; File.Save(); }
        }

        internal void Load(T value) { _value = value; }
        internal override object Boxed { get { return _value; } }
        public override object BoxedValue { get { return _value; } set { Value = (T)value; } }
    }

    public struct KeyboardShortcut
    {
        public KeyboardShortcut(KeyCode mainKey) { MainKey = mainKey; }
        internal KeyCode MainKey { get; }
        public bool IsDown() { return Input.GetKeyDown(MainKey); }
        public override string ToString() { return MainKey.ToString(); }
    }

    public class ConfigFile
    {
        private readonly string _path;
        private readonly BepInPlugin _owner;
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<string, string> _read = new Dictionary<string, string>();

        internal ConfigFile(string path, BepInPlugin owner)
        {
            _path = path;
            _owner = owner;
            if (!System.IO.File.Exists(path)) return;
            string section = "";
            foreach (string raw in System.IO.File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    _read[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        /// <summary>A bound entry, as a settings menu finds it.</summary>
        public ConfigEntryBase this[string section, string key]
        {
            get { return _entries.Find(e => e.Definition.Section == section && e.Definition.Key == key); }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description, null));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Binding the same section and key again adds a second entry in this stub, whereas
            // BepInEx returns the entry already bound.
            var entry = new ConfigEntry<T> { File = this, Definition = new ConfigDefinition(section, key), Description = configDescription, Default = defaultValue };
            T value = defaultValue;
            if (_read.TryGetValue(section + "\n" + key, out string text))
            {
                try { value = (T)Read(text, typeof(T)); }
                catch (Exception) { value = defaultValue; }
            }
            entry.Load(value);
            _entries.Add(entry);
            Save();
            return entry;
        }

        internal static string Write(object value)
        {
            if (value is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
            if (value is bool b) return b ? "true" : "false";
            return value == null ? "" : value.ToString();
        }

        private static object Read(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return bool.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(KeyboardShortcut)) return new KeyboardShortcut((KeyCode)Enum.Parse(typeof(KeyCode), text, true));
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        internal void Save()
        {
            var sb = new StringBuilder();
            sb.Append("## Settings file was created by plugin ").Append(_owner.Name).Append(" v").Append(_owner.Version).Append('\n');
            sb.Append("## Plugin GUID: ").Append(_owner.GUID).Append("\n\n");
            var sections = new SortedDictionary<string, List<ConfigEntryBase>>(StringComparer.Ordinal);
            foreach (ConfigEntryBase e in _entries)
            {
                if (!sections.TryGetValue(e.Definition.Section, out var list)) sections[e.Definition.Section] = list = new List<ConfigEntryBase>();
                list.Add(e);
            }
            // Only bound entries are written, so keys read from the file but never bound are
            // dropped, whereas BepInEx keeps such orphaned entries in the file.
            foreach (var s in sections)
            {
                sb.Append('[').Append(s.Key).Append("]\n\n");
                foreach (ConfigEntryBase e in s.Value)
                {
                    sb.Append("## ").Append(e.Description.Description.Replace("\n", "\n## ")).Append('\n');
                    sb.Append("# Setting type: ").Append(e.Default.GetType().Name).Append('\n');
                    sb.Append("# Default value: ").Append(Write(e.Default)).Append('\n');
                    if (e.Description.AcceptableValues != null) sb.Append(e.Description.AcceptableValues.Describe()).Append('\n');
                    sb.Append(e.Definition.Key).Append(" = ").Append(Write(e.Boxed)).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            System.IO.File.WriteAllText(_path, sb.ToString());
        }
    }
}
