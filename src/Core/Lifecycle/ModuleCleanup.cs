using System;
using BepInEx.Logging;
using HeimKit.Core.Diagnostics;

namespace HeimKit.Core.Lifecycle;

public static class ModuleCleanup
{
    /// <summary>
    /// Runs every step in order even when some throw, logging each failure. Returns false if any
    /// step failed.
    /// </summary>
    public static bool Run(ManualLogSource logger, string name, params Action[] steps)
    {
        bool complete = true;
        foreach (Action step in steps)
        {
            try { step(); }
            catch (Exception error)
            {
                complete = false;
                DiagnosticLog.Write(logger, name, CoreLogTopics.Lifecycle,
                    "Cleanup failed; remaining cleanup continues.", default, LogLevel.Error, false, error);
            }
        }

        return complete;
    }
}
