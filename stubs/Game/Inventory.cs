// Stand-in for the game's Inventory: a grid of item stacks, saved as int format, ushort stack count, then one item record a stack.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Inventory
{
    public const int CurrentVersion = 110;

    readonly string m_name;
    readonly int m_width, m_height;
    readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Action m_onChanged;

    /// <summary>
    /// The game's Inventory constructor also takes a background sprite between the name and the
    /// width; this stub has none.
    /// </summary>
    public Inventory(string name, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public string GetName() => m_name;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData item in m_inventory) if (item.m_gridPos.x == x && item.m_gridPos.y == y) return item;
        return null;
    }

    /// <summary>The first free cell in row order, or (-1, -1).</summary>
    public Vector2Int FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2Int(x, y);
        return new Vector2Int(-1, -1);
    }

    public bool HaveEmptySlot() => FindEmptySlot().x >= 0;

    public int CountItems(string name)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory) if (item.m_shared.m_name == name) count += item.m_stack;
        return count;
    }

    static bool SameKind(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a.PrefabHash == b.PrefabHash && a.m_quality == b.m_quality && a.m_variant == b.m_variant && a.m_shared.m_name == b.m_shared.m_name;

    /// <summary>Room for the item: on stacks of its kind first, then in free cells.</summary>
    public bool CanAddItem(ItemDrop.ItemData item)
    {
        int room = 0, max = Math.Max(1, item.m_shared.m_maxStackSize);
        foreach (ItemDrop.ItemData other in m_inventory) if (SameKind(other, item)) room += Math.Max(0, max - other.m_stack);
        int free = 0;
        for (int y = 0; y < m_height; y++) for (int x = 0; x < m_width; x++) if (GetItemAt(x, y) == null) free++;
        return room + free * max >= item.m_stack;
    }

    /// <summary>Adds the whole stack (topping up stacks of its kind, then free cells), or nothing when it does not fit.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || item.m_stack < 1 || !CanAddItem(item)) return false;
        int left = item.m_stack, max = Math.Max(1, item.m_shared.m_maxStackSize);
        foreach (ItemDrop.ItemData other in m_inventory)
        {
            if (left == 0) break;
            if (!SameKind(other, item) || other.m_stack >= max) continue;
            int moved = Math.Min(left, max - other.m_stack);
            other.m_stack += moved; left -= moved;
        }
        while (left > 0)
        {
            ItemDrop.ItemData stack = item.Clone();
            stack.m_stack = Math.Min(left, max);
            stack.m_gridPos = FindEmptySlot();
            m_inventory.Add(stack);
            left -= stack.m_stack;
        }
        Changed();
        return true;
    }

    /// <summary>Adds amount items of an item prefab (an object with ItemDrop).</summary>
    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return false;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        return AddItem(item);
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item) || amount < 1) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    /// <summary>Moves every stack of another inventory that fits into this one.</summary>
    public void MoveAll(Inventory fromInventory)
    {
        foreach (ItemDrop.ItemData item in fromInventory.GetAllItems().ToArray())
            if (AddItem(item.Clone())) fromInventory.m_inventory.Remove(item);
        fromInventory.Changed();
        Changed();
    }

    /// <summary>
    /// This stub writes an int version, a ushort count and compact records keyed by prefab hash;
    /// the game's Inventory writes an int count and names each item by its name string.
    /// </summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(CurrentVersion);
        pkg.Write((ushort)m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory) item.Save(pkg);
    }

    /// <summary>
    /// Only format 110 loads here, since ItemData.Load throws on any other; the game's Inventory
    /// also reads its older formats.
    /// </summary>
    public void Load(ZPackage pkg)
    {
        int version = pkg.ReadInt();
        int count = pkg.ReadUShort();
        m_inventory.Clear();
        for (int i = 0; i < count; i++) m_inventory.Add(ItemDrop.ItemData.Load(pkg, (Version.Item)version).Item2);
        Changed();
    }

    void Changed() => m_onChanged?.Invoke();
}
