/*
 * Lets callers see every routed RPC packet the game receives, by patching ZRoutedRpc.RPC_RoutedRPC
 * with a Harmony prefix. The patch goes in with the first subscription. It comes out when the last
 * subscription is disposed or the whole object is disposed. A static field points the prefix at
 * the one instance that owns the patch. The prefix hands each packet to every subscriber in turn
 * and restores the packet's read position after each one.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;

namespace HeimKit.Core.Players
{
    public sealed class PlayerRoutedMessages : IDisposable
    {
        private sealed class Subscription : IDisposable
        {
            private readonly PlayerRoutedMessages _owner;
            public Action<ZRpc, ZPackage> Observed { get; }
            public Action<Exception> Failed { get; }
            public Subscription(PlayerRoutedMessages owner, Action<ZRpc, ZPackage> observed, Action<Exception> failed)
            { _owner = owner; Observed = observed; Failed = failed; }
            public void Dispose() { _owner.Remove(this); }
        }

        /// <summary>
        /// Static because Harmony prefixes are static methods and need a way back to the owning
        /// instance.
        /// </summary>
        private static PlayerRoutedMessages _current;
        private readonly Harmony _harmony = new Harmony("heimkit.player_routed_messages");
        private readonly List<Subscription> _subscriptions = new List<Subscription>();
        private Subscription[] _snapshot = Array.Empty<Subscription>();

        public IDisposable Subscribe(Action<ZRpc, ZPackage> observed, Action<Exception> failed)
        {
            if (_subscriptions.Count == 0)
            {
                // Only one instance may patch the process-wide ZRoutedRpc entry at a time.
                if (_current != null && !ReferenceEquals(_current, this)) { throw new InvalidOperationException("A routed-message observer is already active."); }
                try
                {
                    // The owner is set before patching. If patching fails, both the patch and the
                    // owner are undone and the exception is rethrown.
                    _current = this;
                    _harmony.Patch(AccessTools.Method(typeof(ZRoutedRpc), "RPC_RoutedRPC"),
                        prefix: new HarmonyMethod(typeof(PlayerRoutedMessages), "Observe"));
                }
                catch { _harmony.UnpatchSelf(); _current = null; throw; }
            }
            var subscription = new Subscription(this, observed, failed);
            _subscriptions.Add(subscription);
            _snapshot = _subscriptions.ToArray();
            return subscription;
        }

        /// <summary>
        /// Harmony binds the rpc and pkg parameters by name to the patched method's arguments. As a
        /// void prefix, it never skips the original method.
        /// </summary>
        private static void Observe(ZRpc rpc, ZPackage pkg)
        {
            var owner = _current;
            if (owner == null) { return; }
            foreach (var subscription in owner._snapshot)
            {
                // Skips subscriptions that were removed earlier in this pass.
                if (!owner._subscriptions.Contains(subscription)) { continue; }
                // Each subscriber starts from the position the packet had when its turn came, and
                // the finally puts that position back.
                var position = pkg.GetPos();
                try { subscription.Observed(rpc, pkg); }
                catch (Exception e)
                {
                    // Dispose before reporting so a failed consumer cannot reenter with the same fault.
                    subscription.Dispose();
                    try { subscription.Failed(e); }
                    catch { }
                }
                // ZRpc must receive the original packet regardless of subscriber failure.
                finally { pkg.SetPos(position); }
            }
        }

        private void Remove(Subscription subscription)
        {
            if (!_subscriptions.Remove(subscription)) { return; }
            _snapshot = _subscriptions.ToArray();
            if (_subscriptions.Count != 0) { return; }
            // The owner is cleared only if it still points at this instance, and it is cleared
            // even if unpatching throws.
            try { _harmony.UnpatchSelf(); } finally { if (ReferenceEquals(_current, this)) { _current = null; } }
        }

        public void Dispose()
        {
            // Drops every subscription at once without notifying them. Their later Dispose calls
            // then find nothing to remove.
            _subscriptions.Clear();
            _snapshot = Array.Empty<Subscription>();
            try { _harmony.UnpatchSelf(); } finally { if (ReferenceEquals(_current, this)) { _current = null; } }
        }
    }
}
