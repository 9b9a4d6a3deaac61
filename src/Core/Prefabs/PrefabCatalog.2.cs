/*
 * Presents one named slice of PrefabRegistry metadata as a dictionary-like view over prefab
 * hashes. Values are stored in each registry entry's Metadata under the key (name, T). This class
 * only records which hashes were set through it.
 */
using System.Collections.Generic;

namespace HeimKit.Core.Prefabs;

internal sealed class PrefabCatalog<T>
{
    private readonly PrefabRegistry _registry; private readonly string _name; private readonly HashSet<int> _selected = new HashSet<int>();
    internal PrefabCatalog(PrefabRegistry registry, string name) { _registry = registry; _name = name; }
    internal int Count { get { return _selected.Count; } }
    internal IEnumerable<int> Keys { get { return _selected; } }
    internal IEnumerable<T> Values { get { foreach (var hash in _selected) yield return this[hash]; } }
    internal bool ContainsKey(int hash) { return _selected.Contains(hash); }
    internal bool TryGetValue(int hash, out T value)
    { if (_selected.Contains(hash) && _registry.Entry(hash).Metadata.TryGetValue((_name, typeof(T)), out var metadata)) { value = (T)metadata; return true; } value = default; return false; }
    /// <summary>
    /// The setter stores the value in the registry entry and marks the hash as selected. The getter
    /// reads the metadata without checking selection.
    /// </summary>
    internal T this[int hash] { get { return (T)_registry.Entry(hash).Metadata[(_name, typeof(T))]; } set { _registry.Entry(hash).Metadata[(_name, typeof(T))] = value; _selected.Add(hash); } }
    internal void Add(int hash, T value) { this[hash] = value; }
    /// <summary>
    /// Clear only forgets the selections; the values stay in registry metadata, and ContainsKey and
    /// TryGetValue ignore them until the hash is set again.
    /// </summary>
    internal void Clear() { _selected.Clear(); }
    internal IEnumerator<KeyValuePair<int, T>> GetEnumerator() { foreach (var hash in _selected) yield return new KeyValuePair<int, T>(hash, this[hash]); }
}
