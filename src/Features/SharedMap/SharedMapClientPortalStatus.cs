/*
 * Marks portal pins on the minimap whose world portal has no partner connection, giving them a
 * label with an " (Unconnected)" suffix. Callers refresh the tracked pins with BeginIndex, then
 * Index for each pin, then EndIndex, which drops pins that were not indexed again. Tick sweeps the
 * entries in small batches, finds each pin's portal object by position and identity, and reads its
 * portal connection. Display returns that status for a pin and applies the label to its name text.
 * Reset undoes every label change when a pin is dropped, becomes excluded, or the feature is
 * disabled.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using HeimKit.Core.Native;
using TMPro;
using UnityEngine;

namespace HeimKit.Features.SharedMap
{
    // The cursor advances at up to four portals per quarter second and
    // restarts every two seconds.
    internal sealed class SharedMapClientPortalStatus
    {
        private const string Suffix = " (Unconnected)";
        private const float PublicationReach = 4.1f;
        /// <summary>
        /// Pin owner id that Tick treats as already showing the disconnected state.
        /// </summary>
        private const long DisconnectedOwner = SharedMapTableData.UnconnectedPortalOwner;
        /// <summary>
        /// Set by Redraw after any label or status change.
        /// </summary>
        private static readonly AccessTools.FieldRef<Minimap, bool> RefreshPins = NativeAccess.Field<Minimap, bool>("m_pinUpdateRequired");
        /// <summary>
        /// Keyed by pin object. _order holds the same entries in sweep order for _cursor.
        /// </summary>
        private readonly Dictionary<Minimap.PinData, Entry> _entries = new Dictionary<Minimap.PinData, Entry>();
        private readonly List<Entry> _order = new List<Entry>();
        private int _cursor;
        private float _next;
        private bool _enabled;

        internal static bool IsPortal(Minimap.PinData pin)
        {
            // A portal pin is an Icon4 pin whose canonical owner is the shared owner
            // long.MinValue.
            return pin.m_type == Minimap.PinType.Icon4 && SharedMapTableData.CanonicalOwner(pin.m_ownerID) == SharedMapTableData.PortalOwner;
        }

        internal void BeginIndex()
        {
            foreach (Entry entry in _order) entry.Indexed = false;
        }

        internal void Index(string key, Minimap.PinData pin)
        {
            // Multi-portal group pins are not tracked.
            if (!IsPortal(pin) || pin.m_name.StartsWith("Multi Portals (", StringComparison.Ordinal)) return;
            if (!_entries.TryGetValue(pin, out Entry entry))
            {
                entry = new Entry(key, pin);
                _entries.Add(pin, entry);
                _order.Add(entry);
            }
            // A pin indexed under a new key stays unmarked. EndIndex then drops it, and a later
            // Index recreates it with that key.
            entry.Indexed = entry.Key == key;
        }

        internal void EndIndex()
        {
            // Dropped entries restore their label before removal.
            _order.RemoveAll(entry =>
            {
                if (entry.Indexed) return false;
                Reset(entry); _entries.Remove(entry.Pin); return true;
            });
            if (_cursor >= _order.Count) _cursor = 0;
        }

        internal void Tick(
            float now,
            bool enabled,
            Dictionary<string, string> aliases,
            HashSet<string> groups,
            HashSet<string> exclusions,
            Action<string, string> trace)
        {
            if (!enabled)
            {
                // Labels are restored once, on the transition to disabled.
                if (_enabled) Clear();
                _enabled = false;
                return;
            }
            _enabled = true;
            if (now < _next || _order.Count == 0) return;
            _next = now + .25f;
            // Example: with 10 entries, ticks a quarter second apart handle 4, 4, then 2. The
            // cursor then reaches the end, wraps to 0, and the next sweep waits 2 seconds.
            for (int count = 0; count < 4 && _cursor < _order.Count; count++)
            {
                Entry entry = _order[_cursor++];
                // Pins that the host policy aliases, anchors or excludes lose any status.
                if (!IsPortal(entry.Pin) || aliases.ContainsKey(entry.Key) || groups.Contains(entry.Key) || exclusions.Contains(entry.Key))
                {
                    Reset(entry); continue;
                }
                ZDO source = Find(entry);
                // Without a unique source the status is kept and retried on the next sweep.
                if (source == null) continue;
                ZDOID connection = source.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
                bool disconnected = connection.IsNone();
                // Before the first result, the previous state is inferred from the pin's owner id.
                bool previous = entry.Disconnected ?? entry.Pin.m_ownerID == DisconnectedOwner;
                if (entry.Disconnected == disconnected) continue;
                Reset(entry);
                entry.Disconnected = disconnected;
                // The label is rewritten only when the owner id does not already show the state.
                // The suffix is added when disconnected and stripped when connected.
                if (disconnected != (entry.Pin.m_ownerID == DisconnectedOwner))
                {
                    string name = entry.Pin.m_name;
                    if (disconnected) name += Suffix;
                    else if (name.EndsWith(Suffix, StringComparison.Ordinal)) name = name.Substring(0, name.Length - Suffix.Length);
                    entry.Label = Localization.instance.Localize(name);
                }
                // Redraw and trace happen only when the state differs from the previous one.
                if (previous != disconnected)
                {
                    Redraw();
                    trace("portal_status", $"id={entry.Key} portal={source.m_uid} disconnected={disconnected} position={source.GetPosition()}");
                }
            }
            if (_cursor == _order.Count) { _cursor = 0; _next = now + 2f; }
        }

        /// <summary>
        /// Scans every zone touched by a square of half-width PublicationReach around the pin. It
        /// returns the one portal that has a creator, sits at exactly the pin's height within that
        /// square, and has an identity key equal to the entry key. It returns null when none or
        /// several match, or when any zone holds over 256 portals.
        /// </summary>
        private static ZDO Find(Entry entry)
        {
            Vector3 center = entry.Pin.m_pos;
            Vector3 offset = new Vector3(PublicationReach, 0f, PublicationReach);
            Vector2s first = ZoneSystem.GetZone(center - offset), last = ZoneSystem.GetZone(center + offset);
            ZDO match = null;
            for (int x = first.x; x <= last.x; x++)
            for (int y = first.y; y <= last.y; y++)
            {
                IReadOnlyList<ZDO> sector = HeimKit.Core.World.WorldObjectProvider.BorrowPortalSector(ZDOMan.instance, new Vector2s(x, y));
                if (sector == null) continue;
                // A dense field can yield hundreds of portals around the pin;
                // reject it wholesale before matching each source.
                if (sector.Count > 256) return null;
                for (int index = 0; index < sector.Count; index++)
                {
                    ZDO zdo = sector[index];
                    // Portals without a creator are skipped.
                    if (zdo == null || !zdo.IsValid() || zdo.GetLong(ZDOVars.s_creator, 0L) == 0L) continue;
                    Vector3 zdoPosition = zdo.GetPosition();
                    if (zdoPosition.y != center.y || Mathf.Abs(zdoPosition.x - center.x) > PublicationReach ||
                        Mathf.Abs(zdoPosition.z - center.z) > PublicationReach) continue;
                    int prefab = zdo.GetPrefab();
                    // Prefab starts at 0 and Source at the zero vector, so the first candidate is
                    // always verified.
                    if (prefab != entry.Prefab || !zdoPosition.Equals(entry.Source))
                    {
                        // The identity is recomputed only when the source changed.
                        string identity = SharedMapPortalIdentity.Create(prefab, zdoPosition.x, zdoPosition.y, zdoPosition.z);
                        if (SharedMapPinState.MarkerKey(SharedMapTableData.PortalOwner, identity) != entry.Key) continue;
                        entry.Prefab = prefab; entry.Source = zdoPosition;
                    }
                    if (match != null && match.m_uid != zdo.m_uid) return null;
                    match = zdo;
                }
            }
            return match;
        }

        internal bool? Display(Minimap.PinData pin)
        {
            // Null when disabled or the pin is untracked. Otherwise it returns Disconnected, which
            // stays null until a sweep resolves the pin.
            if (!_enabled || !_entries.TryGetValue(pin, out Entry entry)) return null;
            TMP_Text text = pin.m_NamePinData?.PinNameText;
            if (entry.Label != null && text != null && text.text != entry.Label) text.text = entry.Label;
            return entry.Disconnected;
        }

        private static void Redraw()
        {
            if (Minimap.instance != null) RefreshPins(Minimap.instance) = true;
        }

        private static void Reset(Entry entry)
        {
            if (entry.Label != null)
            {
                TMP_Text text = entry.Pin.m_NamePinData?.PinNameText;
                // Text is restored only if it still shows this label, so a name changed meanwhile
                // is kept.
                if (text != null && text.text == entry.Label) text.text = Localization.instance.Localize(entry.Pin.m_name);
                Redraw();
            }
            entry.Label = null;
            entry.Disconnected = null;
        }

        internal void Clear()
        {
            foreach (Entry entry in _order) Reset(entry);
        }

        private sealed class Entry
        {
            internal readonly string Key;
            internal readonly Minimap.PinData Pin;
            internal bool Indexed;
            internal bool? Disconnected;
            internal string Label;
            internal int Prefab;
            internal Vector3 Source;
            internal Entry(string key, Minimap.PinData pin) { Key = key; Pin = pin; }
        }
    }
}
