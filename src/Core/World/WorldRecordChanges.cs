/*
 * Collects the ids of world records whose native ZDO setters ran and hands them to registered
 * WorldCandidateIndex consumers in batches. The first Add installs a Harmony postfix on the
 * methods chosen by NativeTargets, and each hooked call adds the record's id to one shared pending
 * set. Dispatch later fans that set out to every consumer and empties it. The last Remove clears
 * the state and removes the patches.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;

namespace HeimKit.Core.World
{
    internal static class WorldRecordChanges
    {
        private static readonly Harmony Hooks=new Harmony("heimkit.world-record-changes");
        private static readonly List<WorldCandidateIndex> Consumers=new List<WorldCandidateIndex>();
        private static readonly HashSet<ZDOID> Pending=new HashSet<ZDOID>();
        private static bool _overflow;

        internal static void Add(WorldCandidateIndex consumer)
        {
            // Patching happens only for the first consumer. If any target fails to patch, every
            // patch under this Harmony id is undone, the exception propagates, and the consumer is
            // not added.
            if(Consumers.Count==0)
            {
                try
                {
                    var changed=new HarmonyMethod(typeof(WorldRecordChanges),nameof(Changed));
                    foreach(var target in NativeTargets())Hooks.Patch(target,null,changed);
                }
                catch{Hooks.UnpatchSelf();throw;}
            }
            // The list allows duplicates, so a consumer added twice receives each id twice and
            // needs two Removes.
            Consumers.Add(consumer);
        }

        internal static System.Collections.Generic.IEnumerable<System.Reflection.MethodInfo> NativeTargets()
        {
            // These native setters identify every shared record that can alter
            // an indexed path. The hook never retains ZDO payloads and dispatch
            // merely wakes already independent consumers.
            foreach(var method in typeof(ZDO).GetMethods(System.Reflection.BindingFlags.Instance|
                                                        System.Reflection.BindingFlags.Public|
                                                        System.Reflection.BindingFlags.NonPublic))
            {
                if(method.Name=="Deserialize"||method.Name=="SetPrefab"||
                   method.Name=="InternalSetPosition"||method.Name=="SetOwnerInternal"||
                   method.Name=="SetRotation"||method.Name=="SetDistant"||
                   method.Name=="Set"&&method.GetParameters()[0].ParameterType==typeof(int)||
                   method.Name.StartsWith("Remove",StringComparison.Ordinal))yield return method;
            }
        }

        internal static void Remove(WorldCandidateIndex consumer)
        {
            Consumers.Remove(consumer);
            if(Consumers.Count!=0)return;
            Pending.Clear();_overflow=false;
            Hooks.UnpatchSelf();
        }

        internal static void Dispatch()
        {
            // After an overflow every consumer is invalidated, and the ids that did fit are still
            // enqueued afterwards.
            if(_overflow)foreach(var consumer in Consumers)consumer.Invalidate();
            foreach(var id in Pending)foreach(var consumer in Consumers)consumer.Enqueue(id);
            Pending.Clear();_overflow=false;
        }

        private static void Changed(ZDO __instance)
        {
            if(Consumers.Count==0||__instance==null||__instance.m_uid.IsNone())return;
            // Once the set holds Capacity ids, a new id only raises the overflow flag, while an id
            // already present is still accepted; this keeps the set bounded.
            if(Pending.Count<WorldCandidateIndex.Capacity||Pending.Contains(__instance.m_uid))Pending.Add(__instance.m_uid);
            else _overflow=true;
        }
    }
}
