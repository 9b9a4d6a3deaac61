using System.Collections.Generic; using UnityEngine;
namespace HeimKit.Features.HeimMender.Models; internal sealed class RepairObservation{public ZDO? Record;public ZDOID Identity;public Vector3 Position;public float Health,Maximum,Seen,Damaged;} internal sealed class RepairRequest{public ZDO? Record;public float Sent,Maximum;}
