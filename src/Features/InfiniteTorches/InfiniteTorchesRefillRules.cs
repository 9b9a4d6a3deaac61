/*
 * Decides whether a Fireplace-based prefab can be refilled, returning the first rejection reason
 * that applies, or null when it qualifies.
 */
namespace HeimKit.Features.InfiniteTorches
{
    internal static class InfiniteTorchesRefillRules
    {
        internal static bool IsFireplace(string name)
            => name == "fire_pit" || name == "hearth" || name == "bonfire";

        internal static string RejectionReason(string name,
            bool canRefill,
            bool infiniteFuel,
            bool canTurnOff,
            bool hasWetFlames,
            float maximumFuel,
            bool includeFireplaces = false)
        {
            var isTorchVariant = name == "piece_brazierceiling01"
                || name == "piece_brazierfloor01"
                || name == "piece_brazierfloor02";
            var isFireplace = IsFireplace(name);
            // Checks run in order; a fireplace turned off in settings reports that reason even if
            // it also could not be refilled.
            if (isFireplace && !includeFireplaces) return "fire type disabled by fireplace settings";
            if (!canRefill) return "refilling not supported";
            if (infiniteFuel) return "already has infinite fuel";
            if (canTurnOff) return "toggle-off behavior is outside the supported light-source scope";
            // Wet-flame objects pass only when they are one of the three brazier names or a
            // fireplace.
            if (hasWetFlames && !isTorchVariant && !isFireplace)
                return "wet-flame behavior is outside the supported light-source scope";
            // The maximum fuel must be finite and positive, because it becomes the refill target
            // and the base of the 75% threshold.
            if (maximumFuel <= 0 || float.IsNaN(maximumFuel) || float.IsInfinity(maximumFuel))
                return "invalid maximum fuel";
            return null;
        }
    }
}
