// Stand-in for the engine's Sprite: an image asset (a container's background here); no renderer, so it carries nothing.
namespace UnityEngine
{
    public partial class Sprite : Object
    {
    }
}
