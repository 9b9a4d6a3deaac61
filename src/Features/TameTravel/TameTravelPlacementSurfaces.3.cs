/*
 * Finds the standing height and normal at a horizontal point. It starts from heightmap terrain and
 * rejects lava. It then casts a ray down through "piece" colliders just above the terrain and, if
 * the highest flat hit is a low structural slab, uses that surface instead. The result is then
 * classified as slope, water or supported. Unsupported is reset on each Probe and describes the
 * piece that was rejected, if any.
 */
using HeimKit.Core.World;
using UnityEngine;
using HeimKit.Features.TameTravel.Models;

namespace HeimKit.Features.TameTravel;

/// <summary>Idempotently probes the native ground biome and low player-construction floors.</summary>
internal sealed class TameTravelPlacementSurfaces
{
    internal const float MaximumSlabThickness=1.25f;
    public string Unsupported{get;private set;}
    /// <summary>
    /// Fixed buffer shared by every Probe call. A full buffer is treated as failure because further
    /// hits may have been cut off.
    /// </summary>
    private readonly RaycastHit[] _hits=new RaycastHit[32];
    private readonly int _pieces=LayerMask.GetMask("piece");
    internal bool Probe(Vector3 point,out float height,out Vector3 normal,out string reason)
    {
        normal=Vector3.up;
        reason="terrain_missing";
        Unsupported=null;
        if(!Heightmap.GetHeight(point,out height)) return false;
        Vector3 ground=new Vector3(point.x,height,point.z);
        // Supplies the terrain normal and the heightmap. Without a heightmap the probe fails as
        // `terrain_missing`.
        ZoneSystem.instance.GetGroundData(ref ground,out normal,out Heightmap.Biome _,out Heightmap.BiomeArea _,out Heightmap heightmap);
        if(heightmap==null) return false;
        if(heightmap.GetLava(ground)>0f)
        {
            reason="lava";
            return false;
        }
        float terrain=height;
        // The ray starts 3.5 above the terrain (1.25+2.25) and runs 3.6, so it ends 0.1 below the
        // terrain.
        int found=Physics.RaycastNonAlloc(new Vector3(point.x,terrain+MaximumSlabThickness+2.25f,point.z),
            Vector3.down,_hits,MaximumSlabThickness+2.35f,_pieces,QueryTriggerInteraction.Ignore);
        if(found==_hits.Length)
        {
            reason="surface_probe_capacity";
            return false;
        }
        int chosen=-1;
        for(int i=0;i<found;i++)
        {
            // Ignores hits at or below the terrain and hits with normal.y below 0.8, then keeps
            // the highest of the rest.
            if(_hits[i].point.y<=terrain||_hits[i].normal.y<0.8f) continue;
            if(chosen<0||_hits[i].point.y>_hits[chosen].point.y) chosen=i;
        }
        if(chosen>=0)
        {
            RaycastHit hit=_hits[chosen];
            Piece piece=hit.collider.GetComponentInParent<Piece>();
            WearNTear structure=piece==null?null:piece.GetComponent<WearNTear>();
            string rejection=SurfaceRejection(piece!=null,piece!=null?piece.m_comfort:0,structure!=null,structure!=null&&structure.m_staticPosition,
                structure!=null&&structure.m_supports,hit.collider.bounds.size,hit.point.y-terrain);
            // Clears the filled entries once the chosen hit has been copied out.
            for(int i=0;i<found;i++) _hits[i]=default;
            if(rejection!=null)
            {
                // Stored as "name:rejection". The prefab name is used when a Piece exists;
                // otherwise the collider name is used.
                Unsupported=(piece!=null?Utils.GetPrefabName(piece.gameObject):hit.collider.name)+":"+rejection;
                reason="unsupported_surface";
                return false;
            }
            height=hit.point.y;
            normal=hit.normal;
        }
        // Applies to the terrain or the chosen slab. Water means the surface is no more than 0.5
        // above the water level.
        reason=normal.y<0.8f?"slope":height<=ZoneSystem.instance.m_waterLevel+0.5f?"water":"supported";
        return reason=="supported";
    }
    internal static bool LowSlab(Vector3 size,float aboveTerrain)
    {
        return SlabRejection(size,aboveTerrain)==null;
    }
    internal static string SurfaceRejection(bool piece,int comfort,bool structural,bool isStatic,bool supports,Vector3 size,float aboveTerrain)
    {
        // Checks run in order and the first failure is returned. A piece that passes all of them
        // falls through to the slab size checks.
        if(!piece){return "not_a_piece";}if(comfort!=0){return "furniture";}if(!structural){return "not_structural";}if(!isStatic){return "not_static";}if(!supports){return "not_supporting";}return SlabRejection(size,aboveTerrain);
    }
    internal static string SlabRejection(Vector3 size,float aboveTerrain)
    {
        // The surface must sit 0 to 3 above the terrain. The world bounds must be at most 1.25
        // tall and at least 0.5 wide on x and z.
        if(aboveTerrain<0f||aboveTerrain>3f)return "raised_construction";
        if(size.y<=0f||size.y>MaximumSlabThickness)return "too_thick";
        if(size.x<.5f||size.z<.5f)return "too_narrow";
        return null;
    }
}
