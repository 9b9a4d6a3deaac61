/*
 * Runs registered handlers around every incoming ZDO-data and routed-RPC message by patching the
 * two receiving methods with Harmony. Each message gets a pooled Context that records the sending
 * peer, the packet and its starting position, and for routed messages a header parsed once.
 * Contexts are linked to any outer message on the same thread. Before runs every handler's prefix
 * and restores the packet position after each one, and any handler can veto the game's own method.
 * Applied then runs the postfixes, and Finished runs the finalizers, which may replace the
 * exception, before returning every per-message object to its pool.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using HeimKit.Core.Native;
using UnityEngine;

namespace HeimKit.Core.Ownership
{
    internal static class IncomingPackets
    {
        private static readonly Harmony Hooks = new Harmony("heimkit.incoming_packets");
        private static readonly Channel Data = new Channel(false, true);
        private static readonly Channel Routed = new Channel(true, true);
        /// <summary>
        /// Context of the message being handled on this thread; a nested message links the outer
        /// one through Previous.
        /// </summary>
        [ThreadStatic] private static Context _current;
        /// <summary>
        /// Per-thread pool of contexts, refilled by Finished.
        /// </summary>
        [ThreadStatic] private static Stack<Context> _pool;

        internal delegate bool Prefix<T>(Context context, ref ZPackage packet, out T state);
        internal delegate Exception Finalizer<T>(Exception error, T state);

        /// <summary>
        /// Null outside a data message or when the sender is not a ready peer.
        /// </summary>
        internal static ZNetPeer CurrentDataPeer => _current == null || _current.Channel.IsRouted ? null : _current.Peer;
        /// <summary>
        /// True unless the current data message was scanned without error and holds none of the
        /// current handler's retained ids; a handler may skip its own filtering only in that case.
        /// </summary>
        internal static bool NeedsDataFilter => _current == null || _current.Channel.IsRouted || !_current.Inspected || _current.ScanFailed || !_current.Filters[_current.Index] || _current.Matches[_current.Index];
        /// <summary>
        /// True only while a message is being handled and rpc is the connection it arrived on.
        /// </summary>
        internal static bool TryPeer(ZRpc rpc, out ZNetPeer peer) { peer = _current?.Peer; return _current != null && ReferenceEquals(_current.Rpc, rpc); }
        /// <summary>
        /// Resolves the sender in a roster supplied by the caller and caches the result per roster
        /// list, so repeated lookups against the same list cost one comparison. It tries the
        /// remembered index first and otherwise scans for the connection. A peer that is not ready
        /// yields null while the method still returns true.
        /// </summary>
        internal static bool TryRosterPeer(ZRpc rpc, IReadOnlyList<ZNetPeer> peers, out ZNetPeer peer)
        {
            peer = null;
            Context context = _current;
            if (context == null || !ReferenceEquals(context.Rpc, rpc)) { return false; }
            if (ReferenceEquals(context.Roster, peers)) { peer = context.RosterPeer; return true; }
            int index = context.PeerIndex;
            if (index >= 0 && index < peers.Count && ReferenceEquals(peers[index], context.Peer)) { peer = context.Peer; }
            else
            {
                for (int i = 0; i < peers.Count; i++) { if (ReferenceEquals(peers[i].m_rpc, rpc)) { peer = peers[i].IsReady() ? peers[i] : null; break; } }
            }
            context.Roster = peers;
            context.RosterPeer = peer;
            return true;
        }
        /// <summary>
        /// Returns the header parsed earlier only for the same packet still at its arrival
        /// position; after a handler swaps the packet or reads from it, this returns false and the
        /// caller must parse the header itself. A parse error comes back in error instead of being
        /// thrown.
        /// </summary>
        internal static bool TryHeader(ZPackage packet, out RoutedPacketHeader header, out Exception error)
        {
            header = default; error = null;
            Context context = _current;
            if (context == null || !context.Channel.IsRouted || !ReferenceEquals(context.Packet, packet) || packet.GetPos() != context.Cursor) { return false; }
            context.ReadHeader(); header = context.Header; error = context.HeaderError; return true;
        }

        /// <summary>
        /// A data handler may pass retained to have the packet scanned for ids it cares about;
        /// filtering switches that scan on or off per message.
        /// </summary>
        internal static IDisposable RegisterData<T>(Prefix<T> prefix, Action<T> postfix = null,
            Finalizer<T> finalizer = null, Func<ZDOID, bool> retained = null, Action<Exception> failed = null,
            bool affectsOriginal = true, Func<bool> filtering = null) =>
            Data.Register(prefix, postfix, finalizer, retained, failed, affectsOriginal, filtering);

        internal static IDisposable RegisterRouted<T>(Prefix<T> prefix, Action<T> postfix = null,
            Finalizer<T> finalizer = null, Action<Exception> failed = null, bool affectsOriginal = true) =>
            Routed.Register(prefix, postfix, finalizer, null, failed, affectsOriginal, null);

        /// <summary>
        /// Harmony's fixed parameter name __state carries the Context from the prefix to the
        /// postfix and the finalizer.
        /// </summary>
        private static bool DataBefore(ZRpc rpc, ref ZPackage pkg, out Context __state) => Before(Data, rpc, ref pkg, out __state);
        private static bool RoutedBefore(ZRpc rpc, ref ZPackage pkg, out Context __state) => Before(Routed, rpc, ref pkg, out __state);

        internal static bool Before(Channel channel, ZRpc rpc, ref ZPackage packet, out Context state)
        {
            // Every field is reset by hand because pooled contexts keep their arrays from earlier
            // messages.
            Context context = _pool != null && _pool.Count != 0 ? _pool.Pop() : new Context();
            state = context; context.Channel = channel; context.Rpc = rpc; context.Previous = _current; _current = context;
            context.Packet = packet; context.Cursor = packet.GetPos(); context.Handlers = channel.Snapshot;
            context.Count = 0; context.Inspected = context.ScanFailed = context.HeaderRead = context.Finalized = false;
            context.Header = default; context.HeaderError = null;
            context.Peer = context.RosterPeer = null; context.Roster = null; context.PeerIndex = -1;
            // The arrays only grow, so a context that once served many handlers keeps its
            // capacity.
            if (context.Calls.Length < context.Handlers.Length)
            {
                context.Calls = new Invocation[context.Handlers.Length];
                context.Matches = new bool[context.Handlers.Length];
                context.Filters = new bool[context.Handlers.Length];
            }
            Array.Clear(context.Matches, 0, context.Matches.Length);
            List<ZNetPeer> peers = ZNet.instance == null ? null : ZNet.instance.GetPeers();
            if (peers != null)
                for (int i = 0; i < peers.Count; i++)
                    if (ReferenceEquals(peers[i].m_rpc, rpc)) { context.PeerIndex = i; context.Peer = peers[i].IsReady() ? peers[i] : null; break; }
            // Routed headers are parsed up front; data packets are scanned only when the sender is
            // known and at least one handler has retained ids with filtering enabled.
            if (channel.IsRouted) { context.ReadHeader(); }
            else if (context.Peer != null)
            {
                bool scan = false;
                for (int i = 0; i < context.Handlers.Length; i++) { Handler handler = context.Handlers[i]; context.Filters[i] = handler.Retained != null && (handler.Filtering == null || handler.Filtering()); scan |= context.Filters[i]; }
                if (scan)
                {
                    context.Inspected = true;
                    // A scan error is kept as ScanFailed, which makes NeedsDataFilter true for
                    // every handler.
                    try { ZdoPackets.ContainsData(packet, context.Observe); }
                    catch (Exception) { context.ScanFailed = true; }
                }
            }
            bool allow = true;
            for (int i = 0; i < context.Handlers.Length; i++)
            {
                Handler handler = context.Handlers[i];
                // Rented and recorded before the disposed check, so every slot is still released
                // in Finished.
                Invocation invocation = handler.Rent(); context.Calls[context.Count++] = invocation;
                context.Index = i;
                if (handler.Disposed) { continue; }
                // original keeps the arrived package so its position is restored even if the handler
                // swaps in another one; a swap resets the cursor and drops the cached header, so
                // TryHeader then refers to the new package.
                ZPackage original = packet; int start = original.GetPos();
                // A false return, or an exception from a handler that affects the original, skips
                // the game's own method.
                try { if (!invocation.Before(context, ref packet)) { allow = false; } }
                catch (Exception error) { handler.Fail(error); if (handler.AffectsOriginal) { allow = false; } }
                finally { original.SetPos(start); if (!ReferenceEquals(context.Packet, packet)) { context.Packet = packet; context.Cursor = packet.GetPos(); context.HeaderRead = false; context.HeaderError = null; context.Header = default; } }
            }
            return allow;
        }

        /// <summary>
        /// Runs each After hook in registration order; a failure goes to that handler's Failed
        /// callback and does not stop the rest.
        /// </summary>
        internal static void Applied(Context __state)
        {
            if (__state == null) { return; }
            for (int i = 0; i < __state.Count; i++)
            {
                Invocation invocation = __state.Calls[i];
                try { invocation.After(); }
                catch (Exception error) { invocation.Handler.Fail(error); }
            }
        }

        /// <summary>
        /// Each Finally sees the exception left by the previous one and may replace or clear it;
        /// Finalized keeps the chain from running twice on one context.
        /// </summary>
        internal static Exception Finished(Exception __exception, Context __state)
        {
            if (__state == null || __state.Finalized) { return __exception; }
            __state.Finalized = true;
            try
            {
                for (int i = 0; i < __state.Count; i++)
                {
                    Invocation invocation = __state.Calls[i];
                    try { __exception = invocation.Finally(__exception); }
                    catch (Exception error) { invocation.Handler.Fail(error); }
                }
                return __exception;
            }
            finally
            {
                // Always runs: invocations go back to their handlers' pools, the outer context
                // becomes current again, and references are cleared so a pooled context keeps no
                // peers, packets or handlers alive.
                for (int i = 0; i < __state.Count; i++) { __state.Calls[i].Release(); __state.Calls[i] = null; }
                _current = __state.Previous;
                __state.Previous = null; __state.Peer = null; __state.RosterPeer = null; __state.Roster = null; __state.Rpc = null; __state.Packet = null; __state.Handlers = Array.Empty<Handler>(); __state.HeaderError = null;
                (_pool ?? (_pool = new Stack<Context>())).Push(__state);
            }
        }

        internal sealed class Context
        {
            internal Channel Channel;
            internal Context Previous;
            internal ZRpc Rpc;
            internal ZNetPeer Peer;
            internal ZNetPeer RosterPeer;
            internal IReadOnlyList<ZNetPeer> Roster;
            internal int PeerIndex;
            internal ZPackage Packet;
            internal int Cursor;
            internal int Index;
            internal int Count;
            internal Invocation[] Calls = Array.Empty<Invocation>();
            internal bool Inspected;
            internal bool ScanFailed;
            internal bool[] Matches = Array.Empty<bool>();
            internal bool[] Filters = Array.Empty<bool>();
            internal bool HeaderRead;
            internal bool Finalized;
            internal RoutedPacketHeader Header;
            internal Exception HeaderError;
            internal Handler[] Handlers = Array.Empty<Handler>();
            internal readonly Func<ZDOID, bool> Observe;

            internal Context() { Observe = ObserveId; }

            /// <summary>
            /// Scanner callback: marks every filtering handler whose retained callback accepts the
            /// id, and always returns false.
            /// </summary>
            private bool ObserveId(ZDOID id)
            {
                for (int i = 0; i < Handlers.Length; i++)
                    if (Filters[i] && (Handlers[i].Retained?.Invoke(id) ?? false)) { Matches[i] = true; }
                return false;
            }

            /// <summary>
            /// Parses at most once per packet and restores the read position, so handlers still
            /// read the packet from the start; a failure is stored, not thrown.
            /// </summary>
            internal void ReadHeader()
            {
                if (HeaderRead) { return; }
                HeaderRead = true;
                int position = Packet.GetPos();
                try { Header = new RoutedPacketHeader(Packet); }
                catch (Exception error) { HeaderError = error; }
                finally { Packet.SetPos(position); }
            }
        }

        internal sealed class Channel
        {
            internal readonly bool IsRouted;
            private readonly bool _install;
            /// <summary>
            /// Replaced as a whole on every change, so a message in flight keeps iterating the
            /// array it took even if handlers register or dispose meanwhile.
            /// </summary>
            internal Handler[] Snapshot = Array.Empty<Handler>();
            private readonly List<Handler> _handlers = new List<Handler>();

            internal Channel(bool routed, bool install = true) { IsRouted = routed; _install = install; }
            internal IDisposable Register<T>(Prefix<T> prefix, Action<T> postfix = null, Finalizer<T> finalizer = null,
                Func<ZDOID, bool> retained = null, Action<Exception> failed = null, bool affectsOriginal = true, Func<bool> filtering = null) =>
                Add(new Handler<T>(this, prefix, postfix, finalizer, retained, failed, affectsOriginal, filtering));
            private MethodInfo Target => NativeAccess.Target(IsRouted ? typeof(ZRoutedRpc) : typeof(ZDOMan),
                IsRouted ? "RPC_RoutedRPC" : "RPC_ZDOData", typeof(ZRpc), typeof(ZPackage));
            internal IDisposable Add(Handler handler)
            {
                // The patch is installed with the first handler; if patching fails, any partial
                // patch on the target is removed and the error rethrown, leaving the handler
                // unregistered.
                if (_handlers.Count == 0 && _install)
                {
                    string suffix = IsRouted ? "Routed" : "Data";
                    try { Hooks.Patch(Target, prefix: new HarmonyMethod(typeof(IncomingPackets), suffix + "Before"),
                        postfix: new HarmonyMethod(typeof(IncomingPackets), nameof(Applied)),
                        finalizer: new HarmonyMethod(typeof(IncomingPackets), nameof(Finished))); }
                    catch { Hooks.Unpatch(Target, HarmonyPatchType.All, Hooks.Id); throw; }
                }
                _handlers.Add(handler); Snapshot = _handlers.ToArray(); return handler;
            }
            internal void Remove(Handler handler)
            {
                if (!_handlers.Remove(handler)) { return; }
                Snapshot = _handlers.ToArray();
                // The last handler gone, the patch is removed.
                if (_handlers.Count == 0 && _install) { Hooks.Unpatch(Target, HarmonyPatchType.All, Hooks.Id); }
            }
        }

        internal abstract class Handler : IDisposable
        {
            internal readonly Func<ZDOID, bool> Retained;
            private readonly Channel _channel;
            internal bool Disposed;
            internal readonly Action<Exception> Failed;
            internal readonly bool AffectsOriginal;
            internal readonly Func<bool> Filtering;
            internal abstract Invocation Rent();
            protected Handler(Channel channel, Func<ZDOID, bool> retained, Action<Exception> failed, bool affectsOriginal, Func<bool> filtering)
            {
                _channel = channel;
                Retained = retained; Failed = failed; AffectsOriginal = affectsOriginal; Filtering = filtering;
            }
            /// <summary>
            /// Repeated calls do nothing. A message already in flight still holds this handler in
            /// its snapshot and skips its prefix through Disposed.
            /// </summary>
            public void Dispose() { if (Disposed) { return; } Disposed = true; _channel.Remove(this); }
            /// <summary>
            /// Exceptions from the failure callback itself are swallowed.
            /// </summary>
            internal void Fail(Exception error) { try { Failed?.Invoke(error); } catch { } }
        }

        private sealed class Handler<T> : Handler
        {
            internal readonly Prefix<T> Before;
            internal readonly Action<T> After;
            internal readonly Finalizer<T> Finally;
            private readonly Stack<TypedInvocation> _free = new Stack<TypedInvocation>();
            internal Handler(Channel channel, Prefix<T> prefix, Action<T> postfix, Finalizer<T> finalizer,
                Func<ZDOID, bool> retained, Action<Exception> failed, bool affectsOriginal, Func<bool> filtering)
                : base(channel, retained, failed, affectsOriginal, filtering) { Before = prefix; After = postfix; Finally = finalizer; }
            /// <summary>
            /// Each invocation carries its own state, so nested messages using the same handler do
            /// not overwrite each other's state.
            /// </summary>
            internal override Invocation Rent() => _free.Count == 0 ? new TypedInvocation(this) : _free.Pop();

            private sealed class TypedInvocation : Invocation
            {
                private readonly Handler<T> _handler;
                private T _state;
                internal TypedInvocation(Handler<T> handler) : base(handler) { _handler = handler; }
                internal override bool Before(Context context, ref ZPackage packet) => _handler.Before(context, ref packet, out _state);
                internal override void After() => _handler.After?.Invoke(_state);
                internal override Exception Finally(Exception error) => _handler.Finally == null ? error : _handler.Finally(error, _state);
                /// <summary>
                /// Clears the state and returns the invocation to its handler's pool.
                /// </summary>
                internal override void Release() { _state = default; _handler._free.Push(this); }
            }
        }

        /// <summary>
        /// One handler's part in one message, carrying its state from prefix to postfix and
        /// finalizer.
        /// </summary>
        internal abstract class Invocation
        {
            internal readonly Handler Handler;
            internal abstract bool Before(Context context, ref ZPackage packet);
            internal abstract void After();
            internal abstract Exception Finally(Exception error);
            internal abstract void Release();
            protected Invocation(Handler handler) { Handler = handler; }
        }
    }
}
