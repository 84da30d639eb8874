// Stand-in for Valheim's items: ObjectDB, ItemDrop with its ItemData and SharedData, Inventory,
// Recipe and CraftingStation.
using System.Collections.Generic;
using UnityEngine;

public partial class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    // Public and not inlined: Jötunn's stand-in postfixes it.
    public void Awake()
    {
        instance = this;
    }

    public GameObject GetItemPrefab(string name) => ZNetScene.Find(m_items, name);
}

[System.Serializable]
public partial class Attack
{
    public float m_attackStamina = 20f;
    public float m_attackEitr;
}

public partial class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    private void Awake()
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
        m_itemData.m_dropPrefab = prefab != null ? prefab : gameObject;
    }

    [System.Serializable]
    public partial class ItemData
    {
        public int m_stack = 1;
        public float m_durability = 100f;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();

        public Sprite GetIcon() => m_shared.m_icons != null && m_shared.m_icons.Length > 0 ? m_shared.m_icons[0] : null;

        /// <summary>
        /// Ignores quality; the game's adds m_durabilityPerLevel for each quality level above the
        /// first.
        /// </summary>
        public float GetMaxDurability() => m_shared.m_maxDurability;

        public enum ItemType
        {
            Material,
            Tool,
        }

        [System.Serializable]
        public partial class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public Sprite[] m_icons = new Sprite[0];
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_useDurabilityDrain = 1f;
            public PieceTable m_buildPieces;
            public Attack m_attack = new Attack();
        }
    }
}

// A fixed number of slots (width x height), each holding one stack.
public partial class Inventory
{
    public int m_width;
    public int m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(int w, int h)
    {
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;

    // A new item of the prefab, at full durability.
    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        item.m_durability = item.GetMaxDurability();
        return AddItem(item);
    }

    // Tops up the stacks of the same item, then takes free slots; adds nothing when it does not all fit.
    public bool AddItem(ItemDrop.ItemData item)
    {
        int max = Mathf.Max(1, item.m_shared.m_maxStackSize);
        List<ItemDrop.ItemData> stacks = m_inventory.FindAll(have => have != item && have.m_shared.m_name == item.m_shared.m_name);
        int room = GetEmptySlots() * max;
        foreach (ItemDrop.ItemData have in stacks)
        {
            room += Mathf.Max(0, max - have.m_stack);
        }

        if (room < item.m_stack)
        {
            return false;
        }

        int left = item.m_stack;
        foreach (ItemDrop.ItemData have in stacks)
        {
            int moved = Mathf.Clamp(max - have.m_stack, 0, left);
            have.m_stack += moved;
            left -= moved;
        }

        while (left > 0)
        {
            ItemDrop.ItemData slot = m_inventory.Contains(item) ? item.Clone() : item;
            slot.m_stack = Mathf.Min(left, max);
            left -= slot.m_stack;
            m_inventory.Add(slot);
        }

        return true;
    }

    public void RemoveItem(string name, int amount)
    {
        for (int i = m_inventory.Count - 1; i >= 0 && amount > 0; i--)
        {
            ItemDrop.ItemData item = m_inventory[i];
            if (item.m_shared.m_name == name)
            {
                int taken = Mathf.Min(amount, item.m_stack);
                item.m_stack -= taken;
                amount -= taken;
                if (item.m_stack <= 0)
                {
                    m_inventory.RemoveAt(i);
                }
            }
        }
    }

    /// <summary>
    /// quality and matchWorldLevel are ignored, so every stack with the name counts; the game's
    /// filters by them.
    /// </summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name)
            {
                count += item.m_stack;
            }
        }

        return count;
    }


    // No item in this world is ever marked as spawned by cheats.
    public bool ItemCheated(Piece.Requirement[] requirements, int qualityLevel, bool matchWorldLevel) => false;
}

public partial class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public partial class CraftingStation : MonoBehaviour
{
    public static readonly List<CraftingStation> m_allStations = new List<CraftingStation>();

    public string m_name = "";
    public float m_rangeBuild = 20f;

    // Stations in the world only: not prefabs, nor placement ghosts (which have no ZDO).
    private void Awake()
    {
        if (ZNetView.ZdoOf(this) != null)
        {
            m_allStations.Add(this);
        }
    }

    private void OnDestroy()
    {
        m_allStations.Remove(this);
    }

    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        foreach (CraftingStation station in m_allStations)
        {
            if (station.m_name == name && station.gameObject.activeInHierarchy &&
                Vector3.Distance(station.transform.position, point) < station.m_rangeBuild)
            {
                return station;
            }
        }

        return null;
    }
}
