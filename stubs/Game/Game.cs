// Stand-in for the game's Game: spawns the local player, answers pings, and knows the portal prefabs.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Game : MonoBehaviour
{
    public static Game instance;

    /// <summary>The local player's prefab (the scene's "Player" when unset).</summary>
    public GameObject m_playerPrefab;
    public string m_playerName = "Player";

    /// <summary>Hashes of the portal prefabs (objects that carry players between places).</summary>
    public HashSet<int> PortalPrefabHash => ZDOMan.PortalPrefabs;

    /// <summary>Round-trip seconds of the last ping answered, by peer.</summary>
    public readonly Dictionary<long, float> m_pingTimes = new Dictionary<long, float>();

    ZRoutedRpc m_registeredOn;

    void Awake()
    {
        if (!gameObject.activeInHierarchy) return;
        instance = this;
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    void Update() => RegisterRPCs();

    void RegisterRPCs()
    {
        if (ZRoutedRpc.instance == null || ReferenceEquals(m_registeredOn, ZRoutedRpc.instance)) return;
        m_registeredOn = ZRoutedRpc.instance;
        ZRoutedRpc.instance.Register<float>("RPC_Ping", RPC_Ping);
        ZRoutedRpc.instance.Register<float>("RPC_Pong", RPC_Pong);
    }

    /// <summary>Spawns the local player at a point (a new ZDO of this session) and makes him this session's character.</summary>
    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        GameObject prefab = m_playerPrefab != null ? m_playerPrefab : ZNetScene.instance.GetPrefab("Player");
        Player player = ZNetScene.SpawnObject(prefab, spawnPoint, Quaternion.identity).GetComponent<Player>();
        Player.m_localPlayer = player;
        player.SetPlayerName(m_playerName);
        player.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_playerID, GetPlayerProfile().GetPlayerID());
        if (player.GetComponent<PlayerController>() == null) player.gameObject.AddComponent<PlayerController>();
        if (ZNet.instance != null)
        {
            ZNet.instance.SetCharacterID(player.GetZDOID());
            ZNet.instance.SetReferencePosition(spawnPoint);
        }
        return player;
    }

    public Player GetLocalPlayer() => Player.m_localPlayer;

    /// <summary>Sends a ping to a peer; his answer comes back to RPC_Pong.</summary>
    public void Ping(long peer)
    {
        RegisterRPCs();
        ZRoutedRpc.instance.InvokeRoutedRPC(peer, "RPC_Ping", Time.time);
    }

    void RPC_Ping(long sender, float time) => ZRoutedRpc.instance.InvokeRoutedRPC(sender, "RPC_Pong", time);

    /// <summary>A ping's answer: the time it was sent, as sent.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Pong(long sender, float time) => m_pingTimes[sender] = Time.time - time;
}
