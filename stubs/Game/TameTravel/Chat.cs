// Stand-in for the game's Chat and Talker.Type: the local player's chat line goes out as a routed "Say" (near) or "ChatMessage" (shout); an admin's teleport of another player goes out as "RPC_TeleportPlayer".
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Talker : MonoBehaviour
{
    public enum Type { Whisper, Normal, Shout, Ping }
}

public partial class Chat : MonoBehaviour
{
    ZRoutedRpc m_registeredOn;

    void Update()
    {
        if (ZRoutedRpc.instance == null || ReferenceEquals(m_registeredOn, ZRoutedRpc.instance)) return;
        m_registeredOn = ZRoutedRpc.instance;
        ZRoutedRpc.instance.Register<Vector3, Quaternion, bool>("RPC_TeleportPlayer", RPC_TeleportPlayer);
    }

    /// <summary>Sends a line from the local player: a shout to everybody with his position, otherwise said by his character.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendText(Talker.Type type, string text)
    {
        Player player = Player.m_localPlayer;
        if (player == null || ZRoutedRpc.instance == null) return;
        string id = player.GetPlayerID().ToString();
        if (type == Talker.Type.Shout)
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "ChatMessage", player.GetCenterPoint(), (int)type, player.GetPlayerName(), id, text);
        else
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, player.GetZDOID(), "Say", (int)type, player.GetPlayerName(), id, text);
    }

    /// <summary>Sends another player (his peer) to a place.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TeleportPlayer(long targetPeerID, Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(targetPeerID, "RPC_TeleportPlayer", pos, rot, distantTeleport);
    }

    void RPC_TeleportPlayer(long sender, Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (Player.m_localPlayer != null) Player.m_localPlayer.TeleportTo(pos, rot, distantTeleport);
    }
}
