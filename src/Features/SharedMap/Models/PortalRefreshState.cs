/*
 * Stored per-identity record: label, chosen offset slot and the published X/Z that include that
 * offset.
 */
namespace HeimKit.Features.SharedMap.Models;
internal sealed class PortalRefreshState(string name, int slot, float x, float z)
{
    public string Name { get; } = name;
    public int Slot { get; } = slot;
    public float X { get; } = x;
    public float Z { get; } = z;
}
