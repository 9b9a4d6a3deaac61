/*
 * Maps the link state, paired server switch, local enable flag and server requirement to a single
 * run decision for one client module.
 */
using HeimKit.Core.Control.Models;

namespace HeimKit.Client;

/// <summary>Pure decision for whether a client module may run.</summary>
internal static class ClientPolicy
{
    /// <summary>
    /// A ServerDisabled link always wins. When Connected, or LocalHostedWorld with a paired switch,
    /// the server rules: no pair gives NeedsServer, Off gives ServerDisabled, and Unavailable gives
    /// ServerUnavailable. ClientOnly, or LocalHostedWorld without a pair, blocks only modules that
    /// require a server. Any other state gives Waiting. Whatever passes these checks comes down to
    /// the local flag.
    /// </summary>
    internal static ClientDecision Decide(LinkState link, SwitchStatus? paired, bool enabled, bool requiresServer)
    {
        if (link == LinkState.ServerDisabled) return ClientDecision.ServerDisabled;
        if (link == LinkState.Connected || link == LinkState.LocalHostedWorld && paired.HasValue)
        {
            if (!paired.HasValue) return ClientDecision.NeedsServer;
            if (paired == SwitchStatus.Off) return ClientDecision.ServerDisabled;
            if (paired == SwitchStatus.Unavailable) return ClientDecision.ServerUnavailable;
        }
        else if (link is LinkState.ClientOnly or LinkState.LocalHostedWorld)
        {
            if (requiresServer) return ClientDecision.NeedsServer;
        }
        else return ClientDecision.Waiting;
        return enabled ? ClientDecision.Running : ClientDecision.LocalDisabled;
    }
}
