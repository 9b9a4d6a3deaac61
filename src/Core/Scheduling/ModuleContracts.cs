namespace HeimKit.Core.Scheduling;

/// <summary>Which game process loaded the plugin.</summary>
public enum ProcessRole
{
    DedicatedServer,
    GameClient
}

/// <summary>How ModuleHost.Reapply puts a changed switch into effect.</summary>
public enum SwitchApplyMode
{
    /// <summary>The module is shut down and initialized again.</summary>
    Reinitialize,
    /// <summary>The module stays running and reconciles the change on its own schedule.</summary>
    SelfReconciling,
    /// <summary>The change takes effect at once without a restart.</summary>
    Immediate
}

/// <summary>A module whose settings panel shows on/off switches.</summary>
public interface IModuleSwitches
{
    IReadOnlyList<SwitchBinding> Switches { get; }
    SwitchApplyMode ApplyMode { get; }
}

/// <summary>A module whose settings panel shows numeric settings.</summary>
internal interface IModuleNumericSettings
{
    IReadOnlyList<NumericSettingBinding> NumericSettings { get; }
}

/// <summary>A module that can report when it has no work in flight and hold back new work.</summary>
public interface IModuleIdle
{
    bool Idle { get; }
    void HoldNewWork(bool hold);
}

/// <summary>A module that ticks in the first pass and starts without waiting for a stagger slot.</summary>
public interface IImmediateActivation
{
}

/// <summary>A self-reconciling module that is told to reconcile after an administrative change.</summary>
public interface IAdministrativeReconciliation
{
    void ScheduleReconciliation();
}
