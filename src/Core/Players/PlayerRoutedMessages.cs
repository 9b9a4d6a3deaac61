/*
 * Fans routed incoming packets out to any number of subscribers, and only one instance at a time
 * can hold the packet hook, through the static _current. The first Subscribe registers the hook,
 * and removing the last subscription releases it. Each packet is delivered by walking a snapshot
 * array, so subscribers may dispose during delivery. A subscriber that throws is dropped and told
 * through its failure callback.
 */
using System;
using System.Collections.Generic;
using HeimKit.Core.Ownership;

namespace HeimKit.Core.Players;

public sealed class PlayerRoutedMessages : IDisposable
{
    /// <summary>
    /// Read by the static packet callback to find its instance; while it is null, packets are
    /// ignored.
    /// </summary>
    private static PlayerRoutedMessages _current;
    private readonly List<Subscription> _subscriptions = new List<Subscription>();
    private Subscription[] _snapshot = Array.Empty<Subscription>();
    private IDisposable _packets;

    public IDisposable Subscribe(Action<ZRpc, ZPackage> observed, Action<Exception> failed)
    {
        if (_subscriptions.Count == 0)
        {
            if (_current != null && !ReferenceEquals(_current, this))
                throw new InvalidOperationException("A routed-message observer is already active.");
            try
            {
                _current = this;
                _packets = IncomingPackets.RegisterRouted<byte>(Packet);
            }
            catch
            {
                // Rolls back a partial registration so a later Subscribe, from this or another
                // instance, can try again.
                _packets?.Dispose();
                _packets = null;
                _current = null;
                throw;
            }
        }
        var subscription = new Subscription(this, observed, failed);
        _subscriptions.Add(subscription);
        _snapshot = _subscriptions.ToArray();
        return subscription;
    }

    private static bool Packet(IncomingPackets.Context context, ref ZPackage packet, out byte state)
    {
        // The byte state carries nothing, and the callback returns true after observing every
        // packet.
        state = 0;
        Observe(context.Rpc, packet);
        return true;
    }

    private static void Observe(ZRpc rpc, ZPackage pkg)
    {
        var source = _current;
        if (source == null) return;
        foreach (var subscription in source._snapshot)
        {
            // A consumer disposed while seeing an earlier message must not see
            // the in-flight message at all; the snapshot may contain stale
            // Subscription objects, but only the live registry decides delivery.
            if (!source._subscriptions.Contains(subscription)) continue;
            // Each subscriber reads from the same starting position; the finally restores it even
            // when a subscriber throws.
            int position = pkg.GetPos();
            try { subscription.Observed(rpc, pkg); }
            catch (Exception ex)
            {
                subscription.Dispose();
                // Exceptions from the failure callback are swallowed so the remaining subscribers
                // still receive the packet.
                try { subscription.Failed(ex); } catch { }
            }
            finally { pkg.SetPos(position); }
        }
    }

    private void Remove(Subscription subscription)
    {
        if (!_subscriptions.Remove(subscription)) return;
        _snapshot = _subscriptions.ToArray();
        // Only removing the last subscription releases the hook and the static slot.
        if (_subscriptions.Count != 0) return;
        try
        {
            _packets?.Dispose();
            _packets = null;
        }
        finally { if (ReferenceEquals(_current, this)) _current = null; }
    }

    public void Dispose()
    {
        // Drops every subscription at once; outstanding Subscription handles then dispose as
        // no-ops.
        _subscriptions.Clear();
        _snapshot = Array.Empty<Subscription>();
        try
        {
            _packets?.Dispose();
            _packets = null;
        }
        finally { if (ReferenceEquals(_current, this)) _current = null; }
    }

    private sealed class Subscription : IDisposable
    {
        private readonly PlayerRoutedMessages _owner;
        public Action<ZRpc, ZPackage> Observed { get; }
        public Action<Exception> Failed { get; }
        public Subscription(PlayerRoutedMessages owner, Action<ZRpc, ZPackage> observed,
            Action<Exception> failed)
        { _owner = owner; Observed = observed; Failed = failed; }
        /// <summary>
        /// Disposing again does nothing, because Remove ignores subscriptions that are no longer
        /// registered.
        /// </summary>
        public void Dispose() { _owner.Remove(this); }
    }
}
