/*
 * Streams a byte snapshot to an authorized peer one chunk per call. It resumes at a stored offset
 * and fetches a new snapshot only after the previous one has been fully sent.
 */
namespace HeimKit.Core.Control.Server;

using System;
using HeimKit.Core.Control.Models;

internal sealed class ModerationDelivery
{
	private byte[] _generation;
	private int _offset;

	internal void Send(bool authorized, Func<byte[]> current, Action<ZPackage> send)
	{
		// Losing authorization drops the snapshot, so the next authorized call starts again from
		// offset 0.
		if (!authorized) { _generation = null; _offset = 0; return; }
		if (_generation is null || _offset < 0)
		{
			byte[] target = current();
			// Arrays are compared by reference, so a finished snapshot that current still returns
			// is not resent.
			if (_generation == target) return;
			_generation = target;
			_offset = 0;
		}
		var package = ModerationProtocol.Chunk(_generation, _offset, out int next);
		send(package);
		// An offset of -1 marks the snapshot as fully sent, which lets the check above fetch
		// again.
		_offset = next == _generation.Length ? -1 : next;
	}
}
