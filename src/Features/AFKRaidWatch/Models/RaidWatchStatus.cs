/*
 * Holds the data models for raid diagnostics. They cover a per-location count of players by state,
 * a snapshot of the native event timer with a derived gate label, a record of one random-event
 * start with a derived outcome, and a status aggregate that bundles these. Only the derived
 * properties and the counting reader contain logic; the rest are plain fields.
 */
using System;
using HeimKit.Core.Players;

namespace HeimKit.Features.AFKRaidWatch.Models
{
    public sealed class RaidLocalObservation
    {
        public int Unknown;
        public int Dungeon;
        public int Outside;
        public int NearbyIdle;
        public int NearbyActive;
        public int NearbyBed;
        public int NearbyDead;
        public float Range { get; set; }

        /// <summary>
        /// Uses the same validity, height and X/Z distance rules as AFKRaidWatchRules.Suppress, but
        /// each player lands in exactly one counter, and an unknown player does not stop the scan.
        /// State is chosen in order dead, bed, idle, active, so a dead player in bed counts as
        /// dead.
        /// </summary>
        public static RaidLocalObservation Read(float x, float z, float range,
            System.Collections.Generic.IEnumerable<Core.Players.Models.PlayerActivityView> players)
        {
            var observation = new RaidLocalObservation { Range = range };
            foreach (var player in players)
            {
                if (!player.Known || !PlayerActivityTracker.Finite(player.X) ||
                    !PlayerActivityTracker.Finite(player.Y) || !PlayerActivityTracker.Finite(player.Z))
                {
                    observation.Unknown++;
                    continue;
                }
                if (player.Y > 3000f)
                {
                    observation.Dungeon++;
                    continue;
                }
                double dx = player.X - x;
                double dz = player.Z - z;
                if (dx * dx + dz * dz >= (double)range * range)
                {
                    observation.Outside++;
                    continue;
                }
                if (!player.Alive) observation.NearbyDead++;
                else if (player.InBed) observation.NearbyBed++;
                else if (player.Idle) observation.NearbyIdle++;
                else observation.NearbyActive++;
            }
            return observation;
        }
    }

    public sealed class RaidScheduleObservation
    {
        public float ObservedAt;
        public float Timer;
        public float IntervalMinutes;
        public float EventRate;
        public float Chance;
        public string Gate
        {
            get
            {
                if (EventRate <= 0f) return "native_automatic_raids_disabled";
                // Because the <= comparison is negated, a NaN timer or threshold also reports the
                // threshold as reached. For example, 10 minutes at rate 0.5 gives 300 seconds: a
                // timer of 250 is still awaiting, and 301 is reached.
                if (!(Timer <= IntervalMinutes * 60f * EventRate)) return "native_interval_threshold_reached";
                return "awaiting_native_interval";
            }
        }
    }

    public sealed class RaidStartObservation
    {
        public string Requested { get; set; } = "none";
        public string Origin { get; set; } = "explicit_or_other";
        public float ObservedAt { get; set; }
        public string Current { get; set; }
        public bool StateChanged { get; set; }
        public bool Failed { get; set; }
        /// <summary>
        /// Started requires no failure, a named request, a current event name equal to the request,
        /// and a changed reference.
        /// </summary>
        public bool Started { get { return !Failed && Requested != "none" && Current == Requested && StateChanged; } }
        public string Outcome
        {
            get
            {
                if (Failed) return "native_exception_partial_state_unknown";
                if (Started) return "random_event_started_server_state";
                // Failure is checked first, so a throwing call never reports a start or a clear.
                return Current == null && StateChanged ? "random_event_cleared" : "no_confirmed_event_start";
            }
        }
    }

    public sealed class RaidWatchStatus
    {
        public int? Connected;
        public long Candidates;
        public long Suppressed;
        public ObservationCounters Hooks;
        public RaidStartObservation Outcome;
        public RaidScheduleObservation Schedule;
    }
}
