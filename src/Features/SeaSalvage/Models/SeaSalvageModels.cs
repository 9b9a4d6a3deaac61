/*
 * Plain mutable records: a salvage source with its record, identity, position, revision, owner and
 * two payloads, and a timed settling observation.
 */
namespace HeimKit.Features.SeaSalvage.Models;

using UnityEngine;

internal sealed class SalvageSource
{
    public ZDO Record = null!;
    public ZDOID Identity;
    public Vector3 Position;
    public uint Revision;
    public long Owner;
    public byte[] Original = null!;
    public byte[] Empty = null!;
}

internal sealed class SettlingObservation
{
    public long Owner;
    public uint Revision;
    public Vector3 Position;
    public float Since;
    public float Seen;
}
