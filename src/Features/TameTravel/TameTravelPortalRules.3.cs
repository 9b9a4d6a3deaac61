/*
 * Portal pairing policy. PairRejection returns the first failing condition as a reason string, or
 * null when the pair is usable. CanWait marks a subset of those reasons, and WitnessValid bounds
 * an age to [0, WitnessLifetime].
 */
using HeimKit.Core.World;
using UnityEngine;
using HeimKit.Features.TameTravel.Models;

namespace HeimKit.Features.TameTravel;

/// <summary>Portal reciprocity policy.</summary>
internal static class TameTravelPortalRules
{
    internal const float WitnessLifetime=6f;
    internal static string PairRejection(bool linked,bool destinationPresent,string destinationRejection,bool reciprocal,string sourceTag,string destinationTag,float separationSquared,bool portalsDisabled)
    {
        if(portalsDisabled)return "portals_disabled";
        if(!linked)return "source_unlinked";
        if(!destinationPresent)return "destination_record_missing";
        if(destinationRejection!=null)return "destination_"+destinationRejection;
        if(!reciprocal)return "destination_link_not_reciprocal";
        if(sourceTag!=destinationTag)return "portal_tag_mismatch";
        // A squared separation of 400 means the portals must be at least 20 apart. NaN and
        // infinity fail.
        if(!PlayerWorldScope.Finite(separationSquared)||separationSquared<400f)return "portal_separation_invalid";
        return null;
    }
    internal static bool CanWait(string reason)
    {
        // Every other reason returns false, including tag mismatch and disabled portals.
        return reason=="source_unlinked"||reason=="destination_record_missing"||reason=="destination_link_not_reciprocal";
    }
    internal static bool WitnessValid(float age) => PlayerWorldScope.Finite(age)&&age>=0f&&age<=WitnessLifetime;
}
