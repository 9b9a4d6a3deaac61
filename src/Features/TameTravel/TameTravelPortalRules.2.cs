/*
 * Decides whether a source portal and its destination form a usable pair, returning the first
 * failing reason or null. CanWait picks out the reasons a caller may wait on: a missing link, a
 * missing destination record or a one-way link. WitnessValid accepts finite ages from 0 to
 * WitnessLifetime inclusive.
 */
using System;
using HeimKit.Core.World;
using HeimKit.Core.Prefabs;

namespace HeimKit.Features.TameTravel;

internal static class TameTravelPortalRules
{
    internal const float WitnessLifetime = 6;
    internal static string PairRejection(bool linked, bool destinationPresent, string destinationRejection, bool reciprocal, string sourceTag, string destinationTag, float separationSquared, bool portalsDisabled)
    {
        if (portalsDisabled) return "portals_disabled";
        if (!linked) return "source_unlinked";
        if (!destinationPresent) return "destination_record_missing";
        if (destinationRejection != null) return "destination_" + destinationRejection;
        if (!reciprocal) return "destination_link_not_reciprocal";
        if (!string.Equals(sourceTag, destinationTag, StringComparison.Ordinal)) return "portal_tag_mismatch";
        // A squared separation under 400 means the portals are less than 20 apart.
        if (!PlayerWorldScope.Finite(separationSquared) || separationSquared < 400) return "portal_separation_invalid";
        return null;
    }
    internal static bool CanWait(string reason) => reason is "source_unlinked" or "destination_record_missing" or "destination_link_not_reciprocal";
    internal static bool WitnessValid(float age) => PlayerWorldScope.Finite(age) && age >= 0 && age <= WitnessLifetime;
}
