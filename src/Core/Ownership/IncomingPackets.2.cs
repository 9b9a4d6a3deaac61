/*
 * Lets handlers hook into every incoming ZDOMan.RPC_ZDOData and ZRoutedRpc.RPC_RoutedRPC call
 * through one Harmony prefix, postfix and finalizer per channel. The patch goes in when a channel
 * gets its first handler and comes out when its last handler is removed. For each packet, Before
 * takes a Context from a per-thread pool and runs every handler's prefix in registration order;
 * Applied then runs the postfixes, and Finished runs the finalizers and returns the Context to the
 * pool. Handler code can call the static queries to reuse the peer, header and scan results the
 * Context already holds, but only while that Context matches the rpc or packet they pass in.
 */
using HarmonyLib;
using HeimKit.Core.Native;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace HeimKit.Core.Ownership;

// One interception per incoming channel, no matter how many handlers need it. Every handler runs on every packet;
// data handlers with a retained-id test only see a match for packets that name one of their zdos. A scanner fault
// makes the packet relevant rather than skipping anything.
internal static class IncomingPackets {
    /// <summary>
    /// Its id lets Unpatch remove only the patches this class installed.
    /// </summary>
    private static readonly Harmony Hooks = new("heimkit.incoming_packets");
    private static readonly Channel Data = new(false);
    private static readonly Channel Routed = new(true);
    // Rented per packet; a stack of contexts rather than one instance because a patched receiver can be re-entered.
    [ThreadStatic] private static Context _current;
    /// <summary>
    /// Finished pushes released contexts here and Before pops them, so each thread reuses its
    /// contexts instead of allocating one per packet.
    /// </summary>
    [ThreadStatic] private static Stack<Context> _pool;
    /// <summary>
    /// Gets the exception so far (or null) plus the prefix's state; whatever it returns is handed
    /// to the next finalizer and, after the last one, back to Harmony.
    /// </summary>
    internal delegate System.Exception Finalizer<T>(System.Exception error, T state);
    internal sealed class Context {
        internal Channel Channel;
        internal Context Previous;
        internal ZRpc Rpc;
        internal ZNetPeer Peer;
        internal ZNetPeer RosterPeer;
        internal IReadOnlyList<ZNetPeer> Roster;
        /// <summary>
        /// Position of the sender in ZNet's peer list when Before ran, or -1 if no peer uses this
        /// rpc; TryRosterPeer uses it as a fast path.
        /// </summary>
        internal int PeerIndex;
        internal ZPackage Packet;
        /// <summary>
        /// Read position when Packet was assigned; TryHeader answers only while the packet is back
        /// at this position.
        /// </summary>
        internal int Cursor;
        /// <summary>
        /// Index of the handler whose prefix is running, which NeedsDataFilter reads to find that
        /// handler's match flag.
        /// </summary>
        internal int Index;
        internal int Count;
        internal bool Inspected;
        internal bool ScanFailed;
        internal bool HeaderRead;
        internal bool Finalized;
        internal RoutedPacketHeader Header;
        internal Exception HeaderError;
        internal readonly Func<ZDOID, bool> Observe;
        internal Invocation[] Calls = Array.Empty<Invocation>();
        /// <summary>
        /// Matches and Filters only grow, so they can be longer than Handlers; only the first
        /// Handlers.Length entries matter for a packet.
        /// </summary>
        internal bool[] Matches = Array.Empty<bool>();
        internal bool[] Filters = Array.Empty<bool>();
        internal Handler[] Handlers = Array.Empty<Handler>();
        internal Context() { Observe = ObserveId; }
        /// <summary>
        /// Called by the scanner for each id; it flags every filtering handler whose Retained test
        /// accepts the id, and returns false for every id.
        /// </summary>
        private bool ObserveId(ZDOID id) {
            for (var i = 0; i < Handlers.Length; i++)
                if (Filters[i] && Handlers[i].Retained?.Invoke(id) == true) Matches[i] = true;
            return false;
        }
        /// <summary>
        /// Decodes at most once per packet and restores the read position so handlers still start
        /// where the packet stood; a decode failure is stored rather than thrown.
        /// </summary>
        internal void ReadHeader() {
            if (HeaderRead) return;
            HeaderRead = true;
            var position = Packet.GetPos();
            try { Header = new(Packet); }
            catch (Exception e) { HeaderError = e; }
            finally { Packet.SetPos(position); }
        }
    }
    /// <summary>
    /// Null when there is no context, on the routed channel, or when the sender was missing or not
    /// ready.
    /// </summary>
    internal static ZNetPeer CurrentDataPeer => _current?.Channel.IsRouted == false ? _current.Peer : null;
    /// <summary>
    /// False only when a data packet was scanned without fault and the running handler got no
    /// match; for example, with Inspected true, ScanFailed false and Matches[Index] false, that
    /// handler can skip its filter work.
    /// </summary>
    internal static bool NeedsDataFilter => _current is null || _current.Channel.IsRouted || !_current.Inspected ||
        _current.ScanFailed || _current.Matches[_current.Index];
    /// <summary>
    /// Can return true with a null peer when the sender was not found or not ready.
    /// </summary>
    internal static bool TryPeer(ZRpc rpc, out ZNetPeer peer) {
        peer = _current?.Peer;
        return _current is not null && ReferenceEquals(_current.Rpc, rpc);
    }
    /// <summary>
    /// Remembers the last roster list and its answer, so a second call with the same list returns
    /// at once; otherwise it checks PeerIndex and then falls back to a search by rpc.
    /// </summary>
    internal static bool TryRosterPeer(ZRpc rpc, IReadOnlyList<ZNetPeer> peers, out ZNetPeer peer) {
        peer = null;
        var current = _current;
        if (current is null || !ReferenceEquals(current.Rpc, rpc)) return false;
        if (ReferenceEquals(current.Roster, peers)) { peer = current.RosterPeer; return true; }
        var index = current.PeerIndex;
        if (index >= 0 && index < peers.Count && ReferenceEquals(peers[index], current.Peer)) peer = current.Peer;
        else
            for (var i = 0; i < peers.Count; i++)
                if (ReferenceEquals(peers[i].m_rpc, rpc)) { peer = peers[i].IsReady() ? peers[i] : null; break; }
        current.Roster = peers;
        current.RosterPeer = peer;
        return true;
    }
    /// <summary>
    /// Returns false unless the caller holds the same routed packet at the cached cursor; the
    /// caller must then decode the header itself.
    /// </summary>
    internal static bool TryHeader(ZPackage packet, out RoutedPacketHeader header, out Exception error) {
        header = default;
        error = null;
        var current = _current;
        if (current is null || !current.Channel.IsRouted || !ReferenceEquals(current.Packet, packet) || packet.GetPos() != current.Cursor) return false;
        current.ReadHeader();
        header = current.Header;
        error = current.HeaderError;
        return true;
    }
    /// <summary>
    /// Retained and filtering drive the pre-scan of data packets; disposing the returned object
    /// unregisters the handler.
    /// </summary>
    internal static IDisposable RegisterData<T>(Prefix<T> prefix, Action<T> postfix = null, Finalizer<T> finalizer = null,
        Func<ZDOID, bool> retained = null, Action<Exception> failed = null, bool affectsOriginal = true, Func<bool> filtering = null) =>
        Data.Register(prefix, postfix, finalizer, retained, failed, affectsOriginal, filtering);
    /// <summary>
    /// Routed handlers take no retained test, so they are never filtered by zdo id.
    /// </summary>
    internal static IDisposable RegisterRouted<T>(Prefix<T> prefix, Action<T> postfix = null, Finalizer<T> finalizer = null,
        Action<Exception> failed = null, bool affectsOriginal = true) => Routed.Register(prefix, postfix, finalizer, failed: failed, affectsOriginal: affectsOriginal);
    /// <summary>
    /// Harmony fills these parameters by name, and the __state set here is the one Applied and
    /// Finished receive.
    /// </summary>
    private static bool DataBefore(ZRpc rpc, ref ZPackage pkg, out Context __state) => Before(Data, rpc, ref pkg, out __state);
    private static bool RoutedBefore(ZRpc rpc, ref ZPackage pkg, out Context __state) => Before(Routed, rpc, ref pkg, out __state);
    /// <summary>
    /// Returns false, which makes Harmony skip the original, if any prefix returns false or a
    /// handler with AffectsOriginal throws.
    /// </summary>
    internal static bool Before(Channel channel, ZRpc rpc, ref ZPackage packet, out Context state) {
        var current = _pool is { Count: > 0 } ? _pool.Pop() : new Context();
        state = current;
        current.Channel = channel;
        current.Rpc = rpc;
        // Links the outer context so a re-entered receiver can restore it in Finished.
        current.Previous = _current;
        _current = current;
        current.Packet = packet;
        current.Cursor = packet.GetPos();
        current.Handlers = channel.Snapshot;
        current.Count = 0;
        current.Inspected = current.ScanFailed = current.HeaderRead = current.Finalized = false;
        current.Header = default;
        current.HeaderError = null;
        current.Peer = current.RosterPeer = null;
        current.Roster = null;
        current.PeerIndex = -1;
        // The arrays are only reallocated when a channel has more handlers than any packet before
        // it on this thread.
        if (current.Calls.Length < current.Handlers.Length) {
            current.Calls = new Invocation[current.Handlers.Length];
            current.Matches = new bool[current.Handlers.Length];
            current.Filters = new bool[current.Handlers.Length];
        }
        Array.Clear(current.Matches, 0, current.Matches.Length);
        // ZNet.instance is tested as a Unity object, so a destroyed instance counts as absent.
        var peers = ZNet.instance ? ZNet.instance.GetPeers() : null;
        if (peers is not null) {
            for (var i = 0; i < peers.Count; i++) {
                if (!ReferenceEquals(peers[i].m_rpc, rpc)) continue;
                current.PeerIndex = i;
                // A peer that is not ready is stored as null, but its index is kept.
                current.Peer = peers[i].IsReady() ? peers[i] : null;
                break;
            }
        }
        // Routed packets decode their header once for every handler; a decoding failure is kept for each of them.
        if (channel.IsRouted) current.ReadHeader();
        else if (current.Peer is not null) {
            var filtered = false;
            // A handler filters when it has a Retained test and its Filtering callback is missing
            // or returns true.
            for (var i = 0; i < current.Handlers.Length; i++) filtered |= current.Filters[i] = current.Handlers[i] is { Retained: not null } h && h.Filtering?.Invoke() != false;
            if (filtered) {
                // The scan runs only if at least one handler filters; a scan fault sets
                // ScanFailed, which makes NeedsDataFilter report true.
                current.Inspected = true;
                try { ZdoPackets.ContainsData(packet, current.Observe); }
                catch (Exception) { current.ScanFailed = true; }
            }
        }
        var execute = true;
        // Disposed handlers still get an invocation, so Count covers every handler and Applied and
        // Finished walk the same list.
        for (var i = 0; i < current.Handlers.Length; i++) {
            var handler = current.Handlers[i];
            var invocation = handler.Rent();
            current.Calls[current.Count++] = invocation;
            current.Index = i;
            if (handler.Disposed) continue;
            // A prefix's read position is restored for every handler; a replaced packet refreshes the cached cursor and header.
            var owner = packet;
            var position = owner.GetPos();
            try { if (!invocation.Before(current, ref packet)) execute = false; }
            catch (Exception e) { handler.Fail(e); if (handler.AffectsOriginal) execute = false; }
            finally {
                // Puts back the position of the packet the prefix started with, even if the prefix
                // swapped in another packet.
                owner.SetPos(position);
                if (!ReferenceEquals(current.Packet, packet)) {
                    current.Packet = packet;
                    current.Cursor = packet.GetPos();
                    current.HeaderRead = false;
                    current.HeaderError = null;
                    current.Header = default;
                }
            }
        }
        return execute;
    }
    /// <summary>
    /// Runs the postfixes in registration order; an exception goes to that handler's Failed
    /// callback and does not stop the rest.
    /// </summary>
    internal static void Applied(Context __state) {
        if (__state is null) return;
        for (var i = 0; i < __state.Count; i++) {
            var invocation = __state.Calls[i];
            try { invocation.After(); }
            catch (Exception e) { invocation.Handler.Fail(e); }
        }
    }
    /// <summary>
    /// The Finalized flag makes a second call return the exception unchanged, so the cleanup below
    /// runs only once.
    /// </summary>
    internal static Exception Finished(Exception __exception, Context __state) {
        if (__state is null || __state.Finalized) return __exception;
        __state.Finalized = true;
        try {
            for (var i = 0; i < __state.Count; i++) {
                var invocation = __state.Calls[i];
                try { __exception = invocation.Finally(__exception); }
                catch (Exception e) { invocation.Handler.Fail(e); }
            }
            return __exception;
        } finally {
            // Gives each invocation back to its handler's pool and clears references, so a pooled
            // context holds no rpc, packet or peer.
            for (var i = 0; i < __state.Count; i++) { __state.Calls[i].Release(); __state.Calls[i] = null; }
            _current = __state.Previous;
            __state.Previous = null;
            __state.Peer = __state.RosterPeer = null;
            __state.Roster = null;
            __state.Rpc = null;
            __state.Packet = null;
            __state.Handlers = Array.Empty<Handler>();
            __state.HeaderError = null;
            (_pool ??= new()).Push(__state);
        }
    }
    /// <summary>
    /// Snapshot is replaced on every change, so a packet already in Before keeps the array it
    /// started with.
    /// </summary>
    internal sealed class Channel {
        internal readonly bool IsRouted;
        private readonly bool _install;
        private readonly List<Handler> _handlers = new();
        internal Handler[] Snapshot = Array.Empty<Handler>();
        /// <summary>
        /// With install false, adding or removing handlers never patches or unpatches anything.
        /// </summary>
        internal Channel(bool routed, bool install = true) { IsRouted = routed; _install = install; }
        internal IDisposable Register<T>(Prefix<T> prefix, Action<T> postfix = null, Finalizer<T> finalizer = null,
            Func<ZDOID, bool> retained = null, Action<Exception> failed = null, bool affectsOriginal = true, Func<bool> filtering = null) =>
            Add(new Handler<T>(this, prefix, postfix, finalizer, retained, failed, affectsOriginal, filtering));
        private MethodInfo Target => NativeAccess.Target(IsRouted ? typeof(ZRoutedRpc) : typeof(ZDOMan), IsRouted ? "RPC_RoutedRPC" : "RPC_ZDOData", new[] { typeof(ZRpc), typeof(ZPackage) });
        internal IDisposable Add(Handler handler) {
            // The first handler installs the patch; if patching fails, all of this Harmony id's
            // patches on the target are removed and the exception is rethrown, so the handler is
            // not added.
            if (_handlers.Count == 0 && _install) try {
                var prefix = IsRouted ? nameof(RoutedBefore) : nameof(DataBefore);
                Hooks.Patch(Target,
                    new HarmonyMethod(typeof(IncomingPackets), prefix),
                    new HarmonyMethod(typeof(IncomingPackets), nameof(Applied)), null,
                    new HarmonyMethod(typeof(IncomingPackets), nameof(Finished)));
            } catch { Hooks.Unpatch(Target, HarmonyPatchType.All, Hooks.Id); throw; }
            _handlers.Add(handler);
            Snapshot = _handlers.ToArray();
            return handler;
        }
        internal void Remove(Handler handler) {
            if (!_handlers.Remove(handler)) return;
            Snapshot = _handlers.ToArray();
            // Removing the last handler unpatches the target.
            if (_handlers.Count == 0 && _install) Hooks.Unpatch(Target, HarmonyPatchType.All, Hooks.Id);
        }
    }
    internal abstract class Handler : IDisposable {
        internal readonly Func<ZDOID, bool> Retained;
        internal readonly Action<Exception> Failed;
        internal readonly Func<bool> Filtering;
        internal readonly bool AffectsOriginal;
        private readonly Channel _channel;
        internal bool Disposed;
        internal abstract Invocation Rent();
        protected Handler(Channel channel, Func<ZDOID, bool> retained, Action<Exception> failed, bool affectsOriginal, Func<bool> filtering) {
            _channel = channel; Retained = retained; Failed = failed; AffectsOriginal = affectsOriginal; Filtering = filtering;
        }
        /// <summary>
        /// Safe to call twice; the Disposed flag also makes packets already in progress skip this
        /// handler's prefix.
        /// </summary>
        public void Dispose() { if (Disposed) return; Disposed = true; _channel.Remove(this); }
        /// <summary>
        /// An exception thrown by the Failed callback is swallowed, so reporting a fault cannot
        /// break packet handling.
        /// </summary>
        internal void Fail(Exception error) { try { Failed?.Invoke(error); } catch { } }
    }
    internal delegate bool Prefix<T>(Context context, ref ZPackage packet, out T state);
    private sealed class Handler<T> : Handler {
        internal readonly Prefix<T> Before;
        internal readonly Action<T> After;
        internal readonly Finalizer<T> Finally;
        private readonly Stack<TypedInvocation> _free = new();
        internal Handler(Channel channel, Prefix<T> prefix, Action<T> postfix, Finalizer<T> finalizer,
            Func<ZDOID, bool> retained, Action<Exception> failed, bool affectsOriginal, Func<bool> filtering) :
            base(channel, retained, failed, affectsOriginal, filtering) { Before = prefix; After = postfix; Finally = finalizer; }
        /// <summary>
        /// Reuses released invocations of this handler before creating new ones.
        /// </summary>
        internal override Invocation Rent() => _free.Count != 0 ? _free.Pop() : new TypedInvocation(this);
        private sealed class TypedInvocation : Invocation {
            private readonly Handler<T> _handler;
            private T _state;
            internal TypedInvocation(Handler<T> handler) : base(handler) { _handler = handler; }
            /// <summary>
            /// The prefix's out state stays in this invocation for the postfix and finalizer.
            /// </summary>
            internal override bool Before(Context context, ref ZPackage packet) => _handler.Before(context, ref packet, out _state);
            internal override void After() => _handler.After?.Invoke(_state);
            /// <summary>
            /// Without a finalizer the error passes through unchanged.
            /// </summary>
            internal override Exception Finally(Exception error) => _handler.Finally is { } f ? f(error, _state) : error;
            /// <summary>
            /// Resets the state before the invocation goes back to the pool, so no state leaks into
            /// the next packet.
            /// </summary>
            internal override void Release() { _state = default; _handler._free.Push(this); }
        }
    }
    internal abstract class Invocation {
        internal readonly Handler Handler;
        internal abstract bool Before(Context context, ref ZPackage packet);
        internal abstract void After();
        internal abstract Exception Finally(Exception error);
        internal abstract void Release();
        protected Invocation(Handler handler) { Handler = handler; }
    }
}
