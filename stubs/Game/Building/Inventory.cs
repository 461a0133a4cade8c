// Stand-in for the game's Inventory class: a list of items, stacking up to each item's stack size,
// counted and removed by the item's (unlocalized) name.
using System.Collections.Generic;
using UnityEngine;

public class Inventory
{
    public int m_width, m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    /// <summary>
    /// The name and background sprite are ignored here, while the game's Inventory keeps both.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() { return m_inventory; }

    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || amount <= 0) return false;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        item.m_durability = item.GetMaxDurability();
        return AddItem(item);
    }

    // Fills the stacks of the same item first, then adds new stacks while there is room.
    public bool AddItem(ItemDrop.ItemData item)
    {
        int left = item.m_stack;
        int max = Mathf.Max(1, item.m_shared.m_maxStackSize);
        foreach (ItemDrop.ItemData have in m_inventory)
        {
            if (left == 0) break;
            if (have.m_shared.m_name != item.m_shared.m_name || have.m_stack >= max) continue;
            int add = Mathf.Min(left, max - have.m_stack);
            have.m_stack += add;
            left -= add;
        }
        // Stacks here have no grid slot: room is only the number of stacks compared with width
        // times height.
        while (left > 0 && m_inventory.Count < m_width * m_height)
        {
            ItemDrop.ItemData stack = item.Clone();
            stack.m_stack = Mathf.Min(left, max);
            left -= stack.m_stack;
            m_inventory.Add(stack);
        }
        return left == 0;
    }

    public int CountItems(string name)
    {
        int n = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name) n += item.m_stack;
        return n;
    }

    public void RemoveItem(string name, int amount)
    {
        for (int i = m_inventory.Count - 1; i >= 0 && amount > 0; i--)
        {
            ItemDrop.ItemData item = m_inventory[i];
            if (item.m_shared.m_name != name) continue;
            int take = Mathf.Min(amount, item.m_stack);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack == 0) m_inventory.RemoveAt(i);
        }
    }
}
