/* Stand-in for the game's Inventory: a grid of width x height slots holding item stacks, with stacking onto
   matching stacks, room checks, removal, and saving to / loading from a ZPackage by item prefab name. */
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Inventory
{
    private const int Version = 1;

    public string m_name = "";
    public Sprite m_bkg;
    public int m_width = 4;
    public int m_height = 4;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    /// <summary>Raised after every change.</summary>
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;

    /// <summary>The live list of stacks.</summary>
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public int NrOfItems() => m_inventory.Count;

    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;

    public bool ContainsItemByName(string name)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name) return true;
        return false;
    }

    /// <summary>How many of the named item (shared name) the stacks hold together.</summary>
    public int CountItems(string name, int quality = -1)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality)) count += item.m_stack;
        return count;
    }

    public bool HaveItem(string name) => ContainsItemByName(name);

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_gridPos.x == x && item.m_gridPos.y == y) return item;
        return null;
    }

    /// <summary>The first free slot, row by row from the top; (-1, -1) when the grid is full.</summary>
    public Vector2i FindEmptySlot(bool topFirst = true)
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    /// <summary>A stack of the same item and quality that still has room, or null.</summary>
    public ItemDrop.ItemData FindFreeStackItem(string name, int quality)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name && item.m_quality == quality && item.m_stack < item.m_shared.m_maxStackSize) return item;
        return null;
    }

    /// <summary>Room left on the existing stacks of that item and quality.</summary>
    public int FindFreeStackSpace(string name, int quality)
    {
        int space = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name && item.m_quality == quality && item.m_stack < item.m_shared.m_maxStackSize)
                space += item.m_shared.m_maxStackSize - item.m_stack;
        return space;
    }

    /// <summary>Whether stack units of the item (its own stack when stack is 0 or less) fit on matching stacks
    /// and in empty slots.</summary>
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (item == null) return false;
        if (stack <= 0) stack = item.m_stack;
        int perSlot = Mathf.Max(1, item.m_shared.m_maxStackSize);
        return FindFreeStackSpace(item.m_shared.m_name, item.m_quality) + GetEmptySlots() * perSlot >= stack;
    }

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        return drop != null && CanAddItem(drop.m_itemData, stack);
    }

    /// <summary>Adds the stack: first onto matching stacks, the rest into the first empty slot. False when not
    /// all of it found room.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null) return false;
        bool added = true;
        if (item.m_shared.m_maxStackSize > 1)
        {
            for (int i = 0; i < item.m_stack; i++)
            {
                ItemDrop.ItemData onto = FindFreeStackItem(item.m_shared.m_name, item.m_quality);
                if (onto != null)
                {
                    onto.m_stack++;
                    continue;
                }
                int rest = item.m_stack - i;
                Vector2i slot = FindEmptySlot();
                if (slot.x >= 0)
                {
                    item.m_gridPos = slot;
                    item.m_stack = rest;
                    m_inventory.Add(item);
                }
                else
                {
                    added = false;
                }
                break;
            }
        }
        else
        {
            Vector2i slot = FindEmptySlot();
            if (slot.x >= 0)
            {
                item.m_gridPos = slot;
                m_inventory.Add(item);
            }
            else
            {
                added = false;
            }
        }
        Changed();
        return added;
    }

    /// <summary>Adds the stack at a given slot, merging with a stack of the same item there.</summary>
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (item == null || x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        amount = Mathf.Min(amount, item.m_stack);
        ItemDrop.ItemData at = GetItemAt(x, y);
        bool added;
        if (at == null)
        {
            ItemDrop.ItemData copy = item.Clone();
            copy.m_stack = amount;
            copy.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(copy);
            added = true;
        }
        else if (at.m_shared.m_name == item.m_shared.m_name && at.m_quality == item.m_quality)
        {
            int room = Mathf.Min(at.m_shared.m_maxStackSize - at.m_stack, amount);
            at.m_stack += room;
            added = room == amount;
        }
        else
        {
            added = false;
        }
        Changed();
        return added;
    }

    /// <summary>Adds amount of the prefab's item (new, so unworn), stack by stack; returns the last stack it went
    /// into.</summary>
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        ItemDrop.ItemData last = null;
        int perSlot = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
        while (amount > 0)
        {
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = Mathf.Min(amount, perSlot);
            item.m_durability = item.GetMaxDurability();
            amount -= item.m_stack;
            if (!AddItem(item)) break;
            last = item;
        }
        return last;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    /// <summary>Takes amount units off that stack, removing it when it runs out.</summary>
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Mathf.Min(item.m_stack, amount);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    /// <summary>Takes amount units of the named item (shared name) from its stacks.</summary>
    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(m_inventory))
        {
            if (amount <= 0) break;
            if (item.m_shared.m_name != name) continue;
            int take = Mathf.Min(item.m_stack, amount);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    public bool RemoveOneItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Contains(item)) return false;
        if (item.m_stack > 1) item.m_stack--;
        else m_inventory.Remove(item);
        Changed();
        return true;
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    /// <summary>Signals a change to whoever listens (a container saves itself then).</summary>
    public void Changed(bool updateWeight = true, bool quiet = false)
    {
        m_onChanged?.Invoke();
    }

    /// <summary>Writes every stack by its drop prefab's name, with stack, durability, grid place, quality,
    /// variant and equipped flag.</summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(Version);
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
        }
    }

    /// <summary>Replaces the contents with what Save wrote; items whose prefab ObjectDB doesn't know are left
    /// out.</summary>
    public void Load(ZPackage pkg)
    {
        pkg.ReadInt();
        int count = pkg.ReadInt();
        m_inventory.Clear();
        for (int i = 0; i < count; i++)
        {
            string name = pkg.ReadString();
            int stack = pkg.ReadInt();
            float durability = pkg.ReadSingle();
            int x = pkg.ReadInt();
            int y = pkg.ReadInt();
            bool equipped = pkg.ReadBool();
            int quality = pkg.ReadInt();
            int variant = pkg.ReadInt();
            GameObject prefab = ObjectDB.instance != null && name.Length > 0 ? ObjectDB.instance.GetItemPrefab(name) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = stack;
            item.m_durability = durability;
            item.m_gridPos = new Vector2i(x, y);
            // A stack saved outside a grid that has since shrunk moves to a free slot, or keeps its place if none.
            if (x < 0 || y < 0 || x >= m_width || y >= m_height)
            {
                Vector2i free = FindEmptySlot();
                if (free.x >= 0) item.m_gridPos = free;
            }
            item.m_equipped = equipped;
            item.m_quality = quality;
            item.m_variant = variant;
            m_inventory.Add(item);
        }
        Changed();
    }
}
