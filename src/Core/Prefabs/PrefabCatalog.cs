/*
 * Provides one named catalog of values of type T, stored in each prefab's registry metadata under
 * this catalog's name and T. The catalog itself keeps only the set of prefab hashes it has
 * selected. Clear forgets that set but leaves the stored values in place, so TryReuse can select
 * them again.
 */
namespace HeimKit.Core.Prefabs;

using System;
using System.Collections.Generic;

/// <summary>Values keyed by original prefab identity.</summary>
internal sealed class PrefabCatalog<T>(PrefabRegistry registry, string name)
{
    private readonly PrefabRegistry _registry = registry;
    private readonly string _name = name;
    private readonly HashSet<int> _selected = new();

    internal int Count => _selected.Count;
    internal IEnumerable<int> Keys => _selected;
    internal IEnumerable<T> Values { get { foreach (var key in _selected) yield return this[key]; } }

    internal bool ContainsKey(int hash) => _selected.Contains(hash);
    internal bool TryReuse(int hash, out T value)
    {
        // Succeeds only if the registry already holds a value under this name, and then marks the
        // hash as selected.
        if (!_registry.TryMetadata(_name, hash, out value)) return false;
        _selected.Add(hash);
        return true;
    }
    internal bool TryGetValue(int hash, out T value)
    {
        // The hash must be both selected and stored; otherwise the result is false with a default
        // value.
        if (_selected.Contains(hash) && _registry.Entry(hash).Metadata.TryGetValue((_name, typeof(T)), out var raw))
        {
            value = (T)raw;
            return true;
        }
        value = default!;
        return false;
    }

    internal T this[int hash]
    {
        // Reads without checking the selection, so a hash with no stored value throws from the
        // metadata dictionary.
        get => (T)_registry.Entry(hash).Metadata[(_name, typeof(T))];
        set { _registry.Entry(hash).Metadata[(_name, typeof(T))] = value!; _selected.Add(hash); }
    }

    internal void Add(int hash, T value) => this[hash] = value;
    internal void Clear() => _selected.Clear();
    internal IEnumerator<KeyValuePair<int, T>> GetEnumerator()
    {
        foreach (var key in _selected) yield return new KeyValuePair<int, T>(key, this[key]);
    }
}
