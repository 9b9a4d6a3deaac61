/*
 * Turns resource deposits into map markers. Ordinary deposits are filtered and clustered by kind
 * and proximity, while living soft tissue is matched to the deposit whose skull bounds contain it.
 * A matched soft tissue moves its cluster's marker onto itself and adds "(ST)"; unmatched or
 * ambiguous soft tissue gets its own "(ST)" marker. Every marker passes through Add, so exceeding
 * the cap throws instead of returning a truncated list.
 */
using HeimKit.Features.SharedMap.Models;
using MapMarker = HeimKit.Features.SharedMap.Models.MapMarker;
using System.Globalization;

namespace HeimKit.Features.SharedMap;

public static class SharedMapResourceClusters
{
    public static IReadOnlyList<MapMarker> Group(IEnumerable<ResourceDeposit> discoveries, float distance, bool removeDepleted,
        Action<int, int?, string> association = null, Func<ResourceDeposit, bool> pillarVerified = null)
    {
        // Sorting by Identity first makes each later "first or lowest wins" choice repeatable.
        var all = discoveries.OrderBy(d => d.Identity).ToArray();
        // Soft tissue is handled separately below. A pillar is clustered only while standing and
        // verified, so a null verifier drops every pillar, and silver waits until discovered. The
        // merge predicate never joins ancient roots or pillars, nor different kinds.
        var clustered = SharedMapMarkerClusters.Group(all.Where(d => (d.Kind != ResourceKind.SoftTissue && (d.Kind != ResourceKind.FlametalPillar || (!d.Depleted && pillarVerified?.Invoke(d) == true))) &&
                                                                      (d.Kind != ResourceKind.Silver || d.SilverDiscovered)),
            distance, d => d.X, d => d.Z, (a, b) => a.Kind == b.Kind && a.Kind != ResourceKind.AncientRoot && a.Kind != ResourceKind.FlametalPillar);
        var active = all.Where(d => d.Kind == ResourceKind.SoftTissue && !d.Depleted).ToArray();
        var cells = new Dictionary<(int, int), List<ResourceDeposit>>();
        // Floor keeps negative coordinates in their own 32-unit cell: -0.5 maps to cell -1 and 40
        // to cell 1.
        static int Cell(float coordinate) => (int)Math.Floor((double)coordinate / 32);
        if (active.Length > 0)
        {
            // Each skull is listed in every cell its bounds overlap, so a soft tissue only needs
            // the one cell holding its own position.
            foreach (var skull in all)
            {
                if (skull.Skull is { } bounds)
                    for (var cx = Cell(bounds.MinX); cx <= Cell(bounds.MaxX); cx++)
                        for (var cz = Cell(bounds.MinZ); cz <= Cell(bounds.MaxZ); cz++)
                        {
                            if (!cells.TryGetValue((cx, cz), out var entries))
                                cells.Add((cx, cz), entries = []);
                            entries.Add(skull);
                        }
            }
        }
        const int cap = 4096;
        var soft = new Dictionary<int, ResourceDeposit>();
        var markers = new List<MapMarker>();
        void Add(string name, float x, float y, float z, int id)
        {
            if (markers.Count >= cap)
                throw new InvalidOperationException("Community resource marker limit exceeded; table data was not replaced.");
            markers.Add(new(name, x, y, z, id.ToString(CultureInfo.InvariantCulture)));
        }

        foreach (var deposit in active)
        {
            ResourceDeposit owner = null;
            var ambiguous = false;
            if (cells.TryGetValue((Cell(deposit.X), Cell(deposit.Z)), out var nearby))
            {
                foreach (var skull in nearby)
                    if (skull.Skull.Value.Contains(deposit))
                    {
                        // A second containing skull leaves the soft tissue unattached.
                        if (owner != null) { ambiguous = true; break; }
                        owner = skull;
                    }
            }
            if (owner != null && !ambiguous)
            {
                // Because active is in Identity order, a skull shared by several soft tissues
                // keeps the lowest-identity one.
                if (!soft.ContainsKey(owner.Identity)) soft.Add(owner.Identity, deposit);
                association?.Invoke(deposit.Identity, owner.Identity, "matched");
            }
            else
            {
                association?.Invoke(deposit.Identity, null, ambiguous ? "ambiguous_skulls" : "no_observed_skull");
                Add("(ST)", deposit.X, deposit.Y, deposit.Z, deposit.Identity);
            }
        }
        foreach (var group in clustered)
        {
            ResourceDeposit skull = null;
            foreach (var d in group)
                if (soft.TryGetValue(d.Identity, out var candidate) && (skull == null || candidate.Identity < skull.Identity)) skull = candidate;
            var living = group.Where(d => !removeDepleted || !d.Depleted).ToArray();
            // With removeDepleted set, a fully depleted cluster survives only if soft tissue
            // anchors it, so the averaging branch always has living members.
            if (living.Length == 0 && skull == null) continue;
            var name = group[0].Kind == ResourceKind.AncientRoot ? SharedMapAncientRoot.Label(group[0])
                : group[0].Kind == ResourceKind.FlametalPillar ? "Flametal Pillar" : group[0].Kind.ToString();
            if (SharedMapResourceHealth.TracksProgress(group[0].Kind)) name = PercentageLabel(group);
            if (group[0].Kind == ResourceKind.Tin && living.Length > 1) name += " (" + living.Length.ToString(CultureInfo.InvariantCulture) + ")";
            if (skull != null)
            {
                // A cluster with nothing left shows only the soft tissue label.
                name = group.All(d => d.Depleted) ? "(ST)" : name + " (ST)";
                Add(name, skull.X, skull.Y, skull.Z, group[0].Identity);
            }
            else
                Add(name, (float)living.Average(d => d.X), (float)living.Average(d => d.Y), (float)living.Average(d => d.Z), group[0].Identity);
        }
        return markers;
    }
    static string PercentageLabel(IReadOnlyList<ResourceDeposit> group)
    {
        var label = group[0].Kind == ResourceKind.BlackMarble ? "Black Marble" : group[0].Kind.ToString();
        if (group.All(d => d.Depleted)) return label + " 0%";
        if (group.Any(d => !d.Progress.HasValue)) return label + " ?%";
        var total = group.Sum(d => d.Progress.Value.TotalSections);
        var remaining = group.Sum(d => d.Depleted ? 0L : d.Progress.Value.RemainingSections);
        // Integer ceiling of the remaining share: 1 of 3 sections gives (100 + 2) / 3 = 34, so any
        // remaining section shows at least 1%. Depleted members still count toward the total.
        var percentage = (remaining * 100L + total - 1L) / total;
        return label + " " + percentage.ToString(CultureInfo.InvariantCulture) + "%";
    }
}
