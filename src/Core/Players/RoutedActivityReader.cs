/*
 * Parses the header of a routed RPC packet, and for some calls its parameters, without moving the
 * packet's read position. Every reader rejects a packet whose declared sender differs from the
 * authenticated peer. Any read error is turned into a false result. IsActivity and ActivityName
 * compare a method hash against the stable hashes of a fixed list of method names.
 */
using System;
using HarmonyLib;

namespace HeimKit.Core.Players
{
    public static class RoutedActivityReader
    {
        // A packet is accepted only when its declared sender matches authenticatedPeer.
        public static bool TryRead(ZPackage packet, long authenticatedPeer, out ZDOID target, out int method)
        {
            // The position is saved so the finally can restore it on success, on a sender mismatch
            // and on an exception.
            var position = packet.GetPos();
            target = ZDOID.None;
            method = 0;
            try
            {
                // The header is read as a long, the sender long, another long, the target ZDOID
                // and the method int. Only the sender, target and method are kept.
                packet.ReadLong();
                var senderPeer = packet.ReadLong();
                packet.ReadLong();
                target = packet.ReadZDOID();
                method = packet.ReadInt();
                // On a sender mismatch, target and method still hold the parsed values even though
                // the result is false.
                return senderPeer == authenticatedPeer;
            }
            catch (Exception) { target = ZDOID.None; method = 0; return false; }
            finally { packet.SetPos(position); }
        }

        /// <summary>
        /// Must list the same methods as IsActivity, so that ActivityName can name every hash that
        /// IsActivity accepts.
        /// </summary>
        private static readonly string[] Names = { "Say", "ChatMessage", "SetTrigger", "RPC_Damage",
            "RPC_Repair", "RPC_Remove", "RPC_RequestOpen", "RPC_RequestStack", "RPC_RequestTakeAll" };

        public static bool IsActivity(int method)
        {
            return method == "Say".GetStableHashCode()
                || method == "ChatMessage".GetStableHashCode()
                || method == "SetTrigger".GetStableHashCode()
                || method == "RPC_Damage".GetStableHashCode()
                || method == "RPC_Repair".GetStableHashCode()
                || method == "RPC_Remove".GetStableHashCode()
                || method == "RPC_RequestOpen".GetStableHashCode()
                || method == "RPC_RequestStack".GetStableHashCode()
                || method == "RPC_RequestTakeAll".GetStableHashCode();
        }

        public static bool TryReadParameters(ZPackage packet, long authenticatedPeer,
            out ZDOID target, out int method, out ZPackage parameters)
        {
            parameters = null;
            // TryRead restores the position, so the header is read again here to reach the
            // parameter length.
            if (!TryRead(packet, authenticatedPeer, out target, out method)) { return false; }
            var position = packet.GetPos();
            try
            {
                packet.ReadLong(); packet.ReadLong(); packet.ReadLong(); packet.ReadZDOID(); packet.ReadInt();
                // The length-prefixed parameter package must fill the rest of the packet.
                var lengthPosition = packet.GetPos();
                var size = packet.ReadInt();
                // For example, with 12 bytes left after the length prefix, only a size of 12
                // passes. A negative size or one above 8192 always fails.
                if (size < 0 || size > 8192 || packet.Size() - packet.GetPos() != size) { return false; }
                // Rewinds to the length prefix so that ReadPackage reads the prefix itself.
                packet.SetPos(lengthPosition);
                parameters = packet.ReadPackage();
                return true;
            }
            catch (Exception) { parameters = null; return false; }
            finally { packet.SetPos(position); }
        }

        private static readonly int Targeted = "OnTargeted".GetStableHashCode();

        /// <summary>
        /// Reads an OnTargeted call: the targeted character and the sensed and alerted flags that
        /// make up its parameters. The packet's read position is left where it was.
        /// </summary>
        public static bool TryReadTargeted(ZPackage packet, long authenticatedPeer,
            out ZDOID target, out bool sensed, out bool alerted)
        {
            // Both flags end up false on every failing path.
            sensed = alerted = false;
            if (!TryReadParameters(packet, authenticatedPeer, out target, out var method, out var parameters) ||
                method != Targeted) { return false; }
            try
            {
                sensed = parameters.ReadBool();
                alerted = parameters.ReadBool();
                // The two flags must fill the parameter package exactly.
                if (parameters.GetPos() != parameters.Size()) { sensed = alerted = false; return false; }
                return true;
            }
            catch (Exception) { sensed = alerted = false; return false; }
        }

        public static string ActivityName(int method)
        {
            foreach (var name in Names)
            {
                // The hashes are recomputed on each call, and the first matching name wins.
                if (method == name.GetStableHashCode()) { return name; }
            }
            return "unrecognized";
        }
    }
}
