// Stand-in for BepInEx's configuration (ConfigFile, ConfigEntry<T>): entries kept in a plain .cfg file
// of [Section] and "Key = Value" lines; not BepInEx's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string Section;
        internal string Key;
        internal string Description;
        internal abstract string Serialized { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, T value) { _file = file; _value = value; DefaultValue = value; }

        public T DefaultValue { get; }

        public T Value
        {
            get => _value;
            // This saves and raises SettingChanged even when the new value equals the old one,
            // whereas BepInEx returns early on an equal value.
            set
            {
                _value = value;
                _file.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler SettingChanged;

        internal override string Serialized => Convert.ToString(_value, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigFile
    {
        private readonly Dictionary<string, ConfigEntryBase> _entries = new Dictionary<string, ConfigEntryBase>();
        private readonly Dictionary<string, string> _stored = new Dictionary<string, string>();

        /// <summary>
        /// saveOnInit is ignored here, while BepInEx writes the file at once when it is true.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(configPath))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    else if (line.Length > 0 && !line.StartsWith("#") && line.Contains("="))
                    {
                        int eq = line.IndexOf('=');
                        _stored[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                    }
                }
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string id = section + "\n" + key;
            if (_entries.TryGetValue(id, out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
            T value = defaultValue;
            if (_stored.TryGetValue(id, out string text))
            {
                // Only FormatException is caught, so an enum T throws InvalidCastException out of
                // Bind here, while BepInEx parses enum settings.
                try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            }

            var entry = new ConfigEntry<T>(this, value) { Section = section, Key = key, Description = description };
            _entries[id] = entry;
            Save();
            return entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entry = _entries.TryGetValue(section + "\n" + key, out ConfigEntryBase found) ? found as ConfigEntry<T> : null;
            return entry != null;
        }

        /// <summary>
        /// Only bound entries are written, so stored keys that were never bound are dropped, unlike
        /// BepInEx, which keeps orphaned entries.
        /// </summary>
        public void Save()
        {
            var text = new StringBuilder();
            string section = null;
            var sorted = new List<ConfigEntryBase>(_entries.Values);
            sorted.Sort((a, b) => string.CompareOrdinal(a.Section, b.Section));
            foreach (ConfigEntryBase entry in sorted)
            {
                if (entry.Section != section)
                {
                    section = entry.Section;
                    text.Append('[').Append(section).Append("]\n\n");
                }

                text.Append("## ").Append(entry.Description).Append('\n');
                text.Append(entry.Key).Append(" = ").Append(entry.Serialized).Append("\n\n");
            }

            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
