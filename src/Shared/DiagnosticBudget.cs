/*
 * Rate-limits log messages per named stream in 60-second windows and counts the refused messages
 * per stream until they are collected.
 */
using System.Collections.Generic;
using System.Linq;

namespace HeimKit.Shared;

public sealed class DiagnosticBudget
{
	private readonly Dictionary<string, (float Since, int Count)> _windows = [];
	private readonly Dictionary<string, long> _omitted = [];

	public bool Reserve(float now, string stream, int limit, bool countOmitted = true)
	{
		// A new window starts for an unseen stream, when the clock has gone backwards, or after 60
		// s: with Since=10, a call at now=70 resets the count to 0.
		if (!_windows.TryGetValue(stream, out var window) || now < window.Since || now - window.Since >= 60f) window = (now, 0);
		if (window.Count >= limit)
		{
			if (countOmitted) _omitted[stream] = _omitted.TryGetValue(stream, out var omitted) ? omitted + 1 : 1;
			return false;
		}
		_windows[stream] = (window.Since, window.Count + 1);
		return true;
	}

	public string TakeOmitted()
	{
		var value = string.Join(",", _omitted.OrderBy(p => p.Key).Select(p => $"{p.Key}:{p.Value}"));
		_omitted.Clear();
		// The "none" placeholder keeps the field non-empty when nothing was refused.
		return value.Length == 0 ? "none" : value;
	}

	public void Reset()
	{
		_windows.Clear();
		_omitted.Clear();
	}
}
