namespace HeimKit.Client;

/// <summary>Where the control session with the world's host stands (ClientLink.State).</summary>
internal enum LinkState
{
    /// <summary>No game, network or local player: no session.</summary>
    NotInWorld,
    /// <summary>On a remote server, sending hellos; no answer yet.</summary>
    Checking,
    /// <summary>The server answered with a snapshot on this protocol.</summary>
    Connected,
    /// <summary>The server never answered: it runs no HeimKit.</summary>
    ClientOnly,
    /// <summary>This game hosts the world; its own runtime answers.</summary>
    LocalHostedWorld,
    /// <summary>The server runs HeimKit with client support turned off.</summary>
    ServerDisabled,
    /// <summary>The server answers on another protocol version.</summary>
    VersionMismatch
}
