// Stand-in for Valheim's items and storage: ItemDrop with its ItemData and SharedData, the
// game's Vector2i grid position, Inventory, Container and ObjectDB.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct Vector2i
{
    public int x, y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    // Puts an item on the ground: a copy of its prefab carrying the item (amount 0: the whole stack).
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        ItemDrop drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount > 0 ? amount : item.m_stack;
        return drop;
    }

    [Serializable]
    public class ItemData
    {
        public enum ItemType { None, Material, Consumable }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public bool m_teleportable = true;
            public float m_food;
            public Sprite[] m_icons = new Sprite[0];
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public bool m_equipped;
        public GameObject m_dropPrefab;
        public Vector2i m_gridPos;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        // A copy that shares the item's shared data, as the game's does.
        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride, bool hideDescription)
        {
            string text = hideDescription ? "" : item.m_shared.m_description + "\n";
            text += $"Weight: {item.m_shared.m_weight * item.m_stack:0.0}";
            if (item.m_shared.m_food > 0f)
            {
                text += $"\nHealth: {item.m_shared.m_food:0}";
            }
            if (!item.m_shared.m_teleportable)
            {
                text += "\nNot teleportable";
            }
            return Localization.instance.Localize(text);
        }
    }
}

public class Inventory
{
    // Read on every call: Raven Post resizes and renames an inventory through these by reflection.
    private string m_name;
    private int m_width;
    private int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public int NrOfItems() => m_inventory.Count;

    public float GetTotalWeight() => m_inventory.Sum(i => i.m_shared.m_weight * i.m_stack);

    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        int wanted = stack < 0 ? item.m_stack : stack;
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        int room = m_inventory.Where(i => i.m_shared.m_name == item.m_shared.m_name).Sum(i => Math.Max(0, max - i.m_stack));
        return room + FreeSlots().Count() * max >= wanted;
    }

    // Fills the stacks of the same item first, then free slots, row by row.
    public bool AddItem(ItemDrop.ItemData item)
    {
        int left = item.m_stack;
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        foreach (ItemDrop.ItemData stack in m_inventory.Where(i => i.m_shared.m_name == item.m_shared.m_name && i.m_stack < max))
        {
            int moved = Math.Min(left, max - stack.m_stack);
            stack.m_stack += moved;
            left -= moved;
        }
        foreach (Vector2i slot in FreeSlots().ToList())
        {
            if (left <= 0)
            {
                break;
            }
            ItemDrop.ItemData placed = left == item.m_stack && left <= max ? item : item.Clone();
            placed.m_stack = Math.Min(left, max);
            placed.m_gridPos = slot;
            m_inventory.Add(placed);
            left -= placed.m_stack;
        }
        Changed();
        return left <= 0;
    }

    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => i.m_shared.m_name == name).ToList())
        {
            int taken = Math.Min(amount, item.m_stack);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack <= 0)
            {
                m_inventory.Remove(item);
            }
        }
        Changed();
    }

    public bool RemoveOneItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Contains(item))
        {
            return false;
        }
        if (--item.m_stack <= 0)
        {
            m_inventory.Remove(item);
        }
        Changed();
        return true;
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    /// <summary>
    /// Each item keeps only its prefab name, stack, grid position and custom data, with no version
    /// number, while the game also saves durability, quality, equipped state and more.
    /// </summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_customData.Count);
            foreach (KeyValuePair<string, string> pair in item.m_customData)
            {
                pkg.Write(pair.Key);
                pkg.Write(pair.Value);
            }
        }
    }

    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        for (int count = pkg.ReadInt(); count > 0; count--)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(pkg.ReadString());
            ItemDrop.ItemData item = prefab ? prefab.GetComponent<ItemDrop>().m_itemData.Clone() : new ItemDrop.ItemData();
            item.m_dropPrefab = prefab;
            item.m_stack = pkg.ReadInt();
            item.m_gridPos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            for (int n = pkg.ReadInt(); n > 0; n--)
            {
                item.m_customData[pkg.ReadString()] = pkg.ReadString();
            }
            // An item whose prefab is no longer in the game is dropped, as the game does.
            if (prefab)
            {
                m_inventory.Add(item);
            }
        }
        Changed();
    }

    private IEnumerable<Vector2i> FreeSlots()
    {
        for (int y = 0; y < m_height; y++)
        {
            for (int x = 0; x < m_width; x++)
            {
                if (!m_inventory.Any(i => i.m_gridPos.x == x && i.m_gridPos.y == y))
                {
                    yield return new Vector2i(x, y);
                }
            }
        }
    }

    private void Changed() => m_onChanged?.Invoke();
}

public class Container : MonoBehaviour
{
    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;

    private Inventory m_inventory;
    private ZNetView m_nview;
    private bool m_inUse;

    // Builds the inventory from the size fields and loads it from the ZDO, saving it there on change.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        byte[] items = m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetByteArray("items") : null;
        if (items != null)
        {
            m_inventory.Load(new ZPackage(items));
        }
        m_inventory.m_onChanged += Save;
        WearNTear wearNTear = GetComponent<WearNTear>();
        if (wearNTear)
        {
            wearNTear.m_onDestroyed += DropAllItems;
        }
    }

    private void Save()
    {
        if (m_nview && m_nview.IsValid())
        {
            ZPackage pkg = new ZPackage();
            m_inventory.Save(pkg);
            m_nview.GetZDO().Set("items", pkg.GetArray());
        }
    }

    private void DropAllItems()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToList())
        {
            ItemDrop.DropItem(item, 0, transform.position + Vector3.up, Quaternion.identity);
        }
        m_inventory.RemoveAll();
    }

    public Inventory GetInventory() => m_inventory;

    /// <summary>
    /// Always opens the window and returns true, even for a held key, while the game refuses held
    /// presses and checks access and whether the container is already in use.
    /// </summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        InventoryGui.instance.Show(this);
        return true;
    }

    public bool IsInUse() => m_inUse;

    internal void SetInUse(bool inUse)
    {
        m_inUse = inUse;
        if (m_nview && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>E</b></color>] Open");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanBeRemoved() => m_inventory.NrOfItems() <= 0;
}

// A recipe: what crafting an item gives and costs, by prefab name.
public class Recipe
{
    public ItemDrop m_item;
    public int m_amount = 1;
    /// <summary>
    /// Resources are kept as prefab name and count here, while the game's recipe lists
    /// Piece.Requirement objects that hold ItemDrop references.
    /// </summary>
    public List<(string Item, int Amount)> m_resources = new List<(string, int)>();
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance { get; private set; }

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    // The vanilla items, then those Jötunn's item manager holds.
    private void Awake()
    {
        instance = this;
        m_items.AddRange(Jotunn.Managers.PrefabManager.Instance.Vanilla.Values.Where(p => p.GetComponent<ItemDrop>()));
        Jotunn.Managers.ItemManager.Instance.Items.ForEach(Add);
    }

    internal void Add(Jotunn.Entities.CustomItem item)
    {
        m_items.Add(item.ItemPrefab);
        Recipe recipe = new Recipe { m_item = item.ItemDrop, m_amount = item.Config.Amount };
        recipe.m_resources.AddRange(item.Config.Requirements.Select(r => (r.Item, r.Amount)));
        m_recipes.Add(recipe);
    }

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(p => p.name == name);
}
