// Stand-in for the mod loader's ConfigFile: a .cfg file of [Section] headings, "##"/"#" comment
// lines and "Key = value" lines, read on construction and written back by Save.
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        readonly object _lock = new object();
        // Bound entries in bind order, and values read from the file whose keys are not bound yet.
        readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();

        static readonly object CoreLock = new object();
        static ConfigFile _core;

        // The loader's own settings file, at Paths.BepInExConfigPath (opened anew when that path changes).
        public static ConfigFile CoreConfig
        {
            get
            {
                lock (CoreLock)
                {
                    if (_core == null || _core.ConfigFilePath != Path.GetFullPath(Paths.BepInExConfigPath))
                        _core = new ConfigFile(Paths.BepInExConfigPath, true);
                    return _core;
                }
            }
        }

        public ConfigFile(string configPath, bool saveOnInit)
        {
            if (string.IsNullOrEmpty(configPath)) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Reload();
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        // When true, every Bind of a new entry and every changed value saves the file.
        public bool SaveOnConfigSet { get; set; } = true;
        // Raised after any bound entry's value changed (after the save, when SaveOnConfigSet).
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntryBase this[ConfigDefinition key]
        {
            get
            {
                lock (_lock)
                    return Find(key) ?? throw new KeyNotFoundException("No setting " + key + " is bound in " + ConfigFilePath + ".");
            }
        }

        public ConfigEntryBase this[string section, string key] => this[new ConfigDefinition(section, key)];

        public ICollection<ConfigDefinition> Keys { get { lock (_lock) return _entries.Select(e => e.Definition).ToList(); } }
        public int Count { get { lock (_lock) return _entries.Count; } }

        // True only for bound entries; a key read from the file but never bound is not counted.
        public bool ContainsKey(ConfigDefinition key) { lock (_lock) return Find(key) != null; }

        // Forgets the entry (or unbound file value); the next Save leaves it out. Does not save itself.
        public bool Remove(ConfigDefinition key)
        {
            lock (_lock)
            {
                ConfigEntryBase entry = Find(key);
                bool removed = entry != null && _entries.Remove(entry);
                return _orphans.Remove(key) || removed;
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        // Returns the entry already bound under this definition, or binds a new one that takes the
        // file's value when the file has one (clamped by the acceptable values).
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (configDefinition == null) throw new ArgumentNullException(nameof(configDefinition));
            if (!ValueConverter.CanConvert(typeof(T)))
                throw new ArgumentException("Settings of type " + typeof(T).Name + " are not supported.", nameof(T));
            ConfigEntry<T> entry;
            lock (_lock)
            {
                ConfigEntryBase existing = Find(configDefinition);
                if (existing != null)
                    return existing as ConfigEntry<T> ?? throw new ArgumentException(
                        "Setting " + configDefinition + " is already bound as " + existing.SettingType.Name + ".");
                entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                if (_orphans.TryGetValue(configDefinition, out string text))
                {
                    entry.Load(text, false);
                    _orphans.Remove(configDefinition);
                }
                _entries.Add(entry);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        // Reads the file again: bound entries take its values (raising SettingChanged when one
        // changes), other keys are kept as unbound values.
        public void Reload()
        {
            var read = new List<KeyValuePair<ConfigDefinition, string>>();
            string section = null;
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int split = line.IndexOf('=');
                if (split <= 0 || section == null) continue;
                string key = line.Substring(0, split).Trim();
                try { read.Add(new KeyValuePair<ConfigDefinition, string>(new ConfigDefinition(section, key), line.Substring(split + 1).Trim())); }
                catch (ArgumentException) { }
            }
            var changed = new List<(ConfigEntryBase Entry, string Text)>();
            lock (_lock)
            {
                _orphans.Clear();
                foreach (var pair in read)
                {
                    ConfigEntryBase entry = Find(pair.Key);
                    if (entry != null) changed.Add((entry, pair.Value));
                    else _orphans[pair.Key] = pair.Value;
                }
            }
            bool save = SaveOnConfigSet;
            SaveOnConfigSet = false;
            try { foreach (var (entry, text) in changed) entry.Load(text, true); }
            finally { SaveOnConfigSet = save; }
        }

        // Writes every section in ordinal order: bound entries in bind order with their comments,
        // then unbound values read from the file.
        public void Save()
        {
            lock (_lock)
            {
                string nl = Environment.NewLine;
                var sb = new StringBuilder();
                var sections = _entries.Select(e => e.Definition.Section).Concat(_orphans.Keys.Select(d => d.Section))
                    .Distinct().OrderBy(s => s, StringComparer.Ordinal);
                foreach (string section in sections)
                {
                    sb.Append('[').Append(section).Append(']').Append(nl).Append(nl);
                    foreach (ConfigEntryBase entry in _entries.Where(e => e.Definition.Section == section))
                    {
                        entry.WriteTo(sb, nl);
                        sb.Append(nl);
                    }
                    foreach (var orphan in _orphans.Where(o => o.Key.Section == section).OrderBy(o => o.Key.Key, StringComparer.Ordinal))
                        sb.Append(orphan.Key.Key).Append(" = ").Append(orphan.Value).Append(nl).Append(nl);
                }
                string directory = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
            }
        }

        // Called by an entry whose value changed: saves first, then raises the entry's and the file's
        // SettingChanged, even when the save failed (its exception still reaches the setter).
        internal void OnSettingChanged(ConfigEntryBase entry, Action raiseEntryEvent)
        {
            try { if (SaveOnConfigSet) Save(); }
            finally
            {
                raiseEntryEvent();
                SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            }
        }

        ConfigEntryBase Find(ConfigDefinition key) => _entries.FirstOrDefault(e => e.Definition.Equals(key));
    }
}
