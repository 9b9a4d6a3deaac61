/*
 * Turns a prefab from the registry into a small description of a persistent world resource, then
 * reads live ZDO state against that description. Read checks the prefab's components and drop
 * table, and returns null for anything that does not qualify. For prefabs that pass, it records a
 * section count and a base health. The instance members use those values to turn a ZDO into mining
 * progress, depletion, sap percentage or skull world bounds. A resource that is replaced when
 * destroyed calls Read once on its successor to borrow the successor's section count.
 */
using System;
using System.Linq;
using HeimKit.Core.Prefabs;
using HeimKit.Features.SharedMap.Models;
using UnityEngine;

namespace HeimKit.Features.SharedMap;

internal sealed class SharedMapResourcePrefab
{
    private Bounds? _skullBounds;
    private Vector3 _defaultScale;

    public string Name { get; }
    public ResourceKind Kind { get; }
    public int Hash { get; }
    public bool ReplacesWithMining { get; }
    private readonly int _sections;
    private readonly int[] _healthKeys;
    private readonly bool _mineRock;
    private readonly bool _mineRock5;
    private readonly float _health;
    private readonly float _rootMaximum;

    private SharedMapResourcePrefab(
        string name,
        ResourceKind kind,
        bool replacement,
        int sections,
        bool mineRock,
        bool mineRock5,
        float health,
        float rootMaximum = 0
    )
    {
        Name = name;
        Kind = kind;
        Hash = name.GetStableHashCode();
        ReplacesWithMining = replacement;
        // Health keys exist only for MineRock prefabs; every other kind gets an empty array. With
        // 3 sections, Progress looks up the hashes of "Health0", "Health1" and "Health2".
        _healthKeys = new int[mineRock ? sections : 0];
        for (var section = 0; section < _healthKeys.Length; section++)
            _healthKeys[section] = ("Health" + section).GetStableHashCode();
        _sections = sections;
        _mineRock = mineRock;
        _mineRock5 = mineRock5;
        _health = health;
        _rootMaximum = rootMaximum;
    }

    public static SharedMapResourcePrefab? Read(
        string name,
        ResourceKind kind,
        string drop,
        string? successor
    )
    {
        var prefab = PrefabRegistry.Current.Prefab(name);
        // Pieces, items, characters and prefabs without a persistent ZNetView are rejected, so
        // only persistent world objects go on.
        if (
            prefab == null
            || PrefabRegistry.Component<Piece>(prefab) != null
            || PrefabRegistry.Component<ItemDrop>(prefab) != null
            || PrefabRegistry.Component<Character>(prefab) != null
            || PrefabRegistry.Component<ZNetView>(prefab)?.m_persistent != true
        )
        {
            return null;
        }
        var leviathan = PrefabRegistry.Component<Leviathan>(prefab);
        // A flametal pillar is accepted only as LeviathanLava whose Leviathan points to the
        // prefab's own MineRock and whose drops include the requested item. It gets zero sections
        // and NaN health.
        if (kind is ResourceKind.FlametalPillar)
        {
            var rock = PrefabRegistry.Component<MineRock>(prefab);
            return name != "LeviathanLava"
                || leviathan == null
                || rock == null
                || leviathan.m_mineRock != rock
                || !rock.m_dropItems.m_drops.Any(d => d.m_item != null && d.m_item.name == drop)
                ? null
                : new SharedMapResourcePrefab(name, kind, false, 0, false, false, float.NaN);
        }
        // Any other kind is rejected if the prefab carries a Leviathan.
        if (leviathan != null)
            return null;
        if (kind is ResourceKind.AncientRoot)
        {
            var root = PrefabRegistry.Component<ResourceRoot>(prefab);
            // An ancient root must be YggdrasilRoot dropping Sap with no successor, a finite
            // positive maximum level and a finite non-negative regeneration rate. The maximum is
            // kept for SapPercentage.
            return name != "YggdrasilRoot"
                || drop != "Sap"
                || successor is not null
                || root == null
                || !SharedMapExploration.Finite(root.m_maxLevel)
                || root.m_maxLevel <= 0
                || !SharedMapExploration.Finite(root.m_regenPerSec)
                || root.m_regenPerSec < 0
                ? null
                : new SharedMapResourcePrefab(
                    name,
                    kind,
                    false,
                    1,
                    false,
                    false,
                    float.NaN,
                    root.m_maxLevel
                );
        }
        var rock4 = PrefabRegistry.Component<MineRock>(prefab);
        var rock5 = PrefabRegistry.Component<MineRock5>(prefab);
        var destructible = PrefabRegistry.Component<Destructible>(prefab);
        var replacement = successor is not null;
        SharedMapResourcePrefab? replace = null;
        // With a successor, the Destructible must spawn exactly that prefab by name. The successor
        // must also read as a valid resource itself; it is read with no successor, so the
        // recursion stops after one level.
        if (replacement)
        {
            if (
                destructible == null
                || destructible.m_spawnWhenDestroyed == null
                || destructible.m_spawnWhenDestroyed.name != successor
                || Read(successor!, kind, drop, null) is not { } read
            )
            {
                return null;
            }
            replace = read;
        }
        else
        {
            // The drop table comes from MineRock, else MineRock5, else DropOnDestroyed, and it
            // must contain the requested item.
            var table =
                rock4 != null ? rock4.m_dropItems
                : rock5 != null ? rock5.m_dropItems
                : PrefabRegistry.Component<DropOnDestroyed>(prefab)?.m_dropWhenDestroyed;
            if (
                table is null
                || !table.m_drops.Any(d => d.m_item != null && d.m_item.name == drop)
            )
            {
                return null;
            }
        }
        // MineRock counts colliders under its area root, or under the prefab if there is none.
        // MineRock5 counts colliders under the prefab. Anything else uses the successor's section
        // count, or 1.
        var sections = rock4 != null
            ? PrefabRegistry.Children<Collider>(rock4.m_areaRoot != null ? rock4.m_areaRoot : prefab, false).Length
            : rock5 != null
                ? PrefabRegistry.Children<Collider>(prefab, false).Length
                : (replace?._sections ?? 1);
        var health = rock4 != null ? rock4.m_health
            : rock5 != null ? rock5.m_health
            : destructible != null ? destructible.m_health
            : float.NaN;
        // The flametal and root paths returned earlier, so only mined or destroyed resources reach
        // these limits.
        if (
            sections is < 1 or > 8192
            || !SharedMapExploration.Finite(health)
            || health <= 0
            || (rock4 == null && rock5 == null && destructible == null)
        )
            return null;
        var result = new SharedMapResourcePrefab(
            name,
            kind,
            replacement,
            sections,
            rock4 != null,
            rock5 != null,
            health
        );
        // Only the two skull prefabs keep collision bounds and default scale; SkullBounds returns
        // null for all others.
        if (name is "giant_skull" or "giant_skull_frac")
        {
            result._skullBounds = PrefabCollisionBounds.Read(prefab);
            result._defaultScale = prefab.transform.localScale;
        }
        return result;
    }

    public SkullBounds? SkullBounds(ZDO zdo)
    {
        if (_skullBounds is not Bounds bounds)
            return null;
        // Scale comes from the vector scale if it is nonzero, else from the scalar scale if
        // present, else from the prefab's default scale.
        var scale = zdo.GetVec3(ZDOVars.s_scaleHash, Vector3.zero);
        if (scale == Vector3.zero)
        {
            var scalar = zdo.GetFloat(ZDOVars.s_scaleScalarHash, float.NaN);
            scale = float.IsNaN(scalar) ? _defaultScale : Vector3.one * scalar;
        }
        var rotation = zdo.GetRotation();
        var position = zdo.GetPosition();
        // Bounds start as a zero-size box at the position, so the position is always included.
        // Each of the 8 local corners is scaled, rotated and offset. For example, with identity
        // rotation, corner (1,0,0), scale 2 and position (10,0,0), the result is (12,0,0).
        var world = new Bounds(position, Vector3.zero);
        for (var corner = 0; corner < 8; corner++)
            world.Encapsulate(position + rotation * Vector3.Scale(PrefabCollisionBounds.Corner(bounds, corner), scale));
        var min = world.min;
        var max = world.max;
        var result = new SkullBounds(min.x, min.y, min.z, max.x, max.y, max.z);
        return result.Valid ? result : null;
    }

    /// <summary>
    /// Progress starts full, with all sections remaining.
    /// </summary>
    public MiningProgress InitialProgress => new(_sections, _sections);

    /// <summary>
    /// A missing stored health falls back to the prefab's base health.
    /// </summary>
    public float HealthBaseline(ZDO zdo) => zdo.GetFloat(ZDOVars.s_health, _health);

    internal int? SapPercentage(ZDO zdo) =>
        Kind is ResourceKind.AncientRoot
            ? SharedMapAncientRoot.Percentage(zdo.GetFloat(ZDOVars.s_level, _rootMaximum), _rootMaximum)
            : null;

    /// <summary>
    /// Roots never count as depleted. The result is null when progress cannot be read.
    /// </summary>
    public bool? Depleted(ZDO zdo)
    {
        if (Kind is ResourceKind.AncientRoot)
            return false;
        var progress = Progress(zdo);
        return progress is null ? null : progress.Value.RemainingSections == 0;
    }

    public MiningProgress? Progress(ZDO zdo)
    {
        if (Kind is ResourceKind.AncientRoot)
            return null;
        // MineRock5 keeps its section state in one string under the health key, which is parsed
        // together with the section count.
        if (_mineRock5)
            return SharedMapResourceHealth.Progress(
                zdo.GetString(ZDOVars.s_health, ""),
                _sections
            );
        if (_mineRock)
        {
            // Each section whose key is missing counts at base health, so it remains. Any
            // non-finite section health makes the whole result unknown.
            var remaining = 0;
            for (var section = 0; section < _sections; section++)
            {
                var sectionHealth = zdo.GetFloat(_healthKeys[section], _health);
                if (!SharedMapExploration.Finite(sectionHealth))
                    return null;
                if (sectionHealth > 0)
                    remaining++;
            }
            return new MiningProgress(remaining, _sections);
        }
        var health = zdo.GetFloat(ZDOVars.s_health, _health);
        if (!SharedMapExploration.Finite(health))
            return null;
        // A destroyed resource that turns into a successor reports null rather than zero.
        if (health <= 0 && ReplacesWithMining)
            return null;
        // Destructibles are all or nothing. With 4 borrowed sections and health 5 the result is
        // (4, 4); at health 0 it is (0, 4).
        return new MiningProgress(health > 0 ? _sections : 0, _sections);
    }
}
