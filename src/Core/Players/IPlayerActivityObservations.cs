/*
 * Exposes timestamped snapshots of player activity views and whether those observations are
 * currently reliable.
 */
using System.Collections.Generic;
using HeimKit.Core.Players.Models;

namespace HeimKit.Core.Players;

public interface IPlayerActivityObservations
{
    bool Reliable { get; }
    IReadOnlyList<PlayerActivityView> Snapshot(float now);
}
