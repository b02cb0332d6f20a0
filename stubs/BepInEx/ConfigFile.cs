// Stands in for BepInEx's ConfigFile: a plugin's settings, read from and saved to its .cfg file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _byDefinition =
            new Dictionary<ConfigDefinition, ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
                Read();
            if (saveOnInit)
                Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>Bound entries, in bind order.</summary>
        public ICollection<ConfigEntryBase> Values => _entries.AsReadOnly();

        /// <summary>Values read from the file whose keys are not bound (yet); Save writes them back.</summary>
        private Dictionary<ConfigDefinition, string> OrphanedEntries { get; } =
            new Dictionary<ConfigDefinition, string>();

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var definition = new ConfigDefinition(section, key);
            if (_byDefinition.TryGetValue(definition, out ConfigEntryBase existing))
                return (ConfigEntry<T>)existing;

            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            if (OrphanedEntries.TryGetValue(definition, out string text))
            {
                // The entry owns the key from now on; a value that does not parse leaves the default.
                OrphanedEntries.Remove(definition);
                entry.Load(text);
            }
            _entries.Add(entry);
            _byDefinition.Add(definition, entry);
            if (SaveOnConfigSet)
                Save();
            return entry;
        }

        public void Save()
        {
            var sections = new SortedSet<string>(StringComparer.Ordinal);
            foreach (ConfigEntryBase entry in _entries)
                sections.Add(entry.Definition.Section);
            foreach (ConfigDefinition definition in OrphanedEntries.Keys)
                sections.Add(definition.Section);

            var text = new StringBuilder();
            foreach (string section in sections)
            {
                if (text.Length > 0)
                    text.AppendLine();
                text.Append('[').Append(section).AppendLine("]");
                foreach (ConfigEntryBase entry in _entries)
                {
                    if (entry.Definition.Section != section)
                        continue;
                    text.AppendLine();
                    string description = entry.Description?.Description;
                    if (!string.IsNullOrEmpty(description))
                    {
                        foreach (string line in description.Replace("\r", "").Split('\n'))
                            text.Append("## ").AppendLine(line);
                    }
                    // Each entry gets only its description and default value here; BepInEx's Save
                    // also writes a setting type line and, where a range is set, the acceptable
                    // values.
                    text.Append("# Default value: ").AppendLine(ConfigText.ToText(entry.DefaultValue, entry.SettingType));
                    text.Append(entry.Definition.Key).Append(" = ").AppendLine(entry.GetSerializedValue());
                }
                bool first = true;
                foreach (KeyValuePair<ConfigDefinition, string> orphan in OrphanedEntries)
                {
                    if (orphan.Key.Section != section)
                        continue;
                    if (first)
                        text.AppendLine();
                    first = false;
                    text.Append(orphan.Key.Key).Append(" = ").AppendLine(orphan.Value);
                }
            }

            string folder = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(folder))
                Directory.CreateDirectory(folder);
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        /// <summary>Called by an entry whose value changed: raises SettingChanged, then saves.</summary>
        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet)
                Save();
        }

        private void Read()
        {
            string section = null;
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int split = line.IndexOf('=');
                // Keys before the first section header have no place in the file and are skipped.
                if (split > 0 && section != null)
                    OrphanedEntries[new ConfigDefinition(section, line.Substring(0, split).Trim())] =
                        line.Substring(split + 1).Trim();
            }
        }
    }
}
