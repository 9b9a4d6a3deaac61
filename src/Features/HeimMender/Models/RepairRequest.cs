/*
 * One sent owner repair request, with its send time and maximum health.
 */
namespace HeimKit.Features.HeimMender.Models;

internal sealed class RepairRequest {
    public ZDO Record;
    public float Sent;
    public float Maximum;
}
