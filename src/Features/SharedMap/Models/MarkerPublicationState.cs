/*
 * Immutable marker name, slot number and X/Z coordinates set at construction; no height is stored.
 */
namespace HeimKit.Features.SharedMap.Models;

internal sealed class MarkerPublicationState
{
    public string Name { get; }

    public int Slot { get; }

    public float X { get; }

    public float Z { get; }

    public MarkerPublicationState(string name, int slot, float x, float z)
    {
        Name = name;
        Slot = slot;
        X = x;
        Z = z;
    }
}
