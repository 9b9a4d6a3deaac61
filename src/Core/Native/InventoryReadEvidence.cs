namespace HeimKit.Core.Native;

/// <summary>
/// What a read of a saved inventory found: a status token, the stack count, and how many stacks
/// were refused (with the first refused prefab).
/// </summary>
internal struct InventoryReadEvidence
{
    public string Status;
    public int Stacks;
    public int Rejected;
    public int FirstRejected;
}
