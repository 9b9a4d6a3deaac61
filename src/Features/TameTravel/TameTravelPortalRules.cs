using System;
using System.Linq;
using HeimKit.Core.Prefabs;
using HeimKit.Core.World;
using UnityEngine;

namespace HeimKit.Features.TameTravel;

/// Decides whether a linked portal pair may carry a tame and how long a destination witness stays valid.
internal static class TameTravelPortalRules
{
	/// Lifetime of a destination report, in seconds.
	internal const float WitnessLifetime = 6f;
	/// Disabled portals are reported first, before any more specific source or link explanation.
	internal static string? PairRejection(bool linked, bool destinationPresent, string? destinationRejection, bool reciprocal,
		string sourceTag, string destinationTag, float separationSquared, bool portalsDisabled) =>
		portalsDisabled ? "portals_disabled" :
		!linked ? "source_unlinked" :
		!destinationPresent ? "destination_record_missing" :
		destinationRejection != null ? "destination_" + destinationRejection :
		!reciprocal ? "destination_link_not_reciprocal" :
		!string.Equals(sourceTag, destinationTag, StringComparison.Ordinal) ? "portal_tag_mismatch" :
		!HeimKit.Core.World.PlayerWorldScope.Finite(separationSquared) || separationSquared < 400 ? "portal_separation_invalid" : null;
	/// Rejections that may clear on their own while a link settles.
	internal static bool CanWait(string? reason) => reason is "source_unlinked" or "destination_record_missing" or "destination_link_not_reciprocal";
	/// A witness is valid from zero up to its lifetime.
	internal static bool WitnessValid(float age) => HeimKit.Core.World.PlayerWorldScope.Finite(age) && age >= 0f && age <= WitnessLifetime;
}
