namespace HeimKit.Client;

/// <summary>
/// A client-side feature that ClientModuleHost starts and stops by the link's state, the server's
/// switch for the module of the same name and the local Client.&lt;Name&gt; Enabled setting.
/// </summary>
internal interface IClientModule
{
    /// <summary>The server module whose switch this module follows.</summary>
    string Name { get; }
    /// <summary>True when the module cannot work without its server module.</summary>
    bool RequiresServer { get; }
    /// <summary>Called once, at registration.</summary>
    void Initialize();
    /// <summary>Called only when the decision flips: true to start, false to stop.</summary>
    void SetRunning(bool running);
    /// <summary>Called every frame while running.</summary>
    void Tick(float now);
    /// <summary>Called once, when the host stops the module for good (disposal or failure).</summary>
    void Shutdown();
}
