/*
 * Immutable portal pin: label, 3D position and an identity string that defaults to empty.
 */
namespace HeimKit.Features.SharedMap.Models;
public sealed class PortalMarker(string name, float x, float y, float z, string identity = "")
{
    public string Name { get; } = name;
    public float X { get; } = x;
    public float Y { get; } = y;
    public float Z { get; } = z;
    public string Identity { get; } = identity;
}
