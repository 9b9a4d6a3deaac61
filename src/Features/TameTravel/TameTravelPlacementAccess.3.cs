/*
 * Decides whether a traveller can walk from its position to a landing point. It asks the game's
 * pathfinder for a route into the reused `_path` list, then checks that list with physics probes.
 * Validate follows the route segment by segment, adding up the distance walked and calling a
 * clearance callback on each segment. The runtime clearance callback, CanWalk, tests the two ends
 * and the sweep between them at two body heights against `_walls`. Warm asks for the same kind of
 * path but throws the points away.
 */
using System;
using System.Collections.Generic;
using HeimKit.Core.World;
using UnityEngine;
using HeimKit.Features.TameTravel.Models;

namespace HeimKit.Features.TameTravel;

/// <summary>Deterministic runtime reachability between arrival rim and exit.</summary>
internal sealed class TameTravelPlacementAccess
{
    /// <summary>
    /// Reused buffer that GetPath fills. Each call overwrites it, and Warm empties it afterwards.
    /// </summary>
    private readonly List<Vector3> _path = new List<Vector3>();
    /// <summary>
    /// Layers that count as obstacles for the clearance probes. Terrain and building pieces are
    /// included.
    /// </summary>
    private readonly int _walls = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");

    internal void Warm(Vector3 traveller,Vector3 exit)
    {
        if(Pathfinding.instance==null) return;
        // The path is requested and then discarded; only the request itself matters here.
        Pathfinding.instance.GetPath(traveller,exit,_path,Pathfinding.AgentType.HumanoidNoSwim,false,false,false);
        _path.Clear();
    }

    internal bool Reachable(Vector3 traveller,Vector3 landing,out string reason)
    {
        // The pathfinder being absent, GetPath failing and an empty result all return false with
        // this reason.
        reason="access_path_unready_or_blocked";
        if(Pathfinding.instance==null||!Pathfinding.instance.GetPath(traveller,landing,_path,Pathfinding.AgentType.HumanoidNoSwim,true,false,true)||_path.Count==0) return false;
        return Validate(traveller,landing,_path,CanWalk,out reason);
    }

    internal static bool Validate(Vector3 traveller,Vector3 landing,IReadOnlyList<Vector3> path,Func<Vector3,Vector3,bool> clear,out string reason)
    {
        reason="access_endpoint_snap";
        // The path's first and last points must each lie within Near's tolerance of the traveller
        // and the landing. Empty paths and paths longer than 128 points fail.
        if(path.Count==0||path.Count>128||!Near(path[0],traveller)||!Near(path[path.Count-1],landing))
        {
            reason="access_endpoint_snap";
            return false;
        }
        float travel=0f;
        Vector3 previous=traveller;
        // The loop runs one step past the path, with the landing as its final point, so the leg
        // from the last path point to the landing is measured and checked too.
        for(int index=0;index<=path.Count;index++)
        {
            Vector3 point=index<path.Count?path[index]:landing;
            if(!PlayerWorldScope.Finite(point))
            {
                reason="access_path_invalid";
                return false;
            }
            travel+=Vector3.Distance(previous,point);
            // Two limits apply to the running total. For example, if traveller and landing are 10
            // apart, the route may total at most 22. Any route is capped at LandingRadius*2 = 96.
            if(travel>Vector3.Distance(traveller,landing)+12f||travel>TameTravelPlacementRules.LandingRadius*2f)
            {
                reason="access_route_detour";
                return false;
            }
            // Segments shorter than 0.01 skip the clearance callback, so repeated points pass.
            // This also keeps Blocked from seeing a zero direction.
            if((point-previous).sqrMagnitude>0.0001f&&!clear(previous,point))
            {
                reason="access_wall_collision";
                return false;
            }
            previous=point;
        }
        reason="accessible";
        return true;
    }

    private bool CanWalk(Vector3 start,Vector3 end)
    {
        // Walkable only if neither end is occupied at 0.8 or 1.5 above the ground and a sweep at
        // each of those heights hits nothing.
        return !Occupied(start)&&!Occupied(end)&&!Blocked(start,end-start,.8f)&&!Blocked(start,end-start,1.5f);
    }
    private bool Occupied(Vector3 point)
    {
        // Two spheres of radius 0.2 stand in for a body at knee and head height. Triggers are
        // ignored.
        return Physics.CheckSphere(point+Vector3.up*0.8f,0.2f,_walls,QueryTriggerInteraction.Ignore)
            || Physics.CheckSphere(point+Vector3.up*1.5f,0.2f,_walls,QueryTriggerInteraction.Ignore);
    }
    private bool Blocked(Vector3 start,Vector3 delta,float height)
    {
        return Physics.SphereCast(start+Vector3.up*height,0.2f,delta.normalized,out _,delta.magnitude,_walls,QueryTriggerInteraction.Ignore);
    }
    private static bool Near(Vector3 point,Vector3 target)
    {
        Vector3 delta=point-target;
        // Within 1 horizontally (a circle, compared squared) and within 1 vertically, which makes
        // a cylinder around the target.
        return new Vector2(delta.x,delta.z).sqrMagnitude<=1f&&Mathf.Abs(delta.y)<=1f;
    }
}
