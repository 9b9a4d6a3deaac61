/*
 * Wraps a BepInEx numeric setting with a label, description, change callback and its allowed
 * range, reading the value as a double and boxing doubles back as int or float.
 */
using BepInEx.Configuration;

namespace HeimKit.Core.Scheduling;

internal sealed class NumericSettingBinding
{
    private NumericSettingBinding(string label, ConfigEntryBase entry, string description,
        Func<string> applies, Action? onChanged, bool whole, double minimum, double maximum)
    {
        Label = label;
        Entry = entry;
        Description = description;
        Applies = applies;
        OnChanged = onChanged;
        Whole = whole;
        Minimum = minimum;
        Maximum = maximum;
    }

    internal static NumericSettingBinding Create<T>(string label, ConfigEntry<T> entry,
        string description, Func<string> applies, Action? onChanged = null) where T : IConvertible, IComparable
    {
        // Needs an AcceptableValueRange on the entry; any other AcceptableValues type makes the
        // cast throw. Only int counts as whole, and every other type boxes as float.
        var range = (AcceptableValueRange<T>)entry.Description.AcceptableValues;
        return new NumericSettingBinding(label, entry, description, applies, onChanged,
            typeof(T) == typeof(int), Convert.ToDouble(range.MinValue), Convert.ToDouble(range.MaxValue));
    }

    internal string Label { get; }
    internal ConfigEntryBase Entry { get; }
    internal string Description { get; }
    internal Func<string> Applies { get; }
    internal Action? OnChanged { get; }
    internal bool Whole { get; }
    internal double Minimum { get; }
    internal double Maximum { get; }
    internal double Value => Convert.ToDouble(Entry.BoxedValue);
    /// <summary>
    /// The int cast truncates toward zero, so 2.9 becomes 2.
    /// </summary>
    internal object Box(double value) => Whole ? (object)(int)value : (float)value;
}
