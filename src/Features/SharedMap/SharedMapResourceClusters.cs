/*
 * Turns discovered deposits into one labelled marker per cluster, plus standalone markers for soft
 * tissue that no single skull box contains. Deposits are sorted by Identity, filtered, and
 * clustered on X/Z by SharedMapMarkerClusters. Each soft-tissue deposit is then matched, through a
 * 32-unit grid index, to the one deposit whose Skull box contains it. A matched soft tissue moves
 * its owner's cluster marker onto its own position and adds an "(ST)" suffix. The optional
 * callbacks report each match result and the cluster id each deposit ends up in, and going past
 * 4096 markers makes the whole call throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HeimKit.Features.SharedMap.Models;

namespace HeimKit.Features.SharedMap;

/// <summary>Groups resource deposits into labelled map markers.</summary>
public static class SharedMapResourceClusters
{
    /// <summary>Groups deposits with SharedMapMarkerClusters and builds one labelled marker per group.</summary>
    public static IReadOnlyList<MapMarker> Group(
        IEnumerable<ResourceDeposit> discoveries,
        float distance,
        bool removeDepleted,
        Action<int, int?, string>? association = null,
        Func<ResourceDeposit, bool>? pillarVerified = null,
        Action<ResourceDeposit, int>? membership = null)
    {
        // Sorting by Identity fixes the order every later loop sees, so the first soft tissue
        // recorded per owner is the one with the lowest identity.
        ResourceDeposit[] sorted = discoveries.OrderBy(d => d.Identity).ToArray();
        // Soft tissue is kept out of clustering. Flametal pillars take part only when not depleted
        // and pillarVerified returns true, so no delegate means no pillars, and silver takes part
        // only once SilverDiscovered is set. The pairing predicate refuses different kinds and any
        // ancient root or flametal pillar pair.
        var groups = SharedMapMarkerClusters.Group(
            sorted.Where(d => d.Kind != ResourceKind.SoftTissue && (d.Kind != ResourceKind.FlametalPillar || (!d.Depleted && pillarVerified?.Invoke(d) == true)) && (d.Kind != ResourceKind.Silver || d.SilverDiscovered)),
            distance,
            d => d.X,
            d => d.Z,
            (a, b) => a.Kind == b.Kind && a.Kind != ResourceKind.AncientRoot && a.Kind != ResourceKind.FlametalPillar);
        // Only soft tissue that is not depleted looks for an owner.
        ResourceDeposit[] softTissues = sorted.Where(d => d.Kind == ResourceKind.SoftTissue && !d.Depleted).ToArray();
        var skullsByCell = new Dictionary<(int X, int Z), List<ResourceDeposit>>();
        // The index is built only when there is soft tissue to look up.
        if (softTissues.Length > 0)
        {
            // Every deposit with a Skull box, of any kind, is registered in each 32-unit cell its
            // box overlaps; e.g. MinX -5 and MaxX 40 span cells -1 to 1. A point then only needs
            // its own cell checked.
            foreach (ResourceDeposit skullOwner in sorted)
            {
                if (skullOwner.Skull is not { } skull)
                {
                    continue;
                }
                for (int x = Cell(skull.MinX); x <= Cell(skull.MaxX); x++)
                {
                    for (int z = Cell(skull.MinZ); z <= Cell(skull.MaxZ); z++)
                    {
                        if (!skullsByCell.TryGetValue((x, z), out var indexedCandidates))
                        {
                            skullsByCell.Add((x, z), indexedCandidates = new());
                        }
                        indexedCandidates.Add(skullOwner);
                    }
                }
            }
        }
        // matchedRoot maps soft tissue to its owner's identity, and clusterRoot maps each
        // clustered deposit to its cluster id; both are filled only when membership is given.
        var matchedRoot = new Dictionary<int, int>(); var clusterRoot = new Dictionary<int, int>();
        // soleRoot keeps, per owner, the first matched soft tissue, which has the lowest identity
        // because softTissues follows the sorted order.
        var soleRoot = new Dictionary<int, ResourceDeposit>();
        var markers = new List<MapMarker>();
        static void Add(List<MapMarker> markers, string name, float x, float y, float z, int id)
        {
            // Throwing instead of truncating aborts the whole result.
            if (markers.Count >= 4096)
            {
                throw new InvalidOperationException("Community resource marker limit exceeded; table data was not replaced.");
            }
            // The marker id is the identity written with invariant culture.
            markers.Add(new(name, x, y, z, id.ToString(System.Globalization.CultureInfo.InvariantCulture), false));
        }
        foreach (ResourceDeposit resource in softTissues)
        {
            ResourceDeposit? owner = null;
            bool ambiguous = false;
            // Only boxes registered in the soft tissue's own cell can contain it.
            if (skullsByCell.TryGetValue((Cell(resource.X), Cell(resource.Z)), out var indexedCandidates))
            {
                foreach (ResourceDeposit candidate in indexedCandidates)
                {
                    if (candidate.Skull!.Value.Contains(resource))
                    {
                        if (owner != null)
                        {
                            // A second containing box makes the match ambiguous, and further
                            // candidates cannot undo that.
                            ambiguous = true; break;
                        }
                        owner = candidate;
                    }
                }
            }
            if (owner != null && !ambiguous)
            {
                if (membership != null)
                {
                    matchedRoot[resource.Identity] = owner.Identity;
                }
                if (!soleRoot.ContainsKey(owner.Identity))
                {
                    soleRoot.Add(owner.Identity, resource);
                }
                association?.Invoke(resource.Identity, owner.Identity, "matched");
            }
            else
            {
                association?.Invoke(resource.Identity, null, ambiguous ? "ambiguous_skulls" : "no_observed_skull");
                // Unmatched soft tissue forms its own cluster, keyed by its own identity.
                membership?.Invoke(resource, resource.Identity);
                Add(markers, "(ST)", resource.X, resource.Y, resource.Z, resource.Identity);
            }
        }
        foreach (var group in groups)
        {
            // Among all members that own matched soft tissue, the lowest soft-tissue identity
            // wins, so the marker position does not depend on member order.
            ResourceDeposit? soleOwner = null;
            foreach (ResourceDeposit resource in group)
            {
                if (soleRoot.TryGetValue(resource.Identity, out ResourceDeposit? owner) && (soleOwner == null || owner.Identity < soleOwner.Identity))
                {
                    soleOwner = owner;
                }
            }
            ResourceDeposit[] visible = group.Where(r => !removeDepleted || !r.Depleted).ToArray();
            // A group is dropped only when every member is hidden as depleted and no soft tissue
            // anchors it. This also guarantees that visible is non-empty where its averages are
            // taken below.
            if (visible.Length == 0 && soleOwner == null)
            {
                continue;
            }
            if (membership != null)
            {
                foreach (ResourceDeposit member in group)
                {
                    // group[0].Identity serves as both cluster id and marker id, and clusterRoot
                    // lets matched soft tissue join this cluster afterwards.
                    membership(member, group[0].Identity); clusterRoot[member.Identity] = group[0].Identity;
                }
            }
            string name = group[0].Kind == ResourceKind.AncientRoot ? SharedMapAncientRoot.Label(group[0]) : group[0].Kind == ResourceKind.FlametalPillar ? "Flametal Pillar" : group[0].Kind.ToString();
            // Copper, silver and black marble replace the plain name with a label showing the
            // percentage remaining.
            if (SharedMapResourceHealth.TracksProgress(group[0].Kind))
            {
                name = PercentageLabel(group);
            }
            // Tin shows how many visible deposits the marker stands for, e.g. "Tin (3)".
            if (group[0].Kind == ResourceKind.Tin && visible.Length > 1)
            {
                name += " (" + visible.Length.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")";
            }
            if (soleOwner != null)
            {
                // When every member is depleted only "(ST)" is shown; otherwise the suffix is
                // appended, e.g. "Copper 40% (ST)". The marker is placed on the soft tissue, not
                // at the cluster centre.
                name = group.All(d => d.Depleted) ? "(ST)" : name + " (ST)";
                Add(markers, name, soleOwner.X, soleOwner.Y, soleOwner.Z, group[0].Identity);
            }
            else
            {
                // The position is the mean of visible members only, so hidden depleted deposits do
                // not pull it.
                Add(markers, name, (float)visible.Average(d => d.X), (float)visible.Average(d => d.Y), (float)visible.Average(d => d.Z), group[0].Identity);
            }
        }
        // Matched soft tissue is reported last, with its owner's cluster id. If the owner was not
        // clustered or its group was skipped, no membership call is made for it.
        if (membership != null)
        {
            foreach (ResourceDeposit resource in softTissues)
            {
                if (matchedRoot.TryGetValue(resource.Identity, out int rootIdentity) &&
                    clusterRoot.TryGetValue(rootIdentity, out int resourceCluster))
                {
                    membership(resource, resourceCluster);
                }
            }
        }
        return markers;
    }
    /// <summary>
    /// Flooring instead of truncating keeps negative coordinates in the right cell, e.g. -1 goes to
    /// cell -1, 31.9 to cell 0 and 64 to cell 2.
    /// </summary>
    private static int Cell(float coordinate) =>
        (int)Math.Floor(coordinate / 32);
    private static string PercentageLabel(IReadOnlyList<ResourceDeposit> group)
    {
        string name = group[0].Kind == ResourceKind.BlackMarble ? "Black Marble" : group[0].Kind.ToString();
        // A fully depleted group shows 0% without needing any progress data.
        if (group.All(d => d.Depleted))
        {
            return name + " 0%";
        }
        // Any member without readable progress, depleted or not, makes the percentage unknown.
        if (group.Any(d => d.Progress == null))
        {
            return name + " ?%";
        }
        long total = group.Sum(d => d.Progress!.Value.TotalSections);
        // Depleted members keep their sections in the total but add none to the remaining count.
        long remaining = group.Sum(d => d.Depleted ? 0 : d.Progress!.Value.RemainingSections);
        // The division rounds up, so any remaining section shows at least 1%; e.g. 1 of 3 sections
        // gives (100 + 2) / 3 = 34%.
        long percent = (remaining * 100 + total - 1) / total;
        return name + " " + percent.ToString(System.Globalization.CultureInfo.InvariantCulture) + "%";
    }
}
