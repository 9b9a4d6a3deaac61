/*
 * Builds traversal offers for summons. An offer comes from either a linked portal pair the actor
 * crossed or a dungeon Teleport whose exit lies across the interior boundary. Each offer stores
 * the entry point, exit point and exit rotation, plus a Valid closure that rechecks that none of
 * the captured state has changed. Find yields an offer only when exactly one candidate applies
 * near the actor. It flags loading when a dungeon proxy has not yet instantiated its doorways.
 */
using System;
using HeimKit.Core.World;
using UnityEngine;

namespace HeimKit.Features.TameTravel;

/// <summary>One validated linked-portal or native dungeon-doorway traversal offer.</summary>
internal sealed class TameTravelSummonGate
{
   internal readonly Vector3 Source, Exit;
   internal readonly Quaternion Rotation;
   /// <summary>
   /// Must be called before the offer is used; it compares live state with the captured values and
   /// fails once any of them drift.
   /// </summary>
   internal readonly Func<bool> Valid;
   internal int LocationHash { get; private set; }
   internal Teleport? Doorway { get; private set; }
   internal TameTravelSummonGate(Vector3 source, Vector3 exit, Quaternion rotation, Func<bool> valid)
   { Source = source; Exit = exit; Rotation = rotation; Valid = valid; }
   internal static TameTravelSummonGate? Dungeon(Teleport source, Vector3 player, float range, Func<bool>? retain = null, int locationHash = 0)
   {
      Teleport? target = source.m_targetPoint; Vector3 start = source.transform.position;
      // Rejects inactive or unlinked doorways and those beyond range of the player, comparing
      // squared distances.
      if (!source.isActiveAndEnabled || target == null || (start - player).sqrMagnitude > range * range) return null;
      // Example: a target at (10, 0, 0) facing +z with up +y gives an exit at (10, -1, 1).
      Vector3 exit = target.transform.position + target.transform.forward - target.transform.up;
      // The player must be on the entrance's side, and the exit must be on the opposite side of
      // the interior boundary.
      if (Character.InInterior(player) != Character.InInterior(start) || Character.InInterior(start) == Character.InInterior(exit)) return null;
      Quaternion rotation = target.transform.rotation;
      if (locationHash == 0)
      {
         // Prefers the location value stored on the proxy's record and falls back to the stable
         // hash of the enclosing Location prefab name.
         locationHash = source.GetComponentInParent<LocationProxy>()?.GetComponent<ZNetView>()?.GetZDO()?.GetInt(ZDOVars.s_location, 0) ?? 0;
         if (locationHash == 0) { Location? location = source.GetComponentInParent<Location>(); if (location != null) locationHash = Utils.GetPrefabName(location.gameObject).GetStableHashCode(); }
      }
      return new TameTravelSummonGate(start, exit, rotation, () =>
         (retain == null || retain()) && source != null && source.isActiveAndEnabled && target != null && source.m_targetPoint == target
         && source.transform.position == start && target.transform.position + target.transform.forward - target.transform.up == exit
         && Quaternion.Angle(target.transform.rotation, rotation) < .01f) { Doorway = source, LocationHash = locationHash };
   }
   internal static TameTravelSummonGate? Find(CandidateView nearby, ZDO actor, Vector3 point, Vector3 previous, TerrainContext context, float now, out bool loading)
   {
      loading = false; TameTravelSummonGate? chosen = null;
      GameObject dungeon = ZoneSystem.instance.m_locationProxyPrefab;
      foreach (ZDO zdo in nearby)
      {
         Vector3 from = zdo.GetPosition();
         // Only records within 4 m of the actor's new position are considered, compared as squared
         // distance 16.
         if ((from - point).sqrMagnitude <= 4f * 4f)
         {
            TeleportWorld? portal = TameTravelRules.Portal(zdo);
            if (portal != null && TameTravelRules.Crossed(zdo, actor, previous, point)
               && TameTravelController.PortalPairRejection(zdo, out ZDO? destination) == null && destination != null)
            {
               // A second qualifying candidate makes the choice ambiguous, so no offer is
               // returned.
               if (chosen != null) return null;
               ZDOID sourceId = zdo.m_uid, targetId = destination.m_uid; Quaternion rotation = destination.GetRotation(); Vector3 end = destination.GetPosition(); string tag = zdo.GetString(ZDOVars.s_tag, "");
               // Example: a destination at the origin with identity rotation and exit distance 2
               // gives an exit at (0, 1, 2).
               chosen = new TameTravelSummonGate(from, end + rotation * Vector3.forward * portal.m_exitDistance + Vector3.up, rotation,
                  () => ZDOMan.instance.GetZDO(sourceId) == zdo && TameTravelRules.Portal(zdo) != null && zdo.GetPosition() == from
                     && zdo.GetString(ZDOVars.s_tag, "") == tag && TameTravelController.PortalPairRejection(zdo, out ZDO? current) == null
                     && current != null && current.m_uid == targetId && current.GetPosition() == end && Quaternion.Angle(current.GetRotation(), rotation) < .01f);
            }
         }
         if (dungeon == null || zdo.GetPrefab() != dungeon.name.GetStableHashCode() || !context.Include(zdo, now)) continue;
         ZNetView? instance = ZNetScene.instance.FindInstance(zdo);
         // A missing instance, or one with neither doorways nor a Location yet, sets loading so
         // the caller can tell the scan was incomplete.
         if (instance == null) { loading = true; continue; }
         Teleport[] entrances = instance.GetComponentsInChildren<Teleport>();
         if (entrances.Length == 0 && instance.GetComponentInChildren<Location>() == null) loading = true;
         foreach (Teleport entrance in entrances)
         {
            // The actor's position stands in as the player with a 4 m range. The retain closure
            // keeps the offer valid only while the proxy record exists and the context still
            // includes it.
            TameTravelSummonGate? next = Dungeon(entrance, point, 4f, () => zdo.IsValid() && context.Include(zdo, Time.unscaledTime), zdo.GetInt(ZDOVars.s_location, 0));
            if (next == null) continue;
            if (chosen != null) return null; chosen = next;
         }
      }
      return chosen;
   }
}
