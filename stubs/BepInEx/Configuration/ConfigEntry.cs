// Stand-in for the mod loader's config entries and the definition and description that name and
// describe them.
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            // This stub rejects empty or blank names and forbids only these characters; BepInEx
            // accepts an empty name but also forbids tab, backslash and both quote characters in
            // sections and keys alike.
            Check(section, nameof(section), "\r\n[]");
            Check(key, nameof(key), "\r\n=[]#");
            Section = section;
            Key = key;
        }

        // Names must be non-blank, untrimmed-free and free of the characters the file format uses.
        static void Check(string value, string name, string forbidden)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Trim() != value || value.IndexOfAny(forbidden.ToCharArray()) >= 0)
                throw new ArgumentException("Invalid config " + name + ": '" + value + "'.", name);
        }

        public bool Equals(ConfigDefinition other) =>
            other != null && string.Equals(Section, other.Section, StringComparison.Ordinal) && string.Equals(Key, other.Key, StringComparison.Ordinal);
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (StringComparer.Ordinal.GetHashCode(Section) * 397) ^ StringComparer.Ordinal.GetHashCode(Key);
        public static bool operator ==(ConfigDefinition a, ConfigDefinition b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ConfigDefinition a, ConfigDefinition b) => !(a == b);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public static ConfigDescription Empty { get; } = new ConfigDescription("");

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            // A null description becomes empty here, whereas BepInEx throws ArgumentNullException.
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;
        public ConfigEntryBase ChangedSetting { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile ?? throw new ArgumentNullException(nameof(configFile));
            Definition = definition ?? throw new ArgumentNullException(nameof(definition));
            SettingType = settingType;
            Description = description ?? ConfigDescription.Empty;
            if (Description.AcceptableValues != null && Description.AcceptableValues.ValueType != settingType)
                throw new ArgumentException("The acceptable values of " + definition + " are not of type " + settingType.Name + ".");
            DefaultValue = defaultValue;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => ValueConverter.ToText(BoxedValue, SettingType);

        // Parses text as the file holds it; text that does not parse leaves the value as it was.
        public void SetSerializedValue(string value) => Load(value, true);

        internal void Load(string value, bool notify)
        {
            object parsed;
            try { parsed = ValueConverter.FromText(value, SettingType); }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is InvalidCastException || e is OverflowException)
            {
                Logging.Logger.LoaderSource.LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}");
                return;
            }
            Set(parsed, notify);
        }

        internal abstract void Set(object value, bool notify);

        protected object ClampValue(object value) =>
            Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;

        // The comment block and "Key = value" line that Save writes for this entry.
        internal void WriteTo(StringBuilder sb, string newLine)
        {
            if (Description.Description.Length > 0)
                foreach (string line in Description.Description.Replace("\r\n", "\n").Split('\n'))
                    sb.Append("## ").Append(line).Append(newLine);
            sb.Append("# Setting type: ").Append(SettingType.Name).Append(newLine);
            sb.Append("# Default value: ").Append(ValueConverter.ToText(DefaultValue, SettingType)).Append(newLine);
            if (Description.AcceptableValues != null)
                sb.Append(Description.AcceptableValues.ToDescriptionString()).Append(newLine);
            else if (SettingType.IsEnum)
            {
                sb.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(SettingType))).Append(newLine);
                if (SettingType.IsDefined(typeof(FlagsAttribute), false))
                    sb.Append("# Multiple values can be set at the same time by separating them with , (e.g. Debug, Warning)").Append(newLine);
            }
            sb.Append(Definition.Key).Append(" = ").Append(GetSerializedValue()).Append(newLine);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _value = (T)ClampValue(defaultValue);
        }

        // Raised after the value changed (and, with SaveOnConfigSet, after the file was saved).
        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set => Set(value, true);
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        internal override void Set(object value, bool notify)
        {
            T clamped = (T)ClampValue(value);
            if (EqualityComparer<T>.Default.Equals(_value, clamped)) return;
            _value = clamped;
            // The file is saved before either SettingChanged event is raised; BepInEx raises the
            // events first and saves afterwards.
            if (notify) ConfigFile.OnSettingChanged(this, () => SettingChanged?.Invoke(this, EventArgs.Empty));
        }

        public override string ToString() => Definition + " = " + GetSerializedValue();
    }
}
