/*
 * Decides whether an automatic raid at (x, z) within a radius should be suppressed. The answer is
 * yes only when at least one player is inside the horizontal radius and every such player is
 * alive, out of bed and idle. Invalid geometry, or unknown or non-finite data for any player,
 * prevents suppression. The out reason names the case that decided.
 */
using HeimKit.Core.Players;
using HeimKit.Core.Players.Models;
using System.Collections.Generic;

namespace HeimKit.Features.AFKRaidWatch
{
    /// <summary>Pure decision rules for suppressing automatic raids at a location.</summary>
    public static class AFKRaidWatchRules
    {
        public static bool Suppress(float x, float z, float radius, IEnumerable<PlayerActivityView> players)
            => Suppress(x, z, radius, players, out _);

        public static bool Suppress(float x, float z, float radius, IEnumerable<PlayerActivityView> players, out string reason)
        {
            reason = "invalid_event_geometry";
            // A non-finite or non-positive radius never suppresses.
            if (!PlayerActivityTracker.Finite(x) || !PlayerActivityTracker.Finite(z)
                || !PlayerActivityTracker.Finite(radius) || radius <= 0f)
            {
                return false;
            }

            var nearby = false;
            foreach (var p in players)
            {
                // One unknown player anywhere, even far away, vetoes suppression.
                if (!p.Known || !PlayerActivityTracker.Finite(p.X)
                    || !PlayerActivityTracker.Finite(p.Y) || !PlayerActivityTracker.Finite(p.Z))
                {
                    reason = "unknown_actor_data";
                    return false;
                }
                // Players with Y above 3000 are skipped; they neither count as nearby nor veto.
                if (p.Y > 3000f)
                {
                    continue;
                }
                double dx = p.X - x;
                double dz = p.Z - z;
                // The distance is horizontal, squared and computed in double, with a strict
                // comparison. With radius 10, a player at dx 6, dz 8 (distance exactly 10) is
                // outside.
                if (dx * dx + dz * dz < (double)radius * radius)
                {
                    nearby = true;
                    if (!p.Alive || p.InBed || !p.Idle)
                    {
                        reason = !p.Alive ? "nearby_dead_or_loading" : p.InBed ? "nearby_bed_occupant" : "nearby_active_player";
                        return false;
                    }
                }
            }
            reason = nearby ? "all_nearby_players_inferred_idle" : "no_nearby_actor_evidence";
            return nearby;
        }
    }
}
