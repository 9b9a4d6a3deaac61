namespace HeimKit.Core.Control;

/// <summary>Roster section of a moderation row; the number is the byte on the wire.</summary>
enum RosterGroup : byte
{
    Online,
    Previous,
    Banned
}
