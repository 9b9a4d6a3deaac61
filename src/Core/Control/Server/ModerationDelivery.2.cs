namespace HeimKit.Core.Control.Server;

using HeimKit.Core.Control;

/// <summary>Transport-independent bounded moderation state delivery.</summary>
internal sealed class ModerationDelivery
{
    private byte[]? _generation;
    private int _offset;

    /// <summary>Sends one bounded page; a new generation starts only when the moderation state changed.</summary>
    internal void Send(bool authorized, Func<byte[]> current, Action<ZPackage> send)
    {
        // Losing authorization drops the generation and offset, so a later authorized call starts
        // again from the first page of fresh state.
        if (!authorized)
        {
            _generation = null;
            _offset = 0;
            return;
        }
        // The state is fetched only before the first page or after a generation has been fully
        // sent (offset -1); pages of one generation all come from the same array.
        if (_generation == null || _offset < 0)
        {
            byte[] next = current();
            // Reference comparison: an unchanged state must come back as the same array instance,
            // or it is sent again from the start.
            if (_generation == next)
            {
                return;
            }
            _generation = next;
            _offset = 0;
        }

        ZPackage page = ModerationProtocol.Chunk(_generation, _offset, out int nextOffset);
        send(page);
        // -1 marks the generation as complete.
        _offset = nextOffset == _generation.Length ? -1 : nextOffset;
    }
}
