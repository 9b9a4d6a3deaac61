/*
 * Replaces a renewal stump with a new prefab instance, retaining object authority over the stump
 * while it is destroyed.
 */
using System;
using HeimKit.Core.Ownership;
using HeimKit.Core.Players;
using HeimKit.Core.World;
using BepInEx.Logging;
using UnityEngine;
namespace HeimKit.Features.ForestRenewal;
internal sealed class ForestRenewalReplacement:IDisposable
{
	private readonly ObjectAuthority _authority;
	public ForestRenewalReplacement(Action<Exception>failed,ManualLogSource log,IPlayerPresence presence)
	{_authority=new ObjectAuthority(failed,log,presence,false);}
	/// <summary>
	/// Throws before creating anything if the id no longer maps to the same valid stump, or if the
	/// stump is still present after the DestroyZDO call. A null stump skips removal. Authority is
	/// released even when a step throws.
	/// </summary>
	public void Place(ZDO stump,GameObject prefab,Vector3 point,long ticks){var old=stump!=null?stump.m_uid:ZDOID.None;if(stump!=null)_authority.Retain(stump);try{if(stump!=null){if(ZDOMan.instance.GetZDO(old)!=stump||!stump.IsValid())throw new InvalidOperationException("Renewal stump changed during replacement.");var package=new ZPackage();package.Write(1);package.Write(old);ZRoutedRpc.instance.InvokeRoutedRPC(0L,"DestroyZDO",new object[]{package});if(ZDOMan.instance.GetZDO(old)!=null)throw new InvalidOperationException("Renewal stump removal was not confirmed.");}var created=NativeWorldObject.Create(prefab,point,Quaternion.identity);created.Set(ZDOVars.s_plantTime,ticks);created.SetOwner(0L);ZDOMan.instance.ForceSendZDO(created.m_uid);}finally{if(!old.IsNone())_authority.Release(old);}}
	public void Dispose(){_authority.Dispose();}
}
