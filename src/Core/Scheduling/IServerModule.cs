/*
 * Lifecycle contract for named server modules: initialize with a game version, tick with a time,
 * shut down.
 */
namespace HeimKit.Core.Scheduling;

public interface IServerModule
{
    string Name { get; }
    bool IsActive { get; }
    void Initialize(string gameVersion);
    void Tick(float now);
    void Shutdown();
}
