/*
 * Reorders the sections of a written BepInEx config file so the shared sections come first,
 * keeping each section's text unchanged and leaving any text before the first header in place.
 */
namespace HeimKit.Configuration;

using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>Organizes BepInEx's single-pass configuration output without changing values.</summary>
public static class ConfigurationLayout
{
    private static readonly HashSet<string> SharedSections = new(StringComparer.Ordinal)
    {
        "Compatibility",
        "Diagnostics",
        "PlayerActivity",
        "Client",
    };

    /// <summary>Moves complete shared sections to the front for the initial and every saved write.</summary>
    public static void Apply(string path)
    {
        string text = File.ReadAllText(path);
        // Multiline makes ^ and $ match per line, the optional \r lets CRLF files match, and the
        // captured group is the section name used for the shared lookup.
        var matches = Regex.Matches(text, @"^\[([^\r\n]+)\]\r?$",
            RegexOptions.Multiline);
        if (matches.Count == 0)
        {
            return;
        }

        var sections = new List<(bool Shared, string Text)>();
        for (int index = 0; index < matches.Count; index++)
        {
            int start = matches[index].Index;
            // A section runs from its header to the next header or the end of the file, so text
            // just before a header stays with the preceding section.
            int end = index + 1 < matches.Count ? matches[index + 1].Index : text.Length;
            sections.Add((SharedSections.Contains(matches[index].Groups[1].Value),
                text[start..end]));
        }

        string updated = text[..matches[0].Index]
            + string.Concat(sections
                .OrderBy(section => !section.Shared)
                .Select(section => section.Text));
        // The file is written only when the order changed, and without a BOM, so an already
        // ordered file is left untouched.
        if (!string.Equals(text, updated, StringComparison.Ordinal))
        {
            File.WriteAllText(path, updated, new UTF8Encoding(false));
        }
    }
}
