/*
 * Names log topics and enforces the name rule, a lowercase letter followed by lowercase letters,
 * digits or underscores, which Format also applies to field keys. The constructor throws on a bad
 * name, but default(LogTopic) has a null Name that ToString and Format show as lifecycle.
 * CoreLogTopics holds the shared topics.
 */
using System;

namespace HeimKit.Core.Diagnostics;

public readonly struct LogTopic
{
    public string Name { get; }
    public LogTopic(string name)
    {
        if (!Valid(name))
            throw new ArgumentException("A log topic must match [a-z][a-z0-9_]*.", nameof(name));
        Name = name;
    }
    internal static bool Valid(string name)
    {
        if (string.IsNullOrEmpty(name) || name[0] is < 'a' or > 'z') return false;
        for (var i = 1; i < name.Length; i++)
            if (name[i] is not (>= 'a' and <= 'z' or >= '0' and <= '9' or '_'))
                return false;
        return true;
    }
    public override string ToString() => Name ?? "lifecycle";
}

public static class CoreLogTopics
{
    public static readonly LogTopic Lifecycle = new("lifecycle");
    public static readonly LogTopic Config = new("config");
    public static readonly LogTopic Scope = new("scope");
    public static readonly LogTopic Control = new("control");
    public static readonly LogTopic Timing = new("timing");
}
