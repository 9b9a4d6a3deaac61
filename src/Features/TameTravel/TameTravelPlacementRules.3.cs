/*
 * Pure numeric rules for choosing landing spots and testing escape routes, with no state of their
 * own. Candidate maps an index to a fixed sequence of points. The sequence starts with arcs around
 * the traveller and continues with a square spiral grid that alternates between the exit and the
 * traveller; CandidateCount gives its length for extents whose grid spacing divides LandingRadius
 * evenly. SupportedFootprint compares a height sample with the plane through the centre. HasEscape
 * fans out in eight directions over ground samples, drawing on a probe budget shared through `ref
 * probes`. EscapeDeferred tells the caller when a failure may only mean that budget ran out.
 */
using System;
using HeimKit.Core.World;
using UnityEngine;
using HeimKit.Features.TameTravel.Models;

namespace HeimKit.Features.TameTravel;

/// <summary>Pure static-placement escape safeguards.</summary>
internal static class TameTravelPlacementRules
{
    internal const int MaximumEscapeProbes=64;
    internal const int MaximumCandidatesPerPass=64;
    internal const int MaximumPushes=3;
    internal const float LandingRadius=48f;
    internal const float ContextRadius=56f;
    internal const float ObstaclePadding=0.75f;
    internal const float ArcStep=0.25f;
    internal const float SweepLimit=12f;
    internal static float GridSpacing(float extent)
    {
        // Clamps the extent to [2,3]: an extent of 1 gives 2 and an extent of 5 gives 3.
        return Math.Max(2f,Math.Min(3f,extent));
    }
    internal static float ArcStart(float extent)
    {
        return extent+1.55f;
    }
    internal static float ArcSpacing(float extent)
    {
        return Math.Max(ArcStep,extent*.5f);
    }
    internal static int Arcs(float extent)
    {
        // Counts the radii from ArcStart up to SweepLimit in 0.25 steps, with a minimum of 1. For
        // extent 2 the start is 3.55, (12-3.55)/0.25 = 33.8 floors to 33, and the result is 34
        // arcs. The 0.0001 absorbs rounding when the range is an exact multiple.
        return Math.Max(1,(int)Math.Floor((SweepLimit-ArcStart(extent))/ArcStep+0.0001)+1);
    }
    internal static int CandidateCount(float extent)
    {
        // Grid edge that covers LandingRadius. For extent 2 the spacing is 2, ceil(24) = 24 and
        // the edge is 49, giving 49*49 spiral points, doubled because even and odd indices use
        // different origins.
        int edge=2*(int)Math.Ceiling(LandingRadius/GridSpacing(extent))+1;
        return ArcCandidates(extent)+edge*edge*2;
    }
    internal static int ArcCandidates(float extent)
    {
        int count=0;
        for(int arc=0,arcs=Arcs(extent);arc<arcs;arc++) count+=ArcPoints(arc,arcs,extent);
        return count;
    }
    private static void Divisions(int arc,int arcs,float extent,out float radius,out int front,out int behind,out float extra,out bool full)
    {
        radius=ArcStart(extent)+arc*ArcStep;
        float spacing=ArcSpacing(extent);
        // Angle added behind each end of the front half circle. It grows linearly from 0 on the
        // first arc to π/2 on the last, so the last arc closes into a full circle.
        extra=arcs>1?(float)Math.PI*.5f*arc/(arcs-1):0f;
        // Number of intervals across the front semicircle, so that neighbouring points sit about
        // `spacing` apart along the arc.
        front=Math.Max(1,(int)Math.Ceiling(Math.PI*radius/spacing));
        behind=extra<=0f?0:(int)Math.Ceiling(extra*radius/spacing);
        // On the closed last arc, both behind sweeps end at ±π, which is the same point, so
        // ArcPoints drops one of them.
        full=arc==arcs-1&&arcs>1;
    }
    private static int ArcPoints(int arc,int arcs,float extent)
    {
        Divisions(arc,arcs,extent,out float _,out int front,out int behind,out float _,out bool full);return front+1+2*behind-(full?1:0);
    }
    internal static Vector3 Candidate(int index,float extent,Vector3 exit,Vector3 traveller,Vector3 forward)
    {
        // `forward` rotated 90° in the horizontal plane. Angle π/2 points along `side`, 0 along
        // `forward` and -π/2 opposite `side`.
        Vector3 side=new Vector3(forward.z,0f,-forward.x);
        for(int arc=0,arcs=Arcs(extent);arc<arcs;arc++)
        {
            Divisions(arc,arcs,extent,out float radius,out int front,out int behind,out float extra,out bool full);
            int count=ArcPoints(arc,arcs,extent);
            // Skips whole arcs until the index falls inside one.
            if(index>=count){index-=count;continue;}
            double angle=index<=front?Math.PI*.5-index*Math.PI/front
                :index<=front+behind?Math.PI*.5+(index-front)*extra/behind
                :-Math.PI*.5-(index-front-behind)*extra/behind;
            return traveller+(forward*(float)Math.Cos(angle)+side*(float)Math.Sin(angle))*radius;
        }
        // Even indices use the exit as origin and odd ones the traveller. Halving gives the spiral
        // position, and position 0 is the origin itself.
        Vector3 origin=index%2==0?exit:traveller;index/=2;if(index==0)return origin;
        // Smallest ring r with (2r+1)² > index. Index 8 gives ring 1 and index 9 gives ring 2,
        // because ring r starts at (2r-1)².
        int ring=(int)Math.Ceiling((Math.Sqrt(index+1D)-1D)/2D);
        int edge=2*ring;
        int offset=index-(2*ring-1)*(2*ring-1);
        int segment=offset/edge,step=offset%edge;
        // Walks the ring's square perimeter in four sides of 2r steps each. For ring 1, offset 0
        // gives (-1,-1) and offset 2 gives (1,-1).
        int x=segment switch{0=>-ring+step,1=>ring,2=>ring-step,_=>-ring};
        int z=segment switch{0=>-ring,1=>-ring+step,2=>ring,_=>ring-step};
        return origin+(side*x+forward*z)*GridSpacing(extent);
    }
    internal static bool SupportedFootprint(float centerHeight,float sampleHeight,Vector3 offset,Vector3 normal)
    {
        // Rejects surfaces with normal.y below 0.8 (steeper than about 36.9°) and non-finite
        // samples.
        if(normal.y<0.8f||!PlayerWorldScope.Finite(sampleHeight)) return false;
        // Height of the plane through the centre at this horizontal offset, obtained by solving
        // n·(p-c)=0 for y.
        float surface=centerHeight-(normal.x*offset.x+normal.z*offset.z)/normal.y;
        return Math.Abs(sampleHeight-surface)<=.5f;
    }
    /// <summary>
    /// True when probes had already been spent before this check and the budget is now used up.
    /// </summary>
    internal static bool EscapeDeferred(int probesBefore,int probesAfter)=>probesBefore>0&&!(probesAfter<MaximumEscapeProbes);
    internal static bool HasEscape(Vector3 start,Vector3 outward,float distance,Func<Vector3,Vector3?> ground,Func<Vector3,Vector3,bool> clear,ref int probes)
    {
        // Rejects non-finite inputs and distances outside [3,32].
        if(!PlayerWorldScope.Finite(start)||!PlayerWorldScope.Finite(outward)||!PlayerWorldScope.Finite(distance)||distance<3f||distance>32f) return false;
        outward.y=0f;
        if(outward.sqrMagnitude<.001f)return false;
        outward=outward.normalized;
        Vector3 side=new Vector3(outward.z,0f,-outward.x);
        // Each step covers at most 1 unit; a distance of 10.5 gives 11 steps of about 0.955.
        int steps=(int)Math.Ceiling(distance);
        // Tries eight directions 45° apart, starting with `outward`. The first direction that
        // fully succeeds returns true.
        for(int sector=0;sector<8;sector++)
        {
            double angle=sector*Math.PI/4;
            Vector3 direction=outward*(float)Math.Cos(angle)+side*(float)Math.Sin(angle);
            Vector3 previous=start;
            for(int step=1;step<=steps;step++)
            {
                // The budget of 64 counts across every call that shares the same `probes`
                // variable.
                if(probes>=MaximumEscapeProbes)return false;
                probes++;
                Vector3? next=ground(start+direction*(distance*step/steps));
                // A direction is abandoned at the first missing or non-finite ground sample,
                // blocked segment, or rise above 0.75 times the step length plus 0.05. For
                // distance 12 in 12 steps that limit is 0.8.
                if(!next.HasValue||!PlayerWorldScope.Finite(next.Value)||Math.Abs(next.Value.y-previous.y)>ObstaclePadding*distance/steps+.05f||!clear(previous,next.Value))break;
                previous=next.Value;
                if(step==steps)return true;
            }
        }
        return false;
    }
}
