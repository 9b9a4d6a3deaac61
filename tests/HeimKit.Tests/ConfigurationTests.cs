/*
 * Checks that the configuration loader rewrites the file with the shared Compatibility and
 * Diagnostics sections ahead of feature sections, drops retired keys, and saves later changes at
 * once. It also checks that a hidden DisableDebugLogging key turns off debug logging for its own
 * section only, and how the game-version policy treats audited, newer and unreadable versions.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using HeimKit.Configuration;

namespace HeimKit.Tests;

public class ConfigurationTests
{
    /// <summary>
    /// Each test gets its own temporary directory, so the config files written here never collide.
    /// </summary>
    static string NewDirectory() => Directory.CreateTempSubdirectory("heimkit-config").FullName;

    static (ManualLogSource Log, List<string> Lines) Logger()
    {
        var log = new ManualLogSource("HeimKit");
        var lines = new List<string>();
        // Each captured line starts with the level, so assertions can match prefixes such as
        // "Warning".
        log.LogEvent += (_, e) => lines.Add(e.Level + " " + e.Data);
        return (log, lines);
    }

    [Fact]
    public void LoadWritesTheFileWithSharedSectionsFirstAndDropsRetiredKeys()
    {
        var dir = NewDirectory();
        var path = Path.Combine(dir, "heimkit.cfg");
        // Seeds the file with two retired keys, which the loader is expected to remove.
        File.WriteAllText(path, "[Diagnostics]\nLogStatus = true\n\n[Compatibility]\nSupportedValheimVersion = 1.0.20\n");
        var (log, lines) = Logger();
        // The callback binds the feature section Zeta before the shared sections, so the ordering
        // checks below do not follow bind order.
        var config = ConfigurationLoader.Load(dir, log, file =>
        {
            file.Bind("Zeta", "Enabled", true, "A feature.");
            DiagnosticsSettings.Bind(file);
            GameVersionCompatibility.Resolve(file, log);
            return file;
        });
        var text = File.ReadAllText(path);
        Assert.True(text.IndexOf("[Compatibility]") < text.IndexOf("[Zeta]"));
        Assert.True(text.IndexOf("[Diagnostics]") < text.IndexOf("[Zeta]"));
        Assert.DoesNotContain("LogStatus", text);
        Assert.DoesNotContain("SupportedValheimVersion", text);
        Assert.Contains(lines, l => l.Contains("Removed the retired SupportedValheimVersion"));
        Assert.Contains(lines, l => l.Contains("Loaded configuration"));

        // A later change is saved at once and the shared sections stay first.
        config.Bind("Aardvark", "Enabled", true, "Another feature.").Value = false;
        text = File.ReadAllText(path);
        Assert.Contains("Enabled = false", text);
        // Aardvark sorts before Compatibility alphabetically, so this passing shows the shared
        // sections are placed first on purpose.
        Assert.True(text.IndexOf("[Compatibility]") < text.IndexOf("[Aardvark]"));
    }

    [Fact]
    public void HiddenDisableDebugLoggingKeySuppressesItsSectionOnly()
    {
        var dir = NewDirectory();
        var path = Path.Combine(dir, "heimkit.cfg");
        // Foo holds a valid true, and Bar holds a value that cannot be read as a bool.
        File.WriteAllText(path, "[Foo]\nDisableDebugLogging = true\n\n[Bar]\nDisableDebugLogging = maybe\n");
        var (log, lines) = Logger();
        var config = new ConfigFile(path, false);
        var global = config.Bind("Diagnostics", "DebugMode", true, "Global debug.");

        Assert.False(DebugLoggingResolver.Resolve(config, "Foo", global).ConfiguredEnabled);
        // Baz has no override, so it falls back to the global DebugMode, which is true.
        Assert.True(DebugLoggingResolver.Resolve(config, "Baz", global).ConfiguredEnabled);
        var invalid = DebugLoggingResolver.Resolve(config, "Bar", global, log);
        // An unreadable override still suppresses its section, and it logs exactly one warning.
        Assert.True(invalid.Suppressed);
        Assert.Single(lines, l => l.StartsWith("Warning") && l.Contains("Invalid or unreadable feature debug override"));
        config.Save();
        // Resolving leaves the hidden key in place, so a save keeps it.
        Assert.Contains("DisableDebugLogging = true", File.ReadAllText(path));
    }

    [Fact]
    public void GameVersionPolicyAcceptsTheAuditedVersionAndAsksForABackupOnNewerOnes()
    {
        var dir = NewDirectory();
        var (log, lines) = Logger();
        // With no file, the defaults allow unverified versions, and the log line below confirms
        // it.
        var open = GameVersionCompatibility.Resolve(new ConfigFile(Path.Combine(dir, "open.cfg"), false), log);
        Assert.True(open.Supports(GameVersionCompatibility.AuditedVersion));
        Assert.True(open.Supports("1.0.40"));
        Assert.Single(lines, l => l.Contains("AllowUnverifiedVersions permits"));
        // A leading space is not accepted.
        Assert.False(open.Supports(" 1.0.40"));
        Assert.True(open.NeedsStartupBackup("1.0.40"));
        Assert.False(open.NeedsStartupBackup("1.0.20"));
        Assert.False(open.NeedsStartupBackup(GameVersionCompatibility.AuditedVersion));
        // A string that cannot be parsed still asks for a backup.
        Assert.True(open.NeedsStartupBackup("preview"));
        Assert.True(GameVersionCompatibility.CompareToAudited("1.0.32.1-beta") > 0);
        Assert.Null(GameVersionCompatibility.CompareToAudited("preview"));

        var strictPath = Path.Combine(dir, "strict.cfg");
        // An unreadable value falls back to strict mode, so newer versions are refused and no
        // backup is asked for.
        File.WriteAllText(strictPath, "[Compatibility]\nAllowUnverifiedVersions = sometimes\n");
        var strict = GameVersionCompatibility.Resolve(new ConfigFile(strictPath, false), log);
        Assert.False(strict.AllowUnverifiedVersions);
        Assert.False(strict.Supports("1.0.40"));
        Assert.False(strict.NeedsStartupBackup("1.0.40"));
        Assert.True(strict.Supports(GameVersionCompatibility.AuditedVersion));
    }
}
