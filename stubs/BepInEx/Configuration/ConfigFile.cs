// Stand-in for BepInEx.Configuration.ConfigFile: the settings of one plug-in, bound in code and kept in a .cfg text file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>
    /// A .cfg file of sections ("[Section]") and settings ("Key = value", "#" lines are comments).
    /// Values in the file that no setting is bound to yet wait in <see cref="OrphanedEntries"/>; Bind takes
    /// its starting value from there.
    /// </summary>
    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly object _lock = new object();

        public string ConfigFilePath { get; }
        /// <summary>The plug-in that owns the file, if any; its name heads the file.</summary>
        public BepInPlugin OwnerMetadata { get; }
        /// <summary>When true (the default), each change of a value writes the file.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>Values read from the file whose setting is not bound (yet).</summary>
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        /// <summary>Raised after any bound setting of this file changed value.</summary>
        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        /// <summary>Raised after <see cref="Reload"/> read the file.</summary>
        public event EventHandler ConfigReloaded;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            OwnerMetadata = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ICollection<ConfigDefinition> Keys { get { lock (_lock) return _entries.Keys.ToList(); } }

        public ConfigEntryBase this[ConfigDefinition key] { get { lock (_lock) return _entries[key]; } }
        public ConfigEntryBase this[string section, string key] => this[new ConfigDefinition(section, key)];

        public bool ContainsKey(ConfigDefinition key) { lock (_lock) return _entries.ContainsKey(key); }

        public bool TryGetEntry<T>(ConfigDefinition configDefinition, out ConfigEntry<T> entry)
        {
            lock (_lock)
            {
                entry = _entries.TryGetValue(configDefinition, out ConfigEntryBase e) ? e as ConfigEntry<T> : null;
                return entry != null;
            }
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry) =>
            TryGetEntry(new ConfigDefinition(section, key), out entry);

        /// <summary>
        /// Binds a setting: the same definition bound again gives the same entry. A new entry starts from the value
        /// the file holds for it, else from the default; the file is then written if it saves on every change.
        /// </summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!ValueText.CanConvert(typeof(T)))
                throw new ArgumentException($"Type {typeof(T)} is not supported by the config system.");
            lock (_lock)
            {
                if (_entries.TryGetValue(configDefinition, out ConfigEntryBase existing))
                    return existing as ConfigEntry<T> ?? throw new InvalidOperationException(
                        $"{configDefinition} is already bound as {existing.SettingType}, not {typeof(T)}.");
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                _entries[configDefinition] = entry;
                if (OrphanedEntries.TryGetValue(configDefinition, out string text))
                {
                    entry.Load(text);
                    OrphanedEntries.Remove(configDefinition);
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        /// <summary>Reads the file again: bound settings take its values (raising their events), the rest become orphans.</summary>
        public void Reload()
        {
            var read = new List<(ConfigDefinition, string)>();
            lock (_lock)
            {
                OrphanedEntries.Clear();
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                    string value = line.Substring(eq + 1).Trim();
                    if (_entries.ContainsKey(def)) read.Add((def, value));
                    else OrphanedEntries[def] = value;
                }
            }
            // Values are set outside the lock, since their change events may bind or read other settings.
            bool save = SaveOnConfigSet;
            SaveOnConfigSet = false;
            try { foreach (var (def, value) in read) this[def].SetSerializedValue(value); }
            finally { SaveOnConfigSet = save; }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Writes every bound setting, with its description, and the orphaned values, section by section.</summary>
        public void Save()
        {
            lock (_lock)
            {
                string dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                var sb = new StringBuilder();
                if (OwnerMetadata != null)
                    sb.AppendLine($"## Settings file was created by plugin {OwnerMetadata.Name} v{OwnerMetadata.Version}")
                      .AppendLine($"## Plugin GUID: {OwnerMetadata.GUID}").AppendLine();
                var all = _entries.Select(e => (e.Key, Entry: e.Value, Text: (string)null))
                    .Concat(OrphanedEntries.Select(o => (o.Key, Entry: (ConfigEntryBase)null, Text: o.Value)));
                foreach (var section in all.GroupBy(x => x.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    sb.AppendLine($"[{section.Key}]").AppendLine();
                    foreach (var (def, entry, orphanText) in section)
                    {
                        string text = orphanText;
                        if (entry != null)
                        {
                            if (!string.IsNullOrEmpty(entry.Description.Description))
                                foreach (string l in entry.Description.Description.Split('\n'))
                                    sb.AppendLine("## " + l.TrimEnd('\r'));
                            sb.AppendLine("# Setting type: " + entry.SettingType.Name);
                            sb.AppendLine("# Default value: " + ValueText.Write(entry.DefaultValue, entry.SettingType));
                            if (entry.Description.AcceptableValues != null)
                                sb.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                            else if (entry.SettingType.IsEnum)
                                sb.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(entry.SettingType)));
                            text = entry.GetSerializedValue();
                        }
                        sb.AppendLine($"{def.Key} = {text}").AppendLine();
                    }
                }
                File.WriteAllText(ConfigFilePath, sb.ToString());
            }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
        {
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changedEntry));
            if (SaveOnConfigSet) Save();
        }
    }
}
