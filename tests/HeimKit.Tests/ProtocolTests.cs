/*
 * Round-trip and rejection tests for the control and moderation wire formats. A sample
 * ControlSnapshot is written with ControlProtocol.WriteState and read back with TryReadState.
 * Byte-level edits and hand-built packages then check that trailing bytes, an out-of-range status,
 * a zero request id, a mismatched message kind and an overlong version string are refused. The
 * moderation test encodes a 900-row roster, splits it with Chunk, strips each chunk's leading flag
 * byte and decodes the joined remainder.
 */
using HeimKit.Core.Control;
using HeimKit.Core.Control.Models;

namespace HeimKit.Tests;

public class ProtocolTests
{
    /// <summary>
    /// Holds one switch and one numeric setting so that both lists are written and read; Protocol
    /// starts at the current ControlProtocol.Version.
    /// </summary>
    static ControlSnapshot Snapshot() => new()
    {
        Protocol = ControlProtocol.Version, ServerVersion = "0.2.4", Revision = 7, IsAdmin = true,
        AdminChangesAllowed = true, RequestId = 3, Result = SetResult.Pending,
        Switches = [new SwitchState(new SwitchDefinition("DoorKeeper", "Enabled", "Enabled", "Closes doors.", true),
            true, false, SwitchStatus.On, UnavailableReason.None)],
        Numbers = [new NumericSettingState("DoorKeeper", "CloseDelaySeconds", "Close delay", "Seconds.", "now", true, 1, 60, 10)],
    };

    [Fact]
    public void StateSnapshotRoundTripsAndOtherProtocolsReadOnlyTheVersion()
    {
        Assert.True(ControlProtocol.TryReadState(ControlProtocol.WriteState(Snapshot()), out var read));
        Assert.Equal((7L, true, 3, SetResult.Pending), (read.Revision, read.IsAdmin, read.RequestId, read.Result));
        var entry = Assert.Single(read.Switches);
        Assert.Equal(("DoorKeeper", true, (bool?)false, SwitchStatus.On), (entry.Definition.Module, entry.Value, entry.PendingValue, entry.Status));
        Assert.Equal(10, Assert.Single(read.Numbers).Value);

        // A copy marked as protocol 1 and written with versionOnly still parses, but only the
        // server version comes back: the switch list reads as empty.
        var other = Snapshot();
        other.Protocol = 1;
        Assert.True(ControlProtocol.TryReadState(ControlProtocol.WriteState(other, versionOnly: true), out var old));
        Assert.Equal(("0.2.4", 0), (old.ServerVersion, old.Switches.Length));
    }

    [Fact]
    public void MalformedControlPackagesAreRejected()
    {
        var bytes = ControlProtocol.WriteState(Snapshot()).GetArray();
        // A single extra zero byte after a valid snapshot makes the read fail, so the reader must
        // consume the package exactly.
        Assert.False(ControlProtocol.TryReadState(new ZPackage([.. bytes, 0]), out _));
        // Without numbers a snapshot ends with the switch's status and reason bytes and a zero
        // count; status 3 is past SwitchStatus.
        var noNumbers = Snapshot();
        noNumbers.Numbers = [];
        var badStatus = ControlProtocol.WriteState(noNumbers).GetArray();
        badStatus[^6] = 3;
        Assert.False(ControlProtocol.TryReadState(new ZPackage(badStatus), out _));

        // A boolean set with request id 5 reads back as the same four values.
        Assert.True(ControlProtocol.TryReadSet(ControlProtocol.WriteSet(5, "SharedMap", "Enabled", true), out var set));
        Assert.Equal((5, "SharedMap", "Enabled", true), set);
        // A boolean set is not a numeric set, and request ids must be positive.
        Assert.False(ControlProtocol.TryReadNumericSet(ControlProtocol.WriteSet(5, "SharedMap", "Enabled", true), out _));
        Assert.False(ControlProtocol.TryReadSet(ControlProtocol.WriteSet(0, "SharedMap", "Enabled", true), out _));
        Assert.True(ControlProtocol.TryReadHello(ControlProtocol.WriteHello("0.2.4"), out var hello));
        Assert.Equal((ControlProtocol.Version, "0.2.4"), hello);
        // The hand-built hello package is refused, and WriteHello throws InvalidDataException for
        // a 33-character version string.
        Assert.False(ControlProtocol.TryReadHello(new ZPackage([1, 0, 0, 0, 200, 0]), out _));
        Assert.Throws<InvalidDataException>(() => ControlProtocol.WriteHello(new string('v', 33)));
    }

    [Fact]
    public void ModerationRosterTravelsInFlaggedChunks()
    {
        var rows = Enumerable.Range(0, 900).Select(i => new ModerationRow((RosterGroup)(i % 3), "Steam_" + i, "Player " + i)).ToArray();
        var bytes = ModerationProtocol.Encode(rows);
        var stream = new MemoryStream();
        var flags = new List<byte>();
        // Chunk returns the next piece and moves offset past the bytes it took; the loop ends when
        // offset reaches the encoded length.
        for (int offset = 0; offset < bytes.Length;)
        {
            var part = ModerationProtocol.Chunk(bytes, offset, out offset).GetArray();
            // The first byte of each piece is kept as a flag, and only the rest goes into the
            // stream that is decoded.
            flags.Add(part[0]);
            stream.Write(part, 1, part.Length - 1);
        }
        // 900 rows need more than one chunk; the first chunk must be flagged 1 and the last 2.
        Assert.True(flags.Count > 1);
        Assert.Equal(1, flags[0]);
        Assert.Equal(2, flags[^1]);
        var decoded = ModerationProtocol.Decode(stream);
        Assert.Equal(900, decoded.Length);
        // Row 899 has group 899 % 3 = 2, which must read back as RosterGroup.Banned, and it stays
        // last in order.
        Assert.Equal((RosterGroup.Banned, "Steam_899", "Player 899"), (decoded[^1].Group, decoded[^1].Id, decoded[^1].Name));

        // A short hand-built stream must throw rather than return rows.
        Assert.Throws<InvalidDataException>(() => ModerationProtocol.Decode(new MemoryStream([3, 1, (byte)'x', 0])));
    }
}
