/*
 * Prefixes ZDO.SetOwner through one Harmony patch shared by every live registration, installed
 * with the first and removed with the last.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using HeimKit.Core.Native;

namespace HeimKit.Core.Ownership
{
    /// <summary>Seeds the data revision on the first server-side handoff of an eligible object.</summary>
    internal sealed class InitialStaticRevision : IDisposable
    {
        private static readonly Harmony Hook = new Harmony("heimkit.static_objects.initial_owner");
        private static readonly List<InitialStaticRevision> Registrations = new List<InitialStaticRevision>();
        private readonly Func<ZDO, bool> _eligible;
        internal InitialStaticRevision(Func<ZDO, bool> eligible)
        {
            _eligible = eligible;
            if (Registrations.Count == 0)
                Hook.Patch(NativeAccess.Target(typeof(ZDO), nameof(ZDO.SetOwner), typeof(long)),
                    prefix: new HarmonyMethod(typeof(InitialStaticRevision), nameof(PrepareFirstHandoff)));
            Registrations.Add(this);
        }
        /// <summary>
        /// Acts only on the server, for a non-zero new owner of an object that has no owner and
        /// both revisions at zero; the first registration that finds the object eligible sets
        /// DataRevision to 1 and ends the search.
        /// </summary>
        private static void PrepareFirstHandoff(ZDO __instance, long uid)
        {
            if (uid == 0 || __instance.DataRevision != 0 || __instance.OwnerRevision != 0 || __instance.GetOwner() != 0 ||
                ZNet.instance == null || !ZNet.instance.IsServer()) { return; }
            foreach (InitialStaticRevision registration in Registrations)
                if (registration._eligible(__instance)) { __instance.DataRevision = 1; return; }
        }
        public void Dispose() { if (Registrations.Remove(this) && Registrations.Count == 0) { Hook.UnpatchSelf(); } }
    }
}
