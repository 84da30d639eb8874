// Stand-in for Valheim's Plant, Pickable and Beehive: plants that grow into their grown prefabs on world
// time, things picked into the inventory that grow back, and hives that make honey where bees like it.
using UnityEngine;

public static partial class ZDOVars
{
    public static readonly int s_product = "product".GetStableHashCode();
}

public partial class Plant : MonoBehaviour, Hoverable
{
    public enum Status
    {
        Healthy,
        NoSun,
        NoSpace,
        WrongBiome,
        NotCultivated,
        NoAttachPiece,
        TooHot,
        TooCold,
    }

    private static readonly string[] Reasons =
    {
        "", "$piece_plant_nosun", "$piece_plant_nospace", "$piece_plant_wrongbiome", "$piece_plant_notcultivated",
        "$piece_plant_nowall", "$piece_plant_toohot", "$piece_plant_toocold",
    };

    private static readonly int RoofMask = LayerMask.GetMask("Default", "static_solid", "piece");
    private static readonly int SpaceMask =
        LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");

    public string m_name = "Plant";
    public float m_growTime = 10f;
    public float m_growTimeMax = 2000f;
    public float m_growRadius = 1f;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public float m_minScale = 1f;
    public float m_maxScale = 1f;
    public Heightmap.Biome m_biome;
    public bool m_needCultivatedGround;
    public bool m_tolerateHeat;
    public bool m_tolerateCold;
    public float m_attachDistance;
    public GameObject m_healthy;
    public GameObject m_unhealthy;
    public GameObject m_unhealthyGrown;
    public ZNetView m_nview;
    [System.NonSerialized] public Status m_status;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        ZDO zdo = Zdo();
        if (zdo != null && zdo.GetLong(ZDOVars.s_plantTime, -1L) < 0L)
        {
            zdo.Set(ZDOVars.s_plantTime, ZNet.instance.GetTime().Ticks);
        }
    }

    private ZDO Zdo() => m_nview != null ? m_nview.GetZDO() : null;

    public double TimeSincePlanted()
    {
        ZDO zdo = Zdo();
        return zdo == null ? 0d : ZNet.instance.GetTimeSeconds() - zdo.GetLong(ZDOVars.s_plantTime) / 1e7;
    }

    // Between m_growTime and m_growTimeMax, the same each time for a plant (seeded by its ZDO's id).
    public float GetGrowTime()
    {
        ZDO zdo = Zdo();
        Random.State state = Random.state;
        Random.InitState(zdo != null ? (int)zdo.m_uid.ID : 0);
        float time = Random.Range(m_growTime, m_growTimeMax);
        Random.state = state;
        return time;
    }

    public Status GetStatus() => m_status;

    private void Update()
    {
        if (Zdo() == null)
        {
            return;
        }

        UpdateHealth();
        bool healthy = m_status == Status.Healthy;
        if (m_healthy != null)
        {
            m_healthy.SetActive(healthy);
        }

        if (m_unhealthy != null)
        {
            m_unhealthy.SetActive(!healthy);
        }

        if (healthy && m_grownPrefabs.Length > 0 && TimeSincePlanted() > GetGrowTime())
        {
            Grow();
        }
    }

    private void UpdateHealth()
    {
        Vector3 point = transform.position;
        Heightmap heightmap = Heightmap.FindHeightmap(point);
        Heightmap.Biome biome = heightmap != null ? heightmap.GetBiome(point) : Heightmap.Biome.None;
        bool shielded = ShieldGenerator.IsInsideShield(point);
        if (heightmap != null && (biome & m_biome) == 0)
        {
            m_status = Status.WrongBiome;
        }
        else if (heightmap != null && m_needCultivatedGround && !heightmap.IsCultivated(point))
        {
            m_status = Status.NotCultivated;
        }
        else if (!m_tolerateHeat && biome == Heightmap.Biome.AshLands && !shielded)
        {
            m_status = Status.TooHot;
        }
        else if (!m_tolerateCold && (biome == Heightmap.Biome.DeepNorth || biome == Heightmap.Biome.Mountain) && !shielded)
        {
            m_status = Status.TooCold;
        }
        else if (HaveRoof())
        {
            m_status = Status.NoSun;
        }
        else if (!HaveGrowSpace())
        {
            m_status = Status.NoSpace;
        }
        else if (m_attachDistance > 0f
                 && Physics.OverlapSphere(point, m_attachDistance, LayerMask.GetMask("piece")).Length == 0)
        {
            m_status = Status.NoAttachPiece;
        }
        else
        {
            m_status = Status.Healthy;
        }
    }

    public bool HaveRoof()
    {
        return Physics.Raycast(transform.position, Vector3.up, 100f, RoofMask);
    }

    // Nothing solid within the grow radius but this plant itself and plants that are not healthy.
    public bool HaveGrowSpace()
    {
        foreach (Collider collider in Physics.OverlapSphere(transform.position, m_growRadius, SpaceMask))
        {
            Plant other = collider.GetComponentInParent<Plant>();
            if (other != this && (other == null || other.GetStatus() == Status.Healthy))
            {
                return false;
            }
        }

        return true;
    }

    private void Grow()
    {
        GameObject prefab = m_grownPrefabs[Random.Range(0, m_grownPrefabs.Length)];
        GameObject grown = Instantiate(prefab, transform.position, transform.rotation);
        grown.transform.localScale = prefab.transform.localScale * Random.Range(m_minScale, m_maxScale);
        m_nview.Destroy();
    }

    public string GetHoverText()
    {
        string reason = Reasons[(int)m_status];
        return Localization.instance.Localize(reason.Length == 0 ? m_name : m_name + " ( " + reason + " )");
    }
}

public partial class Pickable : MonoBehaviour, Interactable, Hoverable
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public float m_respawnTimeMinutes;
    public GameObject m_hideWhenPicked;
    public bool m_harvestable;
    public ZNetView m_nview;
    [System.NonSerialized] public bool m_picked;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_picked = Zdo()?.GetBool(ZDOVars.s_picked) == true;
    }

    private ZDO Zdo() => m_nview != null ? m_nview.GetZDO() : null;

    public int GetEnabled => Zdo()?.GetInt(ZDOVars.s_enabled, 1) ?? 1;

    public bool GetPicked() => m_picked;

    // Picks it when ripe: its item into the inventory; a crop (no respawn) is removed, others grow back.
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (Zdo() == null || m_picked || GetEnabled != 1)
        {
            return false;
        }

        // The item goes straight into the picker's inventory here, while Valheim's Pickable drops
        // the picked item into the world beside it.
        character.GetInventory().AddItem(m_itemPrefab, m_amount);
        SetPicked(true);
        if (m_respawnTimeMinutes <= 0f)
        {
            m_nview.Destroy();
        }

        return true;
    }

    public void SetPicked(bool picked)
    {
        m_picked = picked;
        Zdo()?.Set(ZDOVars.s_picked, picked);
        if (picked)
        {
            Zdo()?.Set(ZDOVars.s_pickedTime, ZNet.instance.GetTime().Ticks);
        }

        Show();
    }

    public void SetEnabled(int enabled)
    {
        Zdo()?.Set(ZDOVars.s_enabled, enabled);
        Show();
    }

    private void Show()
    {
        if (m_hideWhenPicked != null && m_hideWhenPicked != gameObject)
        {
            m_hideWhenPicked.SetActive(!m_picked && GetEnabled == 1);
        }
    }

    private void Update()
    {
        if (m_picked && m_respawnTimeMinutes > 0f && Zdo() != null
            && (ZNet.instance.GetTime() - new System.DateTime(Zdo().GetLong(ZDOVars.s_pickedTime))).TotalMinutes >= m_respawnTimeMinutes)
        {
            SetPicked(false);
        }
    }

    public string GetHoverText()
    {
        return m_picked ? "" : Localization.instance.Localize(GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup");
    }

    public string GetHoverName()
    {
        return m_itemPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
    }
}

public partial class Beehive : MonoBehaviour, Interactable, Hoverable
{
    private static readonly int SolidMask = LayerMask.GetMask("Default", "static_solid", "piece");

    public string m_name = "$piece_beehive";
    public Heightmap.Biome m_biome;
    public float m_secPerUnit = 1200f;
    public int m_maxHoney = 4;
    public ItemDrop m_honeyItem;
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    private ZDO Zdo() => m_nview != null ? m_nview.GetZDO() : null;

    public int GetHoneyLevel() => Zdo()?.GetInt(ZDOVars.s_level) ?? 0;

    public bool CheckBiome() => (Heightmap.FindBiome(transform.position) & m_biome) != 0;

    // Nothing solid in a sphere above the hive.
    public bool HaveFreeSpace()
    {
        foreach (Collider collider in Physics.OverlapSphere(transform.position + Vector3.up * 2f, 0.75f, SolidMask))
        {
            if (collider.GetComponentInParent<Beehive>() != this)
            {
                return false;
            }
        }

        return true;
    }

    // Honey grows by the world time that passed while the bees work, up to m_maxHoney.
    private void Update()
    {
        ZDO zdo = Zdo();
        if (zdo == null)
        {
            return;
        }

        long now = ZNet.instance.GetTime().Ticks;
        float elapsed = (now - zdo.GetLong(ZDOVars.s_lastTime, now)) / 1e7f;
        zdo.Set(ZDOVars.s_lastTime, now);
        if (elapsed <= 0f || !CheckBiome() || !HaveFreeSpace())
        {
            return;
        }

        float product = zdo.GetFloat(ZDOVars.s_product) + elapsed;
        int units = (int)(product / m_secPerUnit);
        zdo.Set(ZDOVars.s_product, product - units * m_secPerUnit);
        zdo.Set(ZDOVars.s_level, Mathf.Min(m_maxHoney, GetHoneyLevel() + units));
    }

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        int level = GetHoneyLevel();
        if (repeat || level <= 0)
        {
            return false;
        }

        // Honey goes straight into the inventory with no ward check here, while Valheim's Beehive
        // checks PrivateArea access before extracting and drops the honey into the world.
        character.GetInventory().AddItem(m_honeyItem.gameObject, level);
        Zdo().Set(ZDOVars.s_level, 0);
        return true;
    }

    public string GetHoverText()
    {
        string state = !CheckBiome() ? "$piece_beehive_area"
            : !HaveFreeSpace() ? "$piece_beehive_freespace"
            : m_honeyItem.m_itemData.m_shared.m_name + " x " + GetHoneyLevel();
        return Localization.instance.Localize(m_name + " ( " + state + " )\n[<color=yellow><b>$KEY_Use</b></color>] $piece_beehive_extract");
    }
}
