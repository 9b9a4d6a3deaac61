/*
 * Authorization rules for tame travel. The constructor builds a catalog of six animal prefabs and
 * throws if any of them lacks the expected native components. ActorRejection, AnimalRejection and
 * PortalRejection each return the first failing reason or null, and the bool members wrap them.
 * Scale reads a record's stored scale. Trigger builds the portal trigger box in portal-local
 * space, grown by the actor's capsule, and Crossed converts a move into that space before testing
 * it.
 */
using System;
using System.Collections.Generic;
using HeimKit.Core.Native;
using HeimKit.Core.Players;
using HeimKit.Core.Prefabs;
using HeimKit.Core.World;
using UnityEngine;
using HeimKit.Features.TameTravel.Models;

namespace HeimKit.Features.TameTravel;

/// <summary>Session authorization and explicit animal catalog.</summary>
internal sealed class TameTravelRules
{
    private readonly IPlayerPresence _presence;
    /// <summary>
    /// Keyed by the stable hash of the prefab name, which is the value ZDO.GetPrefab returns.
    /// </summary>
    private readonly PrefabCatalog<GameObject> _animals=PrefabRegistry.Current.Catalog<GameObject>("TameTravelRules._animals");
    public TameTravelRules(IPlayerPresence presence)
    {
        _presence=presence;
        foreach(string prefabName in new[]{"Wolf","Boar","Lox","Asksvin","Hen","Moose"})
        {
            GameObject animal=PrefabRegistry.Current.Prefab(prefabName);
            ZSyncTransform sync=PrefabRegistry.Component<ZSyncTransform>(animal);
            // Every listed animal needs taming, humanoid and monster AI components, a persistent
            // net view, position sync without character parent sync, and a capsule collider.
            if(animal==null||PrefabRegistry.Component<Tameable>(animal)==null||PrefabRegistry.Component<Humanoid>(animal)==null
                ||PrefabRegistry.Component<MonsterAI>(animal)==null||PrefabRegistry.Component<ZNetView>(animal)?.m_persistent!=true
                ||sync==null||!sync.m_syncPosition||sync.m_characterParentSync
                ||PrefabRegistry.Component<CapsuleCollider>(animal)==null)
                throw new InvalidOperationException("Unsupported native tame definition: "+prefabName);
            _animals.Add(prefabName.GetStableHashCode(),animal);
        }
    }
    public bool Actor(ZNetPeer peer,out ZDO actor) => ActorRejection(peer,out actor)==null;
    internal bool ConnectedName(string name) => ConnectedName(_presence,name);
    internal static bool ConnectedName(IPlayerPresence presence,string name)
    {
        // When the presence source reports no connected count, every name is treated as connected.
        if(!presence.ConnectedCount.HasValue)return true;
        foreach(ZNetPeer candidate in presence.Peers)
            if(string.Equals(candidate.m_playerName,name,StringComparison.Ordinal))return true;
        return false;
    }
    internal bool ConnectedPeer(ZNetPeer peer)
    {
        if(!_presence.ConnectedCount.HasValue)return true;
        foreach(ZNetPeer candidate in _presence.Peers)if(ReferenceEquals(candidate,peer))return true;
        return false;
    }
    public string ActorRejection(ZNetPeer peer,out ZDO actor)
    {
        actor=null;
        bool present=false;
        int namedPeers=0;
        IReadOnlyList<ZNetPeer> peers=_presence.Peers;
        // A single pass both confirms the peer is in the list by reference and counts ready peers
        // that share its name.
        for(int i=0;i<peers.Count;i++)
        {
            if(ReferenceEquals(peers[i],peer))present=true;
            if(peers[i].IsReady()&&string.Equals(peers[i].m_playerName,peer.m_playerName,StringComparison.Ordinal))namedPeers++;
        }
        if(!peer.IsReady()||!present)return "peer_not_ready";
        if(peer.m_characterID.IsNone())return "character_not_ready";
        ZDO z=ZDOMan.instance.GetZDO(peer.m_characterID);
        if(z==null||!z.IsValid())return "character_missing";
        // The character must still be owned by this peer.
        if(z.GetOwner()!=peer.m_uid)return "character_owner_changed";
        if(!NativeCharacterHealth.IsAlive(z))return "character_not_alive";
        if(!PlayerWorldScope.Finite(z.GetPosition()))return "character_position_invalid";
        if(Character.InInterior(z.GetPosition()))return "character_interior";
        if(string.IsNullOrEmpty(peer.m_playerName))return "player_name_unavailable";
        // Exactly one ready peer may carry the name. If two ready peers share it, the actor is
        // rejected.
        if(namedPeers!=1)return "player_name_ambiguous";
        if(z.GetString(ZDOVars.s_playerName,"")!=peer.m_playerName)return "character_name_mismatch";
        actor=z;
        return null;
    }
    public bool Animal(ZDO z) => AnimalRejection(z)==null;
    public string AnimalRejection(ZDO z)
    {
        if(z==null)return "animal_missing";
        if(!z.IsValid())return "animal_invalid";
        if(!z.Persistent)return "animal_not_persistent";
        // Only the six catalog prefabs pass; the lookup uses the record's prefab hash.
        if(!_animals.ContainsKey(z.GetPrefab()))return "animal_prefab_changed";
        if(!z.GetBool(ZDOVars.s_tamed,false))return "animal_not_tamed";
        if(z.GetBool(ZDOVars.s_dead,false))return "animal_dead";
        // Any nonzero user value is rejected.
        if(z.GetLong(ZDOVars.s_user,0L)!=0L)return "animal_ridden";
        if(!PlayerWorldScope.Finite(z.GetPosition()))return "animal_position_invalid";
        if(Character.InInterior(z.GetPosition()))return "animal_interior";
        if(!NativeCharacterHealth.IsAlive(z))return "animal_health_invalid";
        if(!Scale(z,out _))return "animal_scale_unsupported";
        return null;
    }
    public GameObject Prefab(ZDO z) => _animals[z.GetPrefab()];
    public bool Supported(ZDO z) => _animals.ContainsKey(z.GetPrefab());
    public static bool Scale(ZDO z,out Vector3 scale)
    {
        // A zero vector means no scale is stored, and the code falls back to the scalar value.
        // That value defaults to the prefab's x scale, or 1 without a prefab.
        GameObject prefab=PrefabRegistry.Current.Prefab(z.GetPrefab());scale=z.GetVec3(ZDOVars.s_scaleHash,Vector3.zero);
        if(scale==Vector3.zero)
        {
            float scalar=z.GetFloat(ZDOVars.s_scaleScalarHash,prefab!=null?prefab.transform.localScale.x:1f);
            scale=Vector3.one*scalar;
        }
        // Scale must be uniform to within 0.001 and between 0.25 and 4. (2,2,2) passes and
        // (1,1,1.5) fails.
        return PlayerWorldScope.Finite(scale)&&scale.x>=0.25f&&scale.x<=4f
            && Math.Abs(scale.x-scale.y)<0.001f&&Math.Abs(scale.x-scale.z)<0.001f;
    }
    public static CandidateView Nearby(Vector3 point)
    {
        return WorldObjectProvider.Current.For("TameTravel").Nearby(point);
    }
    public static TeleportWorld Portal(ZDO z)
    {
        if(PortalRejection(z)!=null)return null;
        return PrefabRegistry.Component<TeleportWorld>(PrefabRegistry.Current.Prefab(z.GetPrefab()));
    }
    public static string PortalRejection(ZDO z)
    {
        if(z==null||!z.IsValid())return "record_missing";
        // Only the two named portal prefabs are accepted.
        if(z.GetPrefab()!="portal_wood".GetStableHashCode()&&z.GetPrefab()!="portal_stone".GetStableHashCode())return "prefab_unsupported";
        if(z.GetLong(ZDOVars.s_creator,0L)==0)return "not_player_built";
        if(!PlayerWorldScope.Finite(z.GetPosition())||Character.InInterior(z.GetPosition()))return "position_unsupported";
        // Scale must be within 0.01 of unit scale (squared distance 0.0001).
        if(!Scale(z,out Vector3 scale)||(scale-Vector3.one).sqrMagnitude>0.0001f)return "scale_unsupported";
        if(PrefabRegistry.Component<TeleportWorld>(PrefabRegistry.Current.Prefab(z.GetPrefab()))==null)return "definition_unavailable";
        return null;
    }
    public static bool Trigger(ZDO portal,ZDO actor,out Bounds box)
    {
        box=default;GameObject prefab=PrefabRegistry.Current.Prefab(portal.GetPrefab());if(prefab==null)return false;
        TeleportWorldTrigger[] triggers=PrefabRegistry.Children<TeleportWorldTrigger>(prefab,true);
        // Exactly one trigger child is required.
        if(triggers.Length!=1)return false;
        BoxCollider bc=PrefabRegistry.Component<BoxCollider>(triggers[0]);CapsuleCollider cap=PrefabRegistry.Component<CapsuleCollider>(PrefabRegistry.Current.Prefab(actor.GetPrefab()));
        // The capsule must run along Y (direction 1).
        if(bc==null||!bc.isTrigger||cap==null||cap.direction!=1)return false;
        // The eight box corners are transformed into the prefab root's space, so a rotated or
        // offset trigger child still produces an axis-aligned box there.
        Vector3 localCenter=prefab.transform.InverseTransformPoint(bc.transform.TransformPoint(bc.center));
        box=new Bounds(localCenter,Vector3.zero);Vector3 half=bc.size*.5f;
        for(int i=0;i<8;i++) box.Encapsulate(prefab.transform.InverseTransformPoint(bc.transform.TransformPoint(
            bc.center+new Vector3((i&1)==0?-half.x:half.x,(i&2)==0?-half.y:half.y,(i&4)==0?-half.z:half.z))));
        // Shifting by the capsule centre lets the box be tested against the actor's root position.
        // Expand adds to the full size: radius 0.5 and height 2 grow the box by (1,2,1).
        box.center-=cap.center;box.Expand(new Vector3(cap.radius*2f,cap.height,cap.radius*2f));return box.size.sqrMagnitude>0f;
    }
    public static bool Crossed(ZDO portal,ZDO actor,Vector3 before,Vector3 after)
    {
        if(!Trigger(portal,actor,out Bounds box))return false;
        Quaternion inverse=Quaternion.Inverse(portal.GetRotation());
        // Moves both positions into the portal's frame using its position and inverse rotation. No
        // scale is applied.
        before=inverse*(before-portal.GetPosition());after=inverse*(after-portal.GetPosition());
        return TameTravelTraversalRules.Touches(box,before,after);
    }
}
