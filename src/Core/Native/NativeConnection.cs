using System;
using HarmonyLib;

namespace HeimKit.Core.Native;

// Isolates Valheim and PlayFab liveness members from application services.
static class NativeConnection
{
    internal static void CheckCompatibility()
    {
        // Reading the fields forces PlayFab member resolution, so failures show up here.
        try { _ = PlayFab.Resetting; _ = PlayFab.State; _ = PlayFab.Connected; }
        catch (Exception error) { throw new MissingMemberException("Native PlayFab connection/send readiness APIs are unavailable.", error); }
    }

    static class PlayFab
    {
        internal static readonly Func<ZPlayFabSocket, bool> Resetting =
            NativeAccess.Method<Func<ZPlayFabSocket, bool>>(typeof(ZPlayFabSocket), "PartyResetInProgress");
        internal static readonly Func<object, int> State =
            NativeAccess.ObjectField<int>(typeof(ZPlayFabSocket), "m_state");
        /// <summary>
        /// CONNECTED is resolved by name from m_state's enum type and compared as an int.
        /// </summary>
        internal static readonly int Connected =
            NativeAccess.EnumFieldValue(typeof(ZPlayFabSocket), "m_state", "CONNECTED");
    }

    internal static bool CanSend(ZNetPeer peer)
    {
        // Both the Valheim peer and its RPC must be ready before package construction.
        if (!peer.IsReady() || peer.m_rpc == null) return false;
        var socket = peer.m_rpc.GetSocket();
        if (socket == null || !socket.IsConnected()) return false;

        // Socket callbacks can race Reset. A sender is live only after both the
        // connected state and reset monitor agree that no replacement is running.
        return !(socket is ZPlayFabSocket playFab)
            || PlayFab.State(playFab) == PlayFab.Connected && !PlayFab.Resetting(playFab);
    }
}
