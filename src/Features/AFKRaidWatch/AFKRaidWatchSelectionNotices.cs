/*
 * Counts raid candidates excluded during one selection and logs one summary when it ends. Begin
 * opens collection and Excluded counts only while it is open. End always closes collection, but
 * logs only if it was open, the selection did not fail and the count is nonzero.
 */
using BepInEx.Logging;
using HeimKit.Core.Diagnostics;

namespace HeimKit.Features.AFKRaidWatch
{
    /// <summary>Summarizes exclusions across one complete native vanilla selection.</summary>
    public sealed class AFKRaidWatchSelectionNotices
    {
        private readonly ManualLogSource _logger;
        private bool _collecting;
        private long _excluded;
        public AFKRaidWatchSelectionNotices(ManualLogSource logger) => _logger = logger;

        public void Begin()
        {
            _collecting = true;
            _excluded = 0;
        }

        public void Excluded()
        {
            if (_collecting)
            {
                _excluded++;
            }
        }

        public void End(bool failed)
        {
            // The values are captured before Reset clears them. A count of 1 logs "candidate" and
            // 3 logs "candidates".
            var excluded = _excluded;
            var wasCollecting = _collecting;
            Reset();
            if (!wasCollecting || failed || excluded == 0)
            {
                return;
            }
            DiagnosticLog.Write(_logger, "AFKRaidWatch",
                $"Excluded {excluded} automatic raid {(excluded == 1 ? "candidate" : "candidates")} at AFK-only locations.", LogLevel.Info);
        }

        public void Reset()
        {
            _collecting = false;
            _excluded = 0;
        }
    }
}
