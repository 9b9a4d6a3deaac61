using System.Collections.Generic;

namespace HeimKit.Core.World;

/// <summary>Keys in least-recently-used order: the oldest is removed first.</summary>
internal sealed class AccessOrder<T>
{
    private readonly LinkedList<T> _order = new();
    private readonly Dictionary<T, LinkedListNode<T>> _nodes = new();

    internal int Count => _nodes.Count;

    /// <summary>Adds the key as the newest, or makes an existing key the newest.</summary>
    internal void Add(T key)
    {
        if (Touch(key)) return;
        _nodes.Add(key, _order.AddLast(key));
    }

    /// <summary>Makes the key the newest; false when it is not held.</summary>
    internal bool Touch(T key)
    {
        if (!_nodes.TryGetValue(key, out var node)) return false;
        _order.Remove(node);
        _order.AddLast(node);
        return true;
    }

    internal T RemoveOldest()
    {
        var node = _order.First ?? throw new InvalidOperationException("The access order is empty.");
        _order.RemoveFirst();
        _nodes.Remove(node.Value);
        return node.Value;
    }

    internal void Clear()
    {
        _order.Clear();
        _nodes.Clear();
    }
}
