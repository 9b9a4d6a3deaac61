/*
 * Holds a salvage candidate's record, identity, position, revision, owner and byte payloads.
 */
using UnityEngine;

namespace HeimKit.Features.SeaSalvage.Models;

internal sealed class SalvageSource
{
    public ZDO Record;
    public ZDOID Identity;
    public Vector3 Position;
    public uint Revision;
    public long Owner;
    public byte[] Original;
    public byte[] Empty;
}
