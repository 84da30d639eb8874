// Stand-in for Valheim's terrain (Heightmap), WorldGenerator with its biome sectors, and EnvMan's weather:
// flat ground at y = 0, biomes in 100 m strips along x, weather chosen per 64 m sector and 666 s period.
using System.Collections.Generic;
using UnityEngine;

public partial class Heightmap : MonoBehaviour
{
    [System.Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512,
    }

    public static Heightmap s_terrain;

    // The terrain: a box on the "terrain" layer whose top is y = 0, over x, z in [-2000, 2000]; west of the
    // Meadows (x < -50) the Ocean, a Water surface at y = 1.
    private void Awake()
    {
        s_terrain = this;
        gameObject.layer = LayerMask.NameToLayer("terrain");
        BoxCollider box = gameObject.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, -5f, 0f);
        box.size = new Vector3(4000f, 10f, 4000f);
        GameObject sea = new GameObject("Ocean");
        sea.layer = LayerMask.NameToLayer("Water");
        sea.transform.SetParent(transform, false);
        BoxCollider water = sea.AddComponent<BoxCollider>();
        water.center = new Vector3(-1025f, 0.5f, 0f);
        water.size = new Vector3(1950f, 1f, 4000f);
    }

    public static Heightmap FindHeightmap(Vector3 point)
    {
        return s_terrain != null && Mathf.Abs(point.x) <= 2000f && Mathf.Abs(point.z) <= 2000f ? s_terrain : null;
    }

    public static Biome FindBiome(Vector3 point)
    {
        return WorldGenerator.BiomeAt(point.x);
    }

    public Biome GetBiome(Vector3 point, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
    {
        // oceanLevel and waterAlwaysOcean are ignored and the biome follows x alone, unlike
        // Valheim, where the biome comes from the world generator's noise and the terrain height
        // at the point.
        return WorldGenerator.BiomeAt(point.x);
    }

    // The cultivated field: x, z in [0, 20].
    public bool IsCultivated(Vector3 point)
    {
        // A fixed square in this stub; Valheim reads the heightmap's cultivation paint at the
        // point.
        return point.x >= 0f && point.x <= 20f && point.z >= 0f && point.z <= 20f;
    }

    public float GetVegetationMask(Vector3 point)
    {
        // A fixed 0 or 1 by biome here, while Valheim samples the heightmap's vegetation mask at
        // the point.
        return GetBiome(point) == Biome.AshLands ? 0f : 1f;
    }
}

public partial class WorldGenerator
{
    public static WorldGenerator instance;

    private static readonly Heightmap.Biome[] Strips =
    {
        Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain,
        Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth,
    };

    private readonly Dictionary<(int, int), BiomeSector> m_sectors = new Dictionary<(int, int), BiomeSector>();

    public WorldGenerator()
    {
        instance = this;
    }

    // [-50, 50) Meadows, then a biome every 100 m along x up to 750; Ocean elsewhere.
    public static Heightmap.Biome BiomeAt(float x)
    {
        int strip = Mathf.FloorToInt((x + 50f) / 100f);
        return strip >= 0 && strip < Strips.Length ? Strips[strip] : Heightmap.Biome.Ocean;
    }

    // One object per 64 m cell, of the biome at the cell's centre. Cells whose z index is 5 mod 8
    // (z in [320, 384) + 512 k, away from the start area) carry an overlay forcing ThunderStorm (wet).
    public BiomeSector GetBiomeSector(Vector3 point, bool includeAlt)
    {
        var cell = (Mathf.FloorToInt(point.x / 64f), Mathf.FloorToInt(point.z / 64f));
        if (!m_sectors.TryGetValue(cell, out BiomeSector sector))
        {
            sector = new BiomeSector { m_biome = BiomeAt(cell.Item1 * 64f + 32f) };
            if ((cell.Item2 % 8 + 8) % 8 == 5)
            {
                sector.AltBiomes.Add(new AltBiome { m_forceEnvironment = "ThunderStorm" });
            }

            m_sectors[cell] = sector;
        }

        return sector;
    }

    public static bool IsAshlands(float x, float z)
    {
        // z is ignored here and in IsDeepnorth below; Valheim decides both by distance and
        // direction from the world centre, so it uses both coordinates.
        return BiomeAt(x) == Heightmap.Biome.AshLands;
    }

    public static bool IsDeepnorth(float x, float z)
    {
        return BiomeAt(x) == Heightmap.Biome.DeepNorth;
    }
}

public partial class BiomeSector
{
    public Heightmap.Biome m_biome;
    public List<AltBiome> AltBiomes = new List<AltBiome>();
}

public partial class AltBiome
{
    public string m_forceEnvironment = "";
}

public partial class AltBiomeWorldData
{
    public bool IsReady { get; } = true;
}

[System.Serializable]
public partial class EnvSetup
{
    public string m_name = "";
    public bool m_isWet;
}

[System.Serializable]
public partial class EnvEntry
{
    public EnvSetup m_env;
    public float m_weight = 1f;
    public bool m_ashlandsOverride;
    public bool m_deepnorthOverride;
}

public partial class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public Dictionary<Heightmap.Biome, List<EnvEntry>> m_biomeEnvSetups = new Dictionary<Heightmap.Biome, List<EnvEntry>>();
    public long m_environmentDuration = 666;
    public string m_debugEnv = "";

    // Environments ('*' wet), and per biome "name:weight" entries ('^' Ashlands override).
    private static readonly string[] Environments =
        { "Clear", "Rain*", "ThunderStorm*", "Misty", "SwampRain*", "Snow", "Ashrain", "DeepForest Mist" };

    private static readonly (Heightmap.Biome, string)[] Weather =
    {
        (Heightmap.Biome.Meadows, "Clear:5|Rain:1|Misty:1"),
        (Heightmap.Biome.BlackForest, "Clear:2|Rain:1|DeepForest Mist:2"),
        (Heightmap.Biome.Swamp, "SwampRain:1"),
        (Heightmap.Biome.Mountain, "Snow:1"),
        (Heightmap.Biome.Plains, "Clear:3|Misty:1|ThunderStorm:1"),
        (Heightmap.Biome.Mistlands, "Misty:1|^Ashrain:0"),
        (Heightmap.Biome.AshLands, "Ashrain:1"),
        (Heightmap.Biome.DeepNorth, "Snow:1|^Ashrain:0"),
        (Heightmap.Biome.Ocean, "Clear:2|Rain:1|ThunderStorm:1"),
    };

    private void Awake()
    {
        instance = this;
        foreach (string name in Environments)
        {
            m_environments.Add(new EnvSetup { m_name = name.TrimEnd('*'), m_isWet = name.EndsWith("*") });
        }

        foreach ((Heightmap.Biome biome, string entries) in Weather)
        {
            var list = new List<EnvEntry>();
            foreach (string entry in entries.Split('|'))
            {
                string[] part = entry.Split(':');
                string name = part[0].TrimStart('^');
                list.Add(new EnvEntry
                {
                    m_env = GetEnv(name), m_weight = int.Parse(part[1]),
                    m_ashlandsOverride = entry[0] == '^',
                });
            }

            m_biomeEnvSetups[biome] = list;
        }
    }

    public EnvSetup GetEnv(string name)
    {
        return m_environments.Find(env => env.m_name == name);
    }

    public List<EnvEntry> GetAvailableEnvironments(BiomeSector sector)
    {
        return m_biomeEnvSetups.TryGetValue(sector.m_biome, out List<EnvEntry> list) ? list : new List<EnvEntry>();
    }

    private EnvSetup SelectWeightedEnvironment(List<EnvEntry> environments)
    {
        float total = 0f;
        foreach (EnvEntry entry in environments)
        {
            total += entry.m_weight;
        }

        float pick = Random.Range(0f, total);
        EnvSetup last = null;
        foreach (EnvEntry entry in environments)
        {
            if (entry.m_weight <= 0f)
            {
                continue;
            }

            last = entry.m_env;
            if (pick < entry.m_weight)
            {
                break;
            }

            pick -= entry.m_weight;
        }

        return last;
    }
}
