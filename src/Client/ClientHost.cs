/*
 * Builds the client-side runtime from one configuration directory and drives it each frame. The
 * local world runtime is handed to the client link, and the module host, two registered feature
 * modules and the control panel all share that link and the client settings. Three diagnostics
 * objects each take their own trace flag from the same settings. Tick advances local work first,
 * then the link, then modules (only when any are registered), then travel diagnostics and the
 * panel. Dispose passes every component's Dispose to ModuleCleanup.Run, releasing diagnostics and
 * the panel first and the link and local runtime last.
 */
namespace HeimKit.Client;

using BepInEx.Logging;
using HeimKit.Configuration;
using HeimKit.Core.Control;
using HeimKit.Core.Lifecycle;
using UnityEngine;

/// <summary>Owns the client-side components and their lifetime.</summary>
internal sealed class ClientHost : IDisposable
{
    private readonly ClientLink _link;
    private readonly LocalWorldRuntime _local;
    private readonly ClientModuleHost _modules;
    private readonly ControlPanel _panel;
    private readonly ClientTameTravelDiagnostics _travel;
    private readonly ClientInteractionDiagnostics _interactions;
    private readonly Features.HeimDefender.HeimDefenderClientDiagnostics _defender;
    private readonly ManualLogSource _log;

    internal ClientHost(
        GameObject owner, string configDirectory, string version,
        ManualLogSource log)
    {
        _log = log;
        ClientSettings settings = new(configDirectory);
        // _local is created before _link because the link takes it as a constructor argument.
        _local = new(configDirectory, version, log);
        _link = new(version, log, _local);
        _modules = new(settings, _link, log);
        // Each module is registered as a factory delegate rather than an instance, capturing
        // settings, _link and log, plus a tick delegate that forwards the frame time; both
        // registrations pass false as the second argument.
        _modules.Register(new ClientModule<Features.SharedMap.SharedMapClient>("SharedMap", false, () => new(settings, _link, log), (module, now) => module.Tick(now)));
        _modules.Register(new ClientModule<Features.TameControls.TameControlsClient>("TameControls", false, () => new(settings, _link, log), (module, now) => module.Tick(now)));
        _panel = new(owner, settings, _link, version, log);
        // Each diagnostics object receives its own trace flag from settings along with the shared
        // log.
        _travel = new(settings.TraceTameTravel, log);
        _interactions = new(settings.TraceObjectInteractions, log);
        _defender = new(settings.TraceHeimDefender, log);
    }

    /// <summary>Advances independent local, packet, module, and UI work.</summary>
    internal void Tick(float now)
    {
        // Local measurements and packets advance independently of module lifecycles.
        _local.Tick(now);
        _link.Tick(now);
        // Module ticking is skipped entirely when the host has no registered modules.
        if (_modules.HasModules)
        {
            _modules.Tick(now);
        }
        _travel.Tick(now);
        _panel.Tick(now);
    }

    /// <summary>Disposes each client component independently.</summary>
    public void Dispose() =>
        ModuleCleanup.Run(_log, "HeimKit", _travel.Dispose,
            _interactions.Dispose, _defender.Dispose, _panel.Dispose, _modules.Dispose, _link.Dispose,
            _local.Dispose);
}
