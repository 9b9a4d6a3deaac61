namespace HeimKit.Client;

/// <summary>Whether a client module may run, and why not (ClientPolicy.Decide).</summary>
internal enum ClientDecision
{
    /// <summary>The link has not settled yet.</summary>
    Waiting,
    /// <summary>The module needs its server module, and the host offers none.</summary>
    NeedsServer,
    /// <summary>The host has client support, or this module's server switch, turned off.</summary>
    ServerDisabled,
    /// <summary>The host's module is unavailable.</summary>
    ServerUnavailable,
    /// <summary>The host allows it, but this client's own setting keeps it off.</summary>
    LocalDisabled,
    Running
}
