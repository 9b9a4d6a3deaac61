/*
 * Rewrites a config file so the shared sections come first. The text before the first heading and
 * the content of every section are left untouched.
 */
namespace HeimKit.Configuration;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

public static class ConfigurationLayout
{
	private static readonly HashSet<string> SharedSections = new(StringComparer.Ordinal)
	{
		"Compatibility",
		"Diagnostics",
		"PlayerActivity",
		"Client",
	};

	public static void Apply(string path)
	{
		string text = File.ReadAllText(path);
		// A heading is a whole line of the form [name], optionally ending in a carriage return.
		MatchCollection headings = Regex.Matches(
			text, @"^\[([^\r\n]+)\]\r?$", RegexOptions.Multiline);
		if (headings.Count == 0) return;
		var sections = new List<(bool Shared, string Text)>();
		for (int i = 0; i < headings.Count; i++)
		{
			int start = headings[i].Index;
			int end = i + 1 < headings.Count ? headings[i + 1].Index : text.Length;
			sections.Add((SharedSections.Contains(headings[i].Groups[1].Value),
				text[start..end]));
		}

		// OrderBy is stable, so each group keeps its file order. For example,
		// [A],[Diagnostics],[B] becomes [Diagnostics],[A],[B].
		string organized = text[..headings[0].Index] + string.Concat(
			sections.OrderBy(section => !section.Shared).Select(section => section.Text));
		// Writes only when the order actually changed, as UTF-8 without a byte-order mark.
		if (!string.Equals(text, organized, StringComparison.Ordinal))
			File.WriteAllText(path, organized, new UTF8Encoding(false));
	}
}
