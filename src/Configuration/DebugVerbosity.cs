/*
 * Chooses between two levels of debug detail; Normal is zero, the default.
 */
namespace HeimKit.Configuration;

public enum DebugVerbosity
{
    Normal,
    Verbose
}
