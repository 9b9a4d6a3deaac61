/*
 * Runs cleanup actions in order, logging each thrown exception instead of rethrowing, so later
 * steps still run.
 */
namespace HeimKit.Core.Lifecycle;

using System;
using BepInEx.Logging;
using HeimKit.Core.Diagnostics;

public static class ModuleCleanup
{
    public static bool Run(ManualLogSource logger, string name, params Action[] steps)
    {
        bool success = true;
        foreach (var step in steps)
        {
            try { step(); }
            catch (Exception exception)
            {
                success = false;
                DiagnosticLog.Write(logger, name, CoreLogTopics.Lifecycle, "Cleanup failed; remaining cleanup continues.", exception: exception);
            }
        }
        // True only when no step threw; an empty list returns true.
        return success;
    }
}
