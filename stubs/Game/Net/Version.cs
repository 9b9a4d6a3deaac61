// Stand-in for the game's version information: Version.CurrentVersion (a host option) and the format enums.
// CurrentVersion is 1.0.32 unless the host sets another; the enums tag saved items and world data.
using System;

public static partial class Version
{
    /// <summary>The running game's version. The host may set another one (1.0.30 for example).</summary>
    public static GameVersion CurrentVersion { get; set; } = new GameVersion(1, 0, 32);

    /// <summary>Format number of a saved item record (the number is written as is).</summary>
    public enum Item { }

    /// <summary>Format number of saved world data (see <see cref="ZDO.Load"/>).</summary>
    public enum World { }
}

public readonly partial struct GameVersion : IEquatable<GameVersion>
{
    public readonly int m_major;
    public readonly int m_minor;
    public readonly int m_patch;

    public GameVersion(int major, int minor, int patch) { m_major = major; m_minor = minor; m_patch = patch; }

    /// <summary>Reads "major.minor.patch" (missing parts are 0).</summary>
    public static bool TryParse(string text, out GameVersion version)
    {
        version = default;
        if (string.IsNullOrWhiteSpace(text)) return false;
        string[] parts = text.Trim().Split('.');
        if (parts.Length > 3) return false;
        var numbers = new int[3];
        for (int i = 0; i < parts.Length; i++)
            if (!int.TryParse(parts[i], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out numbers[i])) return false;
        version = new GameVersion(numbers[0], numbers[1], numbers[2]);
        return true;
    }

    public bool Equals(GameVersion other) => m_major == other.m_major && m_minor == other.m_minor && m_patch == other.m_patch;
    public override bool Equals(object obj) => obj is GameVersion other && Equals(other);
    public override int GetHashCode() => (m_major * 1000 + m_minor) * 1000 + m_patch;
    public static bool operator ==(GameVersion a, GameVersion b) => a.Equals(b);
    public static bool operator !=(GameVersion a, GameVersion b) => !a.Equals(b);
    public override string ToString() => m_major + "." + m_minor + "." + m_patch;
}
