/*
 * Immutable description and current value of one numeric setting, with checks on whether a
 * proposed value may be set.
 */
namespace HeimKit.Core.Control.Models;

using System;

internal readonly struct NumericSettingState(string module, string key,
	string label, string description, string applies, bool whole,
	double minimum, double maximum, double value)
{
	internal string Module { get; } = module;
	internal string Key { get; } = key;
	internal string Label { get; } = label;
	internal string Description { get; } = description;
	internal string Applies { get; } = applies;
	internal bool Whole { get; } = whole;
	internal double Minimum { get; } = minimum;
	internal double Maximum { get; } = maximum;
	internal double Value { get; } = value;

	internal bool AcceptsWhole(double value) =>
		Accepts(value) && value == Math.Truncate(value);

	/// <summary>
	/// Bounds are inclusive and NaN or infinite values fail; when Whole is set, a fraction also
	/// fails. For example, with range 0–10 and Whole false, 2.5 passes Accepts but fails
	/// AcceptsWhole.
	/// </summary>
	internal bool Accepts(double value) => !double.IsNaN(value)
		&& !double.IsInfinity(value) && value >= Minimum && value <= Maximum
		&& (!Whole || value == Math.Truncate(value));
}
