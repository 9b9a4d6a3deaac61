/*
 * Lets the module host run a client feature written as a class with a constructor, Tick and
 * Dispose (SharedMapClient, TameControlsClient). The instance exists only while the host lets the
 * module run: SetRunning(true) creates it, SetRunning(false) and Shutdown dispose it, so a module
 * that the server or the local setting switches off holds no hooks and no state.
 */
using System;

namespace HeimKit.Client;

internal sealed class ClientModule<T>(string name, bool requiresServer, Func<T> create, Action<T, float> tick)
    : IClientModule where T : class, IDisposable
{
    private T? _instance;

    public string Name => name;
    public bool RequiresServer => requiresServer;

    public void Initialize() { }

    public void SetRunning(bool running)
    {
        if (running) _instance ??= create();
        else Shutdown();
    }

    public void Tick(float now)
    {
        if (_instance != null) tick(_instance, now);
    }

    /// <summary>Clears the instance before disposing it, so a throwing Dispose is not repeated.</summary>
    public void Shutdown()
    {
        T? instance = _instance;
        _instance = null;
        instance?.Dispose();
    }
}
