/*
 * Creates a new persistent world record (ZDO) for a prefab at a given position and rotation. It
 * copies the prefab's network-view persistence, type and distance flags and, when that view syncs
 * its initial scale, the prefab's local scale. A prefab without a persistent ZNetView, or a
 * non-finite position, throws before any record is created.
 */
using System;
using HeimKit.Core.Native;
using HeimKit.Core.Prefabs;
using UnityEngine;

namespace HeimKit.Core.World
{
    internal static class NativeWorldObject
    {
        public static ZDO Create(
            GameObject prefab,
            Vector3 position,
            Quaternion rotation
        )
        {
            ZNetView component = PrefabRegistry.Component<ZNetView>(prefab);

            if (
                component == null
                || !component.m_persistent
                || !PlayerWorldScope.Finite(position)
            )
            {
                throw new InvalidOperationException(
                    "Invalid persistent native prefab."
                );
            }

            // The stable hash of the prefab name is used both to create the record and as its
            // prefab id, so both always agree.
            ZDO zDO = ZDOMan.instance.CreateNewZDO(
                position,
                prefab.name.GetStableHashCode()
            );

            zDO.Persistent = component.m_persistent;
            zDO.Type = component.m_type;
            zDO.Distant = component.m_distant;
            zDO.SetPrefab(prefab.name.GetStableHashCode());
            zDO.SetRotation(rotation);

            if (component.m_syncInitialScale)
            {
                zDO.Set(ZDOVars.s_scaleHash, prefab.transform.localScale);
            }

            return zDO;
        }
    }
}
