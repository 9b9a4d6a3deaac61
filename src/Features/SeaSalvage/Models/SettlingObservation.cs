/*
 * Tracks owner, revision, position and two float times for a settling check.
 */
using UnityEngine;

namespace HeimKit.Features.SeaSalvage.Models;

internal sealed class SettlingObservation
{
    public long Owner;
    public uint Revision;
    public Vector3 Position;
    public float Since;
    public float Seen;
}
