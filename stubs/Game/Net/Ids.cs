// Stand-in for the game's small network value types: ZDOID, Vector2s and SimulationDistance.
// ZDOID is the id of a world record, Vector2s a sector (zone) coordinate, SimulationDistance
// the near and distant area sizes in sectors.
using System;

/// <summary>A world record id: the session id of the peer that made it and a running number.</summary>
public readonly partial struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0U);

    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }

    public long UserID { get; }
    public uint ID { get; }

    public bool IsNone() => UserID == 0L && ID == 0U;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)(ID * 2654435761U);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

/// <summary>A sector (zone) coordinate.</summary>
public partial struct Vector2s : IEquatable<Vector2s>
{
    public int x;
    public int y;
    public Vector2s(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2s other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2s other && Equals(other);
    public override int GetHashCode() => x * 73856093 ^ y * 19349663;
    public static bool operator ==(Vector2s a, Vector2s b) => a.Equals(b);
    public static bool operator !=(Vector2s a, Vector2s b) => !a.Equals(b);
    public override string ToString() => "(" + x + ", " + y + ")";
}

/// <summary>
/// How far around a reference sector objects are simulated: every object within
/// <see cref="NearSimulationDistance"/> sectors, and distant objects out to
/// <see cref="TotalSimulationDistance"/> (near plus the distant ring). A classic distance uses square
/// rings; otherwise sectors count when their centres are within the radius (see
/// <see cref="ZDOMan.SectorsWithinRadius"/>).
/// </summary>
public readonly partial struct SimulationDistance : IEquatable<SimulationDistance>
{
    public SimulationDistance(int nearSimulationDistance, int distantSimulationDistance, bool isClassic = false)
    {
        NearSimulationDistance = Math.Max(0, nearSimulationDistance);
        TotalSimulationDistance = NearSimulationDistance + Math.Max(0, distantSimulationDistance);
        IsClassic = isClassic;
    }

    public int NearSimulationDistance { get; }
    public int TotalSimulationDistance { get; }
    public int DistantSimulationDistance => TotalSimulationDistance - NearSimulationDistance;
    public bool IsClassic { get; }

    public bool Equals(SimulationDistance other) => NearSimulationDistance == other.NearSimulationDistance && TotalSimulationDistance == other.TotalSimulationDistance && IsClassic == other.IsClassic;
    public override bool Equals(object obj) => obj is SimulationDistance other && Equals(other);
    public override int GetHashCode() => NearSimulationDistance * 397 ^ TotalSimulationDistance * 17 ^ (IsClassic ? 1 : 0);
    public override string ToString() => $"near {NearSimulationDistance}, total {TotalSimulationDistance}{(IsClassic ? ", classic" : "")}";
}
