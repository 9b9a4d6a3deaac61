namespace HeimKit.Features.SharedMap.Models;

/// <summary>
/// Keeps the prior table bytes alongside the received and expected ones for comparison.
/// </summary>
internal sealed class TableMapSnapshot
{
    public SharedMapController Controller { get; }

    public byte[] Previous { get; }

    public byte[] Received { get; set; }

    /// <summary>
    /// Null until a sending peer is recorded.
    /// </summary>
    public long? SenderPeer { get; set; }

    public string SenderName { get; set; } = "";

    public int RemovedDeaths { get; set; }

    public byte[] Expected { get; set; }

    /// <summary>
    /// The table's generated-pin keys before the write, and the keys of the normalized data.
    /// </summary>
    public byte[] PreviousKeys { get; set; }

    public byte[] SourceKeys { get; set; }

    public TableMapSnapshot(SharedMapController controller, byte[] previous)
    {
        Controller = controller;
        Previous = previous;
    }
}
