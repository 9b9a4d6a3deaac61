/*
 * Uses Harmony to hook object replication, watching and policing writes to the shared map table
 * object and to resource objects. Around each incoming object-data RPC, the sender's controller
 * and peer go into thread-static fields and the packet is wrapped in a controller batch. The
 * Deserialize hooks peek at the prefab id to snapshot prior table or resource state, then hand
 * both to the controller afterward. BeforeSet normalizes table writes in place or blocks them, and
 * Write lets the controller write without being intercepted.
 */
using HarmonyLib;
using HeimKit.Features.SharedMap.Models;
using System;
using System.Collections.Generic;
using System.Reflection;
namespace HeimKit.Features.SharedMap;

sealed class SharedMapPatches : IDisposable
{
 readonly Harmony _harmony=new("heimkit.sharedmap");
        /// <summary>
        /// These are thread-static so a packet's context is visible only to hooks running on the
        /// thread that handles it.
        /// </summary>
        [ThreadStatic]static SharedMapController? _receiving;
        /// <summary>
        /// A counter rather than a flag, so nested Write calls stay exempt from BeforeSet until the
        /// outermost one finishes.
        /// </summary>
        [ThreadStatic]static int _internalWrite;
        [ThreadStatic]static ZNetPeer? _receivingPeer;
        static MethodInfo Target(System.Type type,string name,params System.Type[] parameters)=>HeimKit.Core.Native.NativeAccess.Target(type,name,parameters);
        static HarmonyMethod Hook(string name)=>new(typeof(SharedMapPatches),name);
        /// <summary>
        /// Resolves every method Install patches, plus two it does not, before any patch is
        /// applied.
        /// </summary>
        public static void CheckCompatibility(){Target(typeof(ZDOMan),"GetAllZDOsWithPrefabIterative",typeof(string),typeof(List<ZDO>),typeof(int).MakeByRefType());Target(typeof(ZDOMan),"RPC_ZDOData",typeof(ZRpc),typeof(ZPackage));Target(typeof(ZDOMan),"GetPortalList");Target(typeof(ZDO),"Deserialize",typeof(ZPackage));Target(typeof(ZDO),"Set",typeof(int),typeof(byte[]));Target(typeof(ZDO),"SetPrefab",typeof(int));}
 public void Install()
 {
  CheckCompatibility();
  // If any patch fails, Dispose removes those already applied before the exception is rethrown.
  try
  {
   _harmony.Patch(Target(typeof(ZDOMan),"RPC_ZDOData",typeof(ZRpc),typeof(ZPackage)),prefix:Hook(nameof(BeginPacket)),finalizer:Hook(nameof(EndPacket)));
   _harmony.Patch(Target(typeof(ZDO),"Deserialize",typeof(ZPackage)),prefix:Hook(nameof(BeforeDeserialize)),postfix:Hook(nameof(AfterDeserialize)));
   _harmony.Patch(Target(typeof(ZDO),"Set",typeof(int),typeof(byte[])),prefix:Hook("BeforeSet"),postfix:Hook("AfterSet"));
   _harmony.Patch(Target(typeof(ZDO),"SetPrefab",typeof(int)),postfix:Hook("PrefabAssigned"));
  }
  catch{Dispose();throw;}
 }
        /// <summary>
        /// The previous context is saved and cleared first, so a packet from an unready peer is
        /// never attributed to an outer packet's controller. Current stays null unless a batch
        /// began, which tells EndPacket whether to end one.
        /// </summary>
        static void BeginPacket(ZRpc rpc,out MapPacketScope __state){__state=new(_receiving,_receivingPeer);_receiving=null;_receivingPeer=null;var controller=SharedMapController.Active;if(controller==null||!controller.Running)return;var peer=controller.ReadyPeer(rpc);if(peer==null)return;_receivingPeer=peer;_receiving=controller;__state.Current=controller;controller.BeginBatch();}
        /// <summary>
        /// As a finalizer this runs even when the RPC throws. An EndBatch failure goes to Fail, and
        /// the original exception is returned unchanged.
        /// </summary>
        static Exception? EndPacket(Exception? __exception,MapPacketScope? __state){if(__state==null)return __exception;var controller=__state.Current;_receiving=__state.Previous;_receivingPeer=__state.PreviousPeer;try{controller?.EndBatch();}catch(Exception exception){controller?.Fail(exception);}return __exception;}
        static void BeforeDeserialize(ZDO __instance,ZPackage pkg,out MapReplicationSnapshot? __state)
        {
         // The package position is restored in finally so that the real Deserialize reads from the
         // start.
         __state=null;var controller=_receiving;if(controller==null||!controller.Running)return;int start=pkg.GetPos();
         try
         {
          // The header needs 6 bytes, a ushort and an int, and the ushort is read only to reach
          // the prefab id.
          if(pkg.Size()-start<6)return;pkg.ReadUShort();int prefab=pkg.ReadInt();
          if(prefab==SharedMapController.TablePrefab)__state=new(controller){Table=new(controller,__instance.GetByteArray(ZDOVars.s_data))
           {SenderPeer=_receivingPeer?.m_uid,SenderName=_receivingPeer?.m_playerName??""}};
          else if(controller.ObservesResourceRecord(prefab))
           __state=new(controller){PreviousPrefab=__instance.GetPrefab(),Terrain=__instance.GetByteArray(ZDOVars.s_TCData),MiningString=__instance.GetString(ZDOVars.s_health,""),
            MiningHealth=controller.ResourceHealthBaseline(__instance)};
         }
         finally{pkg.SetPos(start);}
        }
        /// <summary>
        /// Exceptions go to the controller's Fail instead of escaping into replication.
        /// </summary>
        static void AfterDeserialize(ZDO __instance,MapReplicationSnapshot? __state){if(__state==null||!__state.Controller.Running)return;try{if(__state.Table!=null)__state.Controller.Incoming(__instance,__state.Table);else __state.Controller.AcceptedResourceRecord(__instance,__state);}catch(Exception exception){__state.Controller.Fail(exception);}}
        static bool BeforeSet(ZDO __instance,int hash,ref byte[] bytes,out TableMapSnapshot? __state)
        {
         // Returning true lets the original Set run. Only table data writes from outside Write are
         // intercepted.
         __state=null;var controller=SharedMapController.Active;if(_internalWrite!=0||controller==null||!controller.Running||hash!=ZDOVars.s_data||__instance.GetPrefab()!=SharedMapController.TablePrefab)return true;
         try
         {
          var current=__instance.GetByteArray(hash);var normalized=controller.Normalize(bytes,current,out int removed);
          // A null result rejects the write: returning false skips the original Set and leaves the
          // value unchanged.
          if(normalized==null)return false;
          // A snapshot is made only when the write changes the stored value or normalization
          // altered the incoming bytes.
          if(!SharedMapController.Equal(current,normalized)||!SharedMapController.Equal(bytes,normalized))__state=new(controller,current)
           {RemovedDeaths=removed,Received=bytes,Expected=normalized,SenderPeer=_receivingPeer?.m_uid,SenderName=_receivingPeer?.m_playerName??""};
          // Replacing the ref argument makes the original Set store the normalized bytes.
          bytes=normalized;
          return true;
         }
         catch(Exception exception){controller.Fail(exception);return false;}
        }
        static void AfterSet(ZDO __instance,TableMapSnapshot? __state)
        {
         if(__state==null||!__state.Controller.Running)return;byte[] current=__instance.GetByteArray(ZDOVars.s_data);
         // The write is reported only if the stored value really equals what normalization
         // produced.
         if(!SharedMapController.Equal(__state.Expected,current))return;
         try{__state.Controller.AcceptedServerWrite(__instance,__state);}catch(Exception exception){__state.Controller.Fail(exception);}
        }
        /// <summary>
        /// While a packet is being received, the Deserialize hooks handle table changes, so this
        /// hook skips them.
        /// </summary>
        static void PrefabAssigned(ZDO __instance){var controller=SharedMapController.Active;if(_receiving!=null||controller==null||!controller.Running||__instance.GetPrefab()!=SharedMapController.TablePrefab)return;try{controller.Reconcile(__instance,"table_prefab_assigned");}catch(Exception exception){controller.Fail(exception);}}
        internal static void Write(ZDO table,byte[]? data)
        {
         _internalWrite++;
         try
         {
          // Removing the data bumps the revision and dirties the sector here. The object is
          // force-sent whether or not anything changed.
          if(data!=null)table.Set(ZDOVars.s_data,data);
          else if(table.RemoveByteArray(ZDOVars.s_data))
          {
           table.DataRevision++;
           ZDOMan.instance.SetDirtySector(table);
          }
          ZDOMan.instance.ForceSendZDO(table.m_uid);
         }finally{_internalWrite--;}
        }
 public void Dispose()=>_harmony.UnpatchSelf();
}
