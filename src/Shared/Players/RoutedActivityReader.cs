using System;

namespace HeimKit.Shared.Players;

/// <summary>
/// Non-mutating routed-player-message header reader. It does not validate or
/// authorize the selected object; the package position is always restored.
/// </summary>
public static class RoutedActivityReader
{
    public static bool TryRead(ZPackage packet, long authenticatedPeer,
        out ZDOID target, out int method)
    {
        var start = packet.GetPos();
        target = ZDOID.None; method = 0;
        try
        {
            // The header is three longs, a ZDOID and an int; only the second long is checked.
            packet.ReadLong();
            var senderPeer = packet.ReadLong();
            packet.ReadLong();
            target = packet.ReadZDOID();
            method = packet.ReadInt();
            // A header sent under another peer's id yields false, though target and method stay
            // filled.
            return senderPeer == authenticatedPeer;
        }
        catch (Exception) { target = ZDOID.None; method = 0; return false; }
        finally { packet.SetPos(start); }
    }

    private static readonly string[] Names = {
        "Say", "ChatMessage", "SetTrigger", "RPC_Damage", "RPC_Repair",
        "RPC_Remove", "RPC_RequestOpen", "RPC_RequestStack", "RPC_RequestTakeAll"
    };
    /// <summary>True for the routed methods counted as player activity.</summary>
    public static bool IsActivity(int method)
    {
        foreach (var name in Names)
            if (method == name.GetStableHashCode()) return true;
        return false;
    }

    /// <summary>
    /// Bounded, non-mutating decode of the parameter package that follows the
    /// header. The package must fill the rest of the packet exactly and may be
    /// at most 8192 bytes.
    /// </summary>
    public static bool TryReadParameters(ZPackage packet, long authenticatedPeer,
        out ZDOID target, out int method, out ZPackage? parameters)
    {
        parameters = null;
        // TryRead restores the position, so the header is read again here to reach the parameters.
        if (!TryRead(packet, authenticatedPeer, out target, out method)) return false;
        var start = packet.GetPos();
        try
        {
            packet.ReadLong();
            packet.ReadLong();
            packet.ReadLong();
            packet.ReadZDOID();
            packet.ReadInt();
            // The length prefix position is kept so ReadPackage can read the prefix itself.
            var length = packet.GetPos();
            var byteLength = packet.ReadInt();
            // Anything after the parameters, or a negative or oversized length, rejects the
            // packet.
            if (byteLength < 0 || byteLength > 8192 || packet.Size() - packet.GetPos() != byteLength) return false;
            packet.SetPos(length);
            parameters = packet.ReadPackage();
            return true;
        }
        catch (Exception) { parameters = null; return false; }
        finally { packet.SetPos(start); }
    }

    public static string ActivityName(int method)
    {
        foreach (var name in Names)
            if (method == name.GetStableHashCode()) return name;
        // Methods outside the list get this label and IsActivity returns false for them.
        return "unrecognized";
    }
}
