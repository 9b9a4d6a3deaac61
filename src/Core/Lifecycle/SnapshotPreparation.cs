/*
 * SnapshotFile writes snapshot bytes to one path, either at once or as a single background task
 * that the caller polls. Each write appends a SHA-256 checksum and swaps in a temporary file.
 * SnapshotPreparation decides when a snapshot may be taken, allowing an early one when data is
 * dirty and the deadline is near. Queue times the capture on the caller's thread and hands the
 * bytes to SnapshotFile.Queue.
 */
using BepInEx.Logging;
using HeimKit.Configuration;
using System.IO;

namespace HeimKit.Core.Lifecycle;

internal sealed class SnapshotFile
{
	private readonly string _path;
	private readonly System.Action<byte[]> _write;
	private System.Threading.Tasks.Task? _pending;
	/// <summary>
	/// Generation of the queued write; copied to CompletedGeneration only when Poll sees it
	/// succeed.
	/// </summary>
	private long _writing;

	internal long CompletedGeneration { get; private set; }
	internal bool Pending => _pending != null;

	internal SnapshotFile(string path, System.Action<byte[]>? write = null)
	{
		_path = path;
		_write = write ?? WriteBytes;
	}

	internal void Queue(byte[] snapshot, long generation)
	{
		// Only one background write may run at a time; it must be polled to completion before the
		// next Queue or Write.
		if (_pending != null)
		{
			throw new System.InvalidOperationException("A snapshot write is already pending.");
		}
		_writing = generation;
		_pending = System.Threading.Tasks.Task.Run(() => _write(snapshot));
	}

	internal bool Poll(bool wait = false)
	{
		if (_pending == null || !wait && !_pending.IsCompleted)
		{
			return false;
		}
		var pending = _pending;
		_pending = null;
		// Rethrows a failed write; _pending is already cleared, so a new write may be queued while
		// CompletedGeneration keeps its old value.
		pending.GetAwaiter().GetResult();
		CompletedGeneration = _writing;
		return true;
	}

	internal void Write(byte[] bytes)
	{
		if (_pending != null)
		{
			throw new System.InvalidOperationException("A synchronous snapshot cannot overlap a pending write.");
		}
		_write(bytes);
	}

	private void WriteBytes(byte[] bytes)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
		var temporary = _path + "." + System.Guid.NewGuid().ToString("N") + ".tmp";
		try
		{
			using var hash = System.Security.Cryptography.SHA256.Create();
			var checksum = hash.ComputeHash(bytes);
			using (var stream = new FileStream(
				temporary,
				FileMode.CreateNew,
				FileAccess.Write,
				FileShare.None))
			{
				stream.Write(bytes, 0, bytes.Length);
				// File layout: the snapshot bytes followed by their 32-byte SHA-256 digest.
				stream.Write(checksum, 0, checksum.Length);
				stream.Flush(true);
			}
			if (File.Exists(_path))
			{
				// The previous file is kept as .bak.
				File.Replace(temporary, _path, _path + ".bak");
			}
			else
			{
				File.Move(temporary, _path);
			}
		}
		finally
		{
			if (File.Exists(temporary))
			{
				File.Delete(temporary);
			}
		}
	}
}

internal sealed class SnapshotPreparation
{
	private readonly Scheduling.AdaptiveOperation _work;

	internal SnapshotPreparation(
		ManualLogSource log,
		DebugLoggingPolicy policy,
		string store) =>
		_work = new Scheduling.AdaptiveOperation(
			log,
			policy,
			"SharedMap",
			store,
			1,
			2,
			null);

	internal bool Ready(
		Scheduling.ScheduleToken deadline,
		float now,
		float interval,
		bool dirty)
	{
		// A non-positive interval means no throttling, so a snapshot is always ready.
		if (interval <= 0f || deadline.Ready(now))
		{
			return true;
		}
		// An early start is considered only when dirty and the deadline falls within min(1,
		// interval/4) seconds, e.g. 0.5s for interval 2 and 1s for interval 10.
		if (!dirty || !deadline.Ready(now + System.Math.Min(1, interval / 4)))
		{
			return false;
		}
		var coordinator = Scheduling.ModuleScheduler.Current;
		if (coordinator.Battle.Active || !coordinator.EarlySnapshotAvailable ||
			!_work.CanStartEarly(now))
		{
			return false;
		}
		// Claims the coordinator's early snapshot slot before reporting ready.
		coordinator.ReserveEarlySnapshot();
		return true;
	}

	internal static void Queue(
		SnapshotPreparation? preparation,
		float now,
		SnapshotFile file,
		System.Func<byte[]> capture,
		long generation)
	{
		// Capture runs synchronously here and is measured only when a preparation is given; just
		// the file write moves to the background.
		using var operation = preparation?._work.Begin(now);
		var data = capture();
		operation?.Count(1, data.Length);
		file.Queue(data, generation);
	}
}
