/*
 * Immutable map pin with owner id, name, 3D position, icon index, checked flag and author; checked
 * defaults to false and author to empty.
 */
namespace HeimKit.Features.SharedMap.Models;

public sealed class MapPin
{
    public long Owner { get; }

    public string Name { get; }

    public float X { get; }

    public float Y { get; }

    public float Z { get; }

    public int Icon { get; }

    public bool Checked { get; }

    public string Author { get; }

    public MapPin(long owner, string name, float x, float y, float z, int icon, bool isChecked = false, string author = "")
    {
        Owner = owner;
        Name = name;
        X = x;
        Y = y;
        Z = z;
        Icon = icon;
        Checked = isChecked;
        Author = author;
    }
}
