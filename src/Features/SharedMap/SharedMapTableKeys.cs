/*
 * The generated-pin keys of a cartography table. Next to the table's map data the record carries
 * one byte array under Field: one 32-byte key (SharedMapPinState.MarkerKey) per generated pin, in
 * the order those pins were written at the end of the data. A client reading the table matches
 * its managed pins to these keys. Publish sets the keys for the data the server just stored,
 * Restore puts back the keys a client write may have replaced, Read returns them as hex.
 */
using System;
using System.Globalization;

namespace HeimKit.Features.SharedMap;

internal static class SharedMapTableKeys
{
    /// <summary>
    /// The table record's byte-array key that holds the generated-pin keys.
    /// </summary>
    internal static readonly int Field = "HeimKit_SharedMapPinKeys".GetStableHashCode();

    /// <summary>
    /// Stores the keys for the payload now in the table. No payload means no pins, so the field is
    /// removed; a payload without new keys keeps the field as it is.
    /// </summary>
    internal static void Publish(ZDO table, byte[]? payload, byte[]? sourceKeys)
    {
        if (payload == null) Restore(table, null);
        else if (sourceKeys != null) Restore(table, sourceKeys);
    }

    /// <summary>
    /// Makes the field hold exactly these keys (none when null), and sends the record only when
    /// that changed it.
    /// </summary>
    internal static void Restore(ZDO table, byte[]? previousKeys)
    {
        var current = table.GetByteArray(Field);
        if (previousKeys == null)
        {
            if (current != null && table.RemoveByteArray(Field)) { table.DataRevision++; ZDOMan.instance.SetDirtySector(table); }
            return;
        }
        if (current != null && current.AsSpan().SequenceEqual(previousKeys)) return;
        table.Set(Field, (byte[])previousKeys.Clone());
    }

    /// <summary>
    /// The keys as lowercase hex, one per managed pin; null when the record has none or they do
    /// not cover exactly count pins.
    /// </summary>
    internal static string[]? Read(ZDO? table, int count)
    {
        var data = table?.GetByteArray(Field);
        if (data == null || count < 0 || data.Length != count * 32L) return null;
        var keys = new string[count];
        for (int i = 0; i < count; i++)
            keys[i] = BitConverter.ToString(data, i * 32, 32).Replace("-", "").ToLowerInvariant();
        return keys;
    }

    /// <summary>
    /// Writes a 64-character hex key as 32 bytes at offset. Anything but 64 hex digits throws.
    /// </summary>
    internal static void Encode(string hex64, byte[] dst, int offset)
    {
        if (hex64 == null || hex64.Length != 64) throw new FormatException("A pin key is 64 hex digits.");
        for (int i = 0; i < 64; i += 2)
            dst[offset + i / 2] = byte.Parse(hex64.Substring(i, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
    }
}
