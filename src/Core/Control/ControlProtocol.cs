/*
 * Encodes and decodes the control messages exchanged between peers as length-checked binary
 * payloads wrapped in ZPackage. Every writer goes through Write, which runs a BinaryWriter
 * callback over a memory buffer and refuses output above MaxBytes. Every reader goes through
 * TryRead, which rejects oversize packages, runs a BinaryReader callback, and accepts the result
 * only if the callback consumed every byte. Strings carry a two-byte byte-length prefix followed
 * by UTF-8 text and are limited in characters on both sides. Small enum-like fields are single
 * bytes range-checked by ReadCode, and decoding failures surface as a false return rather than an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using HeimKit.Core.Control.Models;

namespace HeimKit.Core.Control;

/// <summary>
///     Serializes the bounded HeimKit p2p control protocol.
/// </summary>
static class ControlProtocol
{
    /// <summary>
    /// Snapshot protocol number; ReadState decodes the body of a snapshot only when its Protocol
    /// equals this value.
    /// </summary>
    internal const int Version = 2;
    /// <summary>
    /// MaxBytes caps every written and read package at 16,384 bytes; MaxEntries caps switches and
    /// numeric settings together, not each list separately.
    /// </summary>
    internal const int MaxBytes = 16 * 1024, MaxEntries = 256;
    internal const string Disabled = "HeimKit_Disabled", Identify = "HeimKit_Identify", Hello = "HeimKit_Hello",
        Set = "HeimKit_Set", State = "HeimKit_State";

    /// <summary>
    /// UTF-8 without a byte-order mark that throws on invalid bytes, so malformed text while
    /// reading becomes an ArgumentException that TryRead turns into false; unencodable text while
    /// writing throws out of Write instead.
    /// </summary>
    static readonly Encoding Utf8 = new UTF8Encoding(false, true);

    internal static readonly IReadOnlyList<string> ModuleNames = Array.AsReadOnly(new[]
    {
        "InfiniteTorches", "WeatherGuard", "AFKNightWatch", "AFKRaidWatch", "SharedMap", "DoorKeeper",
        "ForestRenewal", "SeaSalvage", "TameTravel", "HeimMender", "StationSupply", "HeimDefender",
        "TameControls"
    });

    /// <summary>
    /// Hello carries the protocol Version followed by a version string of at most 32 characters.
    /// </summary>
    internal static ZPackage WriteHello(string version) => Write(writer =>
    {
        writer.Write(Version);
        WriteString(writer, version, 32);
    });

    /// <summary>
    /// Layout: positive request id, module and key of up to 64 characters each, then the value as
    /// one byte; TryReadSet reads them back in the same order.
    /// </summary>
    internal static ZPackage WriteSet(int id, string module, string key, bool value) => Write(writer =>
    {
        writer.Write(id);
        WriteString(writer, module, 64);
        WriteString(writer, key, 64);
        writer.Write(value);
    });

    /// <summary>
    /// Same layout as WriteSet but ending in an eight-byte double; the two forms differ only in
    /// which reader the caller uses, and the size difference makes the wrong reader fail.
    /// </summary>
    internal static ZPackage WriteNumericSet(int id, string module, string key, double value) => Write(writer =>
    {
        writer.Write(id);
        WriteString(writer, module, 64);
        WriteString(writer, key, 64);
        writer.Write(value);
    });

    internal static bool TryReadNumericSet(ZPackage package, out (int Id, string Module, string Key, double Value) request)
        => TryRead(package, reader =>
        {
            var id = reader.ReadInt32();
            // A zero or negative id throws inside the callback, which TryRead reports as a failed
            // read.
            if (id <= 0) throw new InvalidDataException("Invalid request ID.");
            return (id, ReadString(reader, 64), ReadString(reader, 64), reader.ReadDouble());
        }, out request);

    /// <summary>
    /// With versionOnly only Protocol and ServerVersion are written, the short form that ReadState
    /// accepts for a different protocol number.
    /// </summary>
    internal static ZPackage WriteState(ControlSnapshot state, bool versionOnly = false) => Write(writer =>
    {
        writer.Write(state.Protocol);
        WriteString(writer, state.ServerVersion, 32);
        if (versionOnly) return;
        writer.Write(state.Revision);
        writer.Write(state.IsAdmin);
        writer.Write(state.AdminChangesAllowed);
        writer.Write(state.RequestId);
        writer.Write((byte)state.Result);
        // Enforces the combined MaxEntries limit before anything is written, matching the checks
        // ReadState applies to the two counts.
        if (state.Switches.Length + state.Numbers.Length > MaxEntries) throw new InvalidDataException("Too many switches.");
        writer.Write(state.Switches.Length);
        foreach (var entry in state.Switches)
        {
            var definition = entry.Definition;
            WriteString(writer, definition.Module, 64);
            WriteString(writer, definition.Key, 64);
            WriteString(writer, definition.Label, 64);
            WriteString(writer, definition.Description, 200);
            writer.Write(definition.IsModuleSwitch);
            writer.Write(entry.Value);
            // Pending value is a three-state byte: 0 for none, 1 for false, 2 for true.
            writer.Write((byte)(entry.PendingValue is null ? 0 : entry.PendingValue.Value ? 2 : 1));
            writer.Write((byte)entry.Status);
            writer.Write((byte)entry.Reason);
        }

        writer.Write(state.Numbers.Length);
        foreach (var number in state.Numbers)
        {
            WriteString(writer, number.Module, 64);
            WriteString(writer, number.Key, 64);
            WriteString(writer, number.Label, 64);
            WriteString(writer, number.Description, 200);
            WriteString(writer, number.Applies, 100);
            writer.Write(number.Whole);
            writer.Write(number.Minimum);
            writer.Write(number.Maximum);
            writer.Write(number.Value);
        }
    });

    /// <summary>
    /// Extracts a payload framed at offset by two Int32 lengths: outer must equal the bytes after
    /// itself and inner the bytes after both. For example, 108 bytes remaining requires outer 104
    /// and inner 100, yielding a 100-byte payload. A negative offset, fewer than 8 remaining bytes,
    /// or more than MaxBytes of payload returns false with payload left null.
    /// </summary>
    internal static bool TryReadRoutedPayload(ZPackage packet, int offset, out ZPackage? payload)
    {
        payload = null;
        var remaining = packet.Size() - offset;
        if (offset < 0 || remaining < 8 || remaining > MaxBytes + 8) return false;
        packet.SetPos(offset);
        var outer = packet.ReadInt();
        var inner = packet.ReadInt();
        if (outer != remaining - 4 || inner != remaining - 8) return false;
        payload = new ZPackage(packet.ReadByteArray(inner));
        return true;
    }

    /// <summary>
    /// Accepts any protocol number; comparing it with Version is left to the caller.
    /// </summary>
    internal static bool TryReadHello(ZPackage package, out (int Protocol, string Version) hello)
        => TryRead(package, reader => (reader.ReadInt32(), ReadString(reader, 32)), out hello);

    internal static bool TryReadSet(ZPackage package, out (int Id, string Module, string Key, bool Value) request)
        => TryRead(package, reader =>
        {
            var id = reader.ReadInt32();
            if (id <= 0) throw new InvalidDataException("Invalid request ID.");
            return (id, ReadString(reader, 64), ReadString(reader, 64), ReadBool(reader));
        }, out request);

    internal static bool TryReadState(ZPackage package, out ControlSnapshot state)
        => TryRead(package, ReadState, out state);

    static ControlSnapshot ReadState(BinaryReader reader)
    {
        var state = new ControlSnapshot
        {
            Protocol = reader.ReadInt32(), ServerVersion = ReadString(reader, 32)
        };
        // For another protocol the body is not read; because TryRead requires the stream to be
        // fully consumed, such a snapshot decodes only when it was written in the versionOnly
        // form.
        if (state.Protocol != Version) return state;
        state.Revision = reader.ReadInt64();
        state.IsAdmin = ReadBool(reader);
        state.AdminChangesAllowed = ReadBool(reader);
        state.RequestId = reader.ReadInt32();
        // Result, status and reason are range-checked to 0–10, 0–2 and 0–3 before casting, so
        // unknown codes fail the read instead of producing undefined enum values.
        state.Result = (SetResult)ReadCode(reader, 10);
        var count = reader.ReadInt32();
        // Negative counts, revisions or request ids, or more than MaxEntries switches, reject the
        // whole snapshot.
        if (count < 0 || count > MaxEntries || state.Revision < 0 || state.RequestId < 0)
            throw new InvalidDataException("Invalid snapshot header.");
        state.Switches = new SwitchState[count];
        for (var index = 0; index < count; ++index)
        {
            var definition = new SwitchDefinition(ReadString(reader, 64), ReadString(reader, 64),
                ReadString(reader, 64), ReadString(reader, 200), ReadBool(reader));
            var value = ReadBool(reader);
            var pendingCode = ReadCode(reader, 2);
            var status = (SwitchStatus)ReadCode(reader, 2);
            var reason = (UnavailableReason)ReadCode(reader, 3);
            // Decodes the three-state byte written by WriteState: 0 gives null, 1 gives false, 2
            // gives true.
            bool? pending = pendingCode == 0 ? null : pendingCode == 2;
            state.Switches[index] = new SwitchState(definition, value, pending, status, reason);
        }

        var numberCount = reader.ReadInt32();
        // The numeric count is limited to what MaxEntries leaves after the switches; for example,
        // 200 switches allow at most 56 numbers.
        if (numberCount < 0 || numberCount > MaxEntries - count) throw new InvalidDataException("Invalid numeric setting count.");
        state.Numbers = new NumericSettingState[numberCount];
        for (var index = 0; index < numberCount; ++index)
        {
            var number = new NumericSettingState(ReadString(reader, 64), ReadString(reader, 64),
                ReadString(reader, 64), ReadString(reader, 200), ReadString(reader, 100),
                ReadBool(reader), reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble());
            // Bounds must be finite and the value must pass the setting's own Accepts check,
            // otherwise the snapshot is rejected.
            if (double.IsNaN(number.Minimum) || double.IsInfinity(number.Minimum) ||
                double.IsNaN(number.Maximum) || double.IsInfinity(number.Maximum) ||
                !number.Accepts(number.Value)) throw new InvalidDataException("Invalid numeric setting bounds or value.");
            state.Numbers[index] = number;
        }

        return state;
    }

    /// <summary>
    /// The writer is disposed before the length check so its output is flushed, and leaveOpen keeps
    /// the MemoryStream usable for Length and ToArray. Oversize output throws rather than returning
    /// a truncated package.
    /// </summary>
    static ZPackage Write(Action<BinaryWriter> write)
    {
        using var memory = new MemoryStream();
        using (var writer = new BinaryWriter(memory, Utf8, true)) write(writer);
        if (memory.Length > MaxBytes) throw new InvalidDataException("Control package too large.");
        return new ZPackage(memory.ToArray());
    }

    /// <summary>
    /// value stays default on every false return; it is assigned only after the callback succeeds
    /// and the read position equals the stream length, so trailing bytes fail the read just as
    /// truncation does. Only I/O, invalid-data and argument exceptions are caught; any other
    /// exception propagates.
    /// </summary>
    static bool TryRead<T>(ZPackage package, Func<BinaryReader, T> read, out T value)
    {
        value = default!;
        if (package is null || package.Size() > MaxBytes) return false;
        try
        {
            using var memory = new MemoryStream(package.GetArray(), false);
            using var reader = new BinaryReader(memory, Utf8);
            var decoded = read(reader);
            if (memory.Position != memory.Length) return false;
            value = decoded;
            return true;
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// The limit counts UTF-16 characters, while the prefix records the UTF-8 byte count as an
    /// unsigned 16-bit value.
    /// </summary>
    static void WriteString(BinaryWriter writer, string value, int limit)
    {
        if (value.Length > limit) throw new InvalidDataException("Control string too long.");
        var bytes = Utf8.GetBytes(value);
        writer.Write((ushort)bytes.Length);
        writer.Write(bytes);
    }

    static string ReadString(BinaryReader reader, int limit)
    {
        var length = reader.ReadUInt16();
        // Rejects lengths above four bytes per allowed character, or beyond the remaining data,
        // before reading; with limit 64 the cap is 256 bytes. The character limit is checked again
        // after decoding.
        if (length > limit * 4 || length > reader.BaseStream.Length - reader.BaseStream.Position)
            throw new InvalidDataException("Invalid control string length.");
        var value = Utf8.GetString(reader.ReadBytes(length));
        if (value.Length > limit) throw new InvalidDataException("Control string too long.");
        return value;
    }

    /// <summary>
    /// Only bytes 0 and 1 are valid booleans; any other byte fails the read.
    /// </summary>
    static bool ReadBool(BinaryReader reader) => ReadCode(reader, 1) != 0;

    static byte ReadCode(BinaryReader reader, byte maximum)
    {
        var value = reader.ReadByte();
        if (value > maximum) throw new InvalidDataException("Invalid control value.");
        return value;
    }
}
