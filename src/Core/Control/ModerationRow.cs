/*
 * Immutable roster row whose label is the name followed by the id in parentheses, or just the id
 * when the name is empty.
 */
namespace HeimKit.Core.Control;

sealed class ModerationRow
{
    internal ModerationRow(RosterGroup group, string id, string name)
    {
        Group = group;
        Id = id;
        Name = name;
    }

    internal RosterGroup Group { get; }

    internal string Id { get; }

    internal string Name { get; }

    internal string Label => Name.Length == 0 ? Id : Name + "  (" + Id + ")";
}
