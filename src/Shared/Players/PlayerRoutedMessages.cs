/*
 * Shares one Harmony prefix on ZRoutedRpc.RPC_RoutedRPC among all subscribers. The first
 * subscription installs the patch and claims the static _current slot; the last removal, or
 * Dispose, removes the patch and releases the slot. Each call walks an array snapshot, so
 * subscribing or disposing mid-call does not disturb the loop. The package position is reset after
 * each observer. An observer that throws is unsubscribed before its failure callback runs.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;

namespace HeimKit.Shared.Players;

/// <summary>
/// The one ZRoutedRpc observer, a single Harmony prefix shared by all
/// subscribers. Each subscriber reads the package from the same position, and
/// the position is restored after each one.
/// </summary>
public sealed class PlayerRoutedMessages : IDisposable
{
    /// <summary>
    /// Static because the Harmony prefix is a static method; only one instance can own the patch at
    /// a time.
    /// </summary>
    private static PlayerRoutedMessages? _current;
    private readonly Harmony _harmony = new("heimkit.player_routed_messages");
    private readonly List<Subscription> _subscriptions = new();
    private Subscription[] _snapshot = Array.Empty<Subscription>();

    public IDisposable Subscribe(Action<ZRpc, ZPackage> observed, Action<Exception> failed)
    {
        if (_subscriptions.Count == 0)
        {
            // Another instance is refused while it still owns _current.
            if (_current is not null && !ReferenceEquals(_current, this)) throw new InvalidOperationException("A routed-message observer is already active.");
            // If patching throws, any partial patch is removed and the slot released before
            // rethrowing, so a later Subscribe can retry.
            try { _current = this; _harmony.Patch(AccessTools.Method(typeof(ZRoutedRpc), "RPC_RoutedRPC"), prefix: new HarmonyMethod(typeof(PlayerRoutedMessages), nameof(Observe))); }
            catch { _harmony.UnpatchSelf(); _current = null; throw; }
        }
        var subscription = new Subscription(this, observed, failed);
        _subscriptions.Add(subscription);
        _snapshot = _subscriptions.ToArray();
        return subscription;
    }

    private static void Observe(ZRpc rpc, ZPackage pkg)
    {
        var current = _current; if (current is null) return;
        foreach (var subscription in current._snapshot)
        {
            // Skips a subscription disposed earlier in this pass, for example by a previous
            // observer.
            if (!current._subscriptions.Contains(subscription)) continue;
            var origin = pkg.GetPos();
            try { subscription.Observed(rpc, pkg); }
            catch (Exception e)
            {
                // Unsubscribed before Failed runs; an exception from Failed is discarded so later
                // observers still run.
                subscription.Dispose();
                try { subscription.Failed(e); } catch { }
            }
            finally { pkg.SetPos(origin); }
        }
    }

    private void Remove(Subscription subscription)
    {
        if (!_subscriptions.Remove(subscription)) return;
        _snapshot = _subscriptions.ToArray();
        if (_subscriptions.Count != 0) return;
        // The finally releases _current even if UnpatchSelf throws.
        try { _harmony.UnpatchSelf(); } finally { if (ReferenceEquals(_current, this)) _current = null; }
    }

    public void Dispose()
    {
        // Drops every subscription at once without calling failure callbacks; handles disposed
        // afterwards find nothing to remove.
        _subscriptions.Clear(); _snapshot = Array.Empty<Subscription>();
        try { _harmony.UnpatchSelf(); } finally { if (ReferenceEquals(_current, this)) _current = null; }
    }

    private sealed class Subscription(PlayerRoutedMessages owner, Action<ZRpc, ZPackage> observed, Action<Exception> failed) : IDisposable
    {
        public Action<ZRpc, ZPackage> Observed { get; } = observed;
        public Action<Exception> Failed { get; } = failed;
        public void Dispose() => owner.Remove(this);
    }
}
