/*
 * Mutable HeimMender records: RepairObservation holds a piece's identity, position, health and
 * timing values, and RepairRequest records when a repair request was sent.
 */
using UnityEngine;

namespace HeimKit.Features.HeimMender.Models
{
    internal sealed class RepairObservation
    {
        public ZDO Record;
        public ZDOID Identity;
        public Vector3 Position;
        public float Health;
        public float Maximum;
        public float Seen;
        public float Damaged;
        public float Share;
    }

    internal sealed class RepairRequest
    {
        public ZDO Record;
        public float Sent;
        public float Maximum;
    }
}
