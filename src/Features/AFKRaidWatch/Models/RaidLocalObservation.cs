/*
 * Sorts each player into exactly one bucket for a candidate location. The checks run in the same
 * order as AFKRaidWatchRules.Suppress: unknown or non-finite data, Y above 3000, outside the
 * range, then dead, in bed, idle or active. Unlike Suppress, it never stops early, so the counts
 * cover every player.
 */
using HeimKit.Core.Players;
using HeimKit.Core.Players.Models;
using System.Collections.Generic;

namespace HeimKit.Features.AFKRaidWatch.Models
{
    /// <summary>Bucketed actor evidence visible at a candidate location.</summary>
    public sealed class RaidLocalObservation
    {
        public int Unknown, Dungeon, Outside, NearbyIdle, NearbyActive, NearbyBed, NearbyDead;
        public float Range { get; set; }
        public static RaidLocalObservation Read(float x, float z, float range, IEnumerable<PlayerActivityView> players)
        {
            var result = new RaidLocalObservation { Range = range };
            foreach (var p in players)
            {
                if (!p.Known || !PlayerActivityTracker.Finite(p.X) || !PlayerActivityTracker.Finite(p.Y) || !PlayerActivityTracker.Finite(p.Z))
                    result.Unknown++;
                else if (p.Y > 3000f) result.Dungeon++;
                else
                {
                    double dx = p.X - x;
                    double dz = p.Z - z;
                    // A distance equal to the range counts as Outside, which matches Suppress's
                    // strict less-than.
                    if (dx * dx + dz * dz >= (double)range * range) result.Outside++;
                    else if (!p.Alive) result.NearbyDead++;
                    else if (p.InBed) result.NearbyBed++;
                    else if (p.Idle) result.NearbyIdle++;
                    else result.NearbyActive++;
                }
            }
            return result;
        }
    }
}
