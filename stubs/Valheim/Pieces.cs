// Stand-in for Valheim's pieces and what stands in the world: Piece, PieceTable, WearNTear,
// Destructible and drops, wards (PrivateArea), no-build locations and shield generators.
using System.Collections.Generic;
using UnityEngine;

public partial class Piece : MonoBehaviour
{
    public enum PieceCategory
    {
        Misc,
        Crafting,
        BuildingWorkbench,
    }

    [System.Serializable]
    public partial class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public Requirement[] m_resources = new Requirement[0];
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public bool m_repairPiece;
    public bool m_groundOnly;
    public bool m_groundPiece;
    public bool m_cultivatedGroundOnly;
    public bool m_vegetationGroundOnly;
    public Heightmap.Biome m_onlyInBiome;
    public bool m_clipEverything;
    public bool m_randomInitBuildRotation;
    public bool m_canBeRemoved = true;
    public bool m_targetNonPlayerBuilt = true;
    public bool m_noVines;
    public bool m_noInWater;
    public float m_extraPlacementDistance;
    public EffectList m_placeEffect = new EffectList();

    // Stands for the red tint of an invalid ghost.
    [System.NonSerialized] public bool m_invalidPlacementHighlight;

    public void SetInvalidPlacementHeightlight(bool enabled)
    {
        m_invalidPlacementHighlight = enabled;
    }

    public void SetCreator(long uid)
    {
        ZNetView.ZdoOf(this)?.Set(ZDOVars.s_creator, uid);
    }

    public long GetCreator() => ZNetView.ZdoOf(this)?.GetLong(ZDOVars.s_creator) ?? 0L;

    public bool IsPlacedByPlayer() => GetCreator() != 0L;

    public bool IsCreator()
    {
        Player player = Player.m_localPlayer;
        return player != null && GetCreator() == player.GetPlayerID();
    }

    public GlobalKeys FreeBuildKey() => GlobalKeys.NoBuildCost;
}

public partial class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public Skills.SkillType m_skill;
}

// Effects are sights and sounds: none are made here.
[System.Serializable]
public partial class EffectList
{
}

// Health lives in the ZDO; m_health is the most it can be.
public partial class WearNTear : MonoBehaviour
{
    public float m_health = 100f;

    private float Health(ZDO zdo) => zdo.GetFloat(ZDOVars.s_health, m_health);

    public float GetHealthPercentage()
    {
        ZDO zdo = ZNetView.ZdoOf(this);
        return zdo != null ? Mathf.Clamp01(Health(zdo) / m_health) : 1f;
    }

    public bool Repair()
    {
        ZDO zdo = ZNetView.ZdoOf(this);
        if (zdo == null || Health(zdo) >= m_health)
        {
            return false;
        }

        zdo.Set(ZDOVars.s_health, m_health);
        return true;
    }

    // Takes percent of the full health off; at none left the piece breaks.
    public void Damage(float percent)
    {
        ZDO zdo = ZNetView.ZdoOf(this);
        if (zdo == null)
        {
            return;
        }

        float health = Mathf.Max(0f, Health(zdo) - m_health * percent / 100f);
        zdo.Set(ZDOVars.s_health, health);
        if (health <= 0f)
        {
            GetComponent<ZNetView>().Destroy();
        }
    }
}

public enum DestructibleType
{
    Default = 1,
}

public partial class HitData
{
    [System.Serializable]
    public struct DamageModifiers
    {
    }
}

public partial class Destructible : MonoBehaviour
{
    public DestructibleType m_destructibleType = DestructibleType.Default;
    public float m_health = 1f;
    public int m_minToolTier;
    public HitData.DamageModifiers m_damages;
    public float m_hitNoise;
    public float m_destroyNoise;
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_destroyedEffect = new EffectList();
}

public partial class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
}

[System.Serializable]
public partial class DropTable
{
    [System.Serializable]
    public struct DropData
    {
        public int m_stackMax;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMax = 1;
}

// A ward: within its radius only the player who placed it may build.
public partial class PrivateArea : MonoBehaviour
{
    public static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();

    public float m_radius = 32f;

    private void Awake()
    {
        if (ZNetView.ZdoOf(this) != null)
        {
            m_allAreas.Add(this);
        }
    }

    private void OnDestroy()
    {
        m_allAreas.Remove(this);
    }

    public bool IsEnabled() => ZNetView.ZdoOf(this)?.GetBool(ZDOVars.s_enabled, true) == true;

    public bool HaveLocalAccess()
    {
        // Only the player who placed the ward gets access here, while Valheim's PrivateArea also
        // admits the players the ward permits.
        Piece piece = GetComponent<Piece>();
        return piece != null && piece.IsCreator();
    }

    // Refused within an active ward the player may not use, unless (outside a ward check)
    // another ward there lets the player in. Nothing flashes here.
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        bool allowed = false;
        bool refused = false;
        foreach (PrivateArea area in m_allAreas)
        {
            if (area.IsEnabled() && Utils.DistanceXZ(area.transform.position, point) < area.m_radius + radius)
            {
                allowed |= area.HaveLocalAccess();
                refused |= !area.HaveLocalAccess();
            }
        }

        return !refused || (allowed && !wardCheck);
    }
}

public partial class Location : MonoBehaviour
{
    public static readonly List<Location> m_allLocations = new List<Location>();

    public float m_exteriorRadius = 10f;

    private void Awake()
    {
        m_allLocations.Add(this);
    }

    private void OnDestroy()
    {
        m_allLocations.Remove(this);
    }

    public static bool IsInsideNoBuildLocation(Vector3 point)
    {
        foreach (Location location in m_allLocations)
        {
            // Every Location counts as a no-build zone here, while Valheim counts only locations
            // whose m_noBuild is set.
            if (Utils.DistanceXZ(location.transform.position, point) < location.m_exteriorRadius)
            {
                return true;
            }
        }

        return false;
    }
}

public partial class ShieldGenerator : MonoBehaviour
{
    public static readonly List<ShieldGenerator> m_instances = new List<ShieldGenerator>();

    public float m_radius = 30f;

    private void Awake()
    {
        if (ZNetView.ZdoOf(this) != null)
        {
            m_instances.Add(this);
        }
    }

    private void OnDestroy()
    {
        m_instances.Remove(this);
    }

    public static bool IsInsideShield(Vector3 point)
    {
        foreach (ShieldGenerator shield in m_instances)
        {
            if (Vector3.Distance(shield.transform.position, point) < shield.m_radius)
            {
                return true;
            }
        }

        return false;
    }
}
