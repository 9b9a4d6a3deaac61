/*
 * Registers the fixed set of gameplay features with a ModuleHost. Each entry is a factory lambda
 * plus a name string and a true flag, so the host decides when a feature object is actually built.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using HeimKit.Core.Players;

namespace HeimKit.Core.Scheduling
{
    /// <summary>Product-family registration without coupling the scheduler to a catalog.</summary>
    internal static class GameplayModules
    {
        internal static void Register(ModuleHost host,ConfigFile config,ManualLogSource logger,PlayerServices players)
        {
            // Every lambda captures the same config, logger and player services. A feature is
            // therefore constructed from these shared instances only when the host invokes its
            // factory, and the string is the name handed to the host with it.
            host.Register(()=>new Features.InfiniteTorches.InfiniteTorches(config,logger,players),"InfiniteTorches",true);
            host.Register(()=>new Features.WeatherGuard.WeatherGuard(config,logger,players),"WeatherGuard",true);
            host.Register(()=>new Features.AFKNightWatch.AFKNightWatch(config,logger,players),"AFKNightWatch",true);
            host.Register(()=>new Features.AFKRaidWatch.AFKRaidWatch(config,logger,players),"AFKRaidWatch",true);
            host.Register(()=>new Features.SharedMap.SharedMap(config,logger,players),"SharedMap",true);
            host.Register(()=>new Features.DoorKeeper.DoorKeeper(config,logger,players),"DoorKeeper",true);
            host.Register(()=>new Features.ForestRenewal.ForestRenewal(config,logger,players),"ForestRenewal",true);
            host.Register(()=>new Features.SeaSalvage.SeaSalvage(config,logger,players),"SeaSalvage",true);
            host.Register(()=>new Features.TameTravel.TameTravel(config,logger,players),"TameTravel",true);
            host.Register(()=>new Features.HeimMender.HeimMender(config,logger,players),"HeimMender",true);
            host.Register(()=>new Features.StationSupply.StationSupply(config,logger,players),"StationSupply",true);
            host.Register(()=>new Features.HeimDefender.HeimDefender(config,logger,players),"HeimDefender",true);
            host.Register(()=>new Features.TameControls.TameControls(config,logger,players),"TameControls",true);
        }
    }
}
