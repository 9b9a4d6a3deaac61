/*
 * Decides whether a station may take items from a chest by checking enabled ward records near
 * either point. It refuses when any such ward belongs to another player who has not listed the
 * station's creator as permitted. A creator of 0 is always refused.
 */
using HeimKit.Core.Prefabs;
using System.Collections.Generic;
using UnityEngine;
namespace HeimKit.Features.StationSupply;

internal static class StationSupplyAccess
{
    /// <summary>
    /// The hashed keys for slots 0 to 127 are computed once, matching the cap on the permitted
    /// count.
    /// </summary>
    private static readonly int[] PermissionKeys=CreatePermissionKeys();
    private static int[] CreatePermissionKeys()
    {int[]keys=new int[128];for(int index=0;index<keys.Length;index++)keys[index]=("pu_id"+index).GetStableHashCode();return keys;}
    internal static bool Allowed(IReadOnlyList<ZDO> records,PrefabCatalog<float> wards,long creator,Vector3 station,Vector3 chest)
    {
        if(creator==0)return false;
        for(int index=0;index<records.Count;index++)
        {ZDO record=records[index];
            if(!record.IsValid()||!wards.TryGetValue(record.GetPrefab(),out float radius)||!record.GetBool(ZDOVars.s_enabled,false))continue;
            // Only horizontal distance counts, and the edge lies outside: with radius 10, dx=6 and
            // dz=8 give 100, which is not less than 100.
            if(!Inside(record.GetPosition(),station,radius)&&!Inside(record.GetPosition(),chest,radius))continue;
            if(record.GetLong(ZDOVars.s_creator,0)==creator)continue;
            int count=record.GetInt(ZDOVars.s_permitted,0);
            // A permitted count outside 0 to 128 refuses the move rather than reading out of
            // range.
            if(count<0||count>128)return false;
            bool trusted=false;
            for(int trustedIndex=0;trustedIndex<count;trustedIndex++)
                if(record.GetLong(PermissionKeys[trustedIndex],0)==creator){trusted=true;break;}
            if(!trusted)return false;
        }
        return true;
    }
    private static bool Inside(Vector3 position,Vector3 center,float radius)
    {float dx=position.x-center.x,dz=position.z-center.z;return dx*dx+dz*dz<radius*radius;}
}
