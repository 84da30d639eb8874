// Stand-in for Valheim's network layer (ZNet, ZDO, ZNetView, ZNetScene, ZoneSystem, ZPackage):
// one local world, its clock, and a key/value store per object; nothing goes over a network.
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public static class StringExtensionMethods
{
    // A hash that is the same in every run (FNV-1a over the characters).
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            // This is FNV-1a, while Valheim's GetStableHashCode uses its own two-part string hash,
            // so these numbers differ from the game's and match only among callers of this method.
            int hash = (int)2166136261;
            foreach (char c in text)
            {
                hash = (hash ^ c) * 16777619;
            }

            return hash;
        }
    }
}

public partial class World
{
    public AltBiomeWorldData m_biomeData = new AltBiomeWorldData();
}

public partial class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static World World { get; set; }

    // World time in seconds: it runs with the frames, and `skip` jumps it.
    public double m_netTime;

    private void Awake()
    {
        instance = this;
        World = new World();
    }

    private void Update()
    {
        m_netTime += Time.deltaTime;
    }

    public void AddTime(double seconds)
    {
        m_netTime += seconds;
    }

    public double GetTimeSeconds()
    {
        return m_netTime;
    }

    public System.DateTime GetTime()
    {
        return new System.DateTime((long)(m_netTime * 1e7));
    }
}

public struct ZDOID
{
    public uint ID;
}

public partial class ZDO
{
    private static uint s_lastId;

    public ZDOID m_uid;
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    public ZDO()
    {
        m_uid.ID = ++s_lastId;
    }

    private T Get<T>(int hash, T defaultValue)
    {
        return m_values.TryGetValue(hash, out object value) && value is T typed ? typed : defaultValue;
    }

    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => GetInt(hash, defaultValue ? 1 : 0) != 0;

    public void Set(int hash, long value) => m_values[hash] = value;
    public void Set(int hash, float value) => m_values[hash] = value;
    public void Set(int hash, int value) => m_values[hash] = value;
    public void Set(int hash, bool value) => m_values[hash] = value ? 1 : 0;
}

public static partial class ZDOVars
{
    public static readonly int s_pickedTime = "picked_time".GetStableHashCode();
    public static readonly int s_picked = "picked".GetStableHashCode();
    public static readonly int s_enabled = "enabled".GetStableHashCode();
    public static readonly int s_plantTime = "plantTime".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_lastTime = "lastTime".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
}

public partial class ZNetView : MonoBehaviour
{
    // Set while a placement ghost is made, so that it gets no ZDO and stays out of the world.
    public static bool m_forceDisableInit;

    private ZDO m_zdo;
    [System.NonSerialized] private bool m_ready;

    private void Awake()
    {
        GetZDO();
    }

    // Made on first need, so that the object's other components may ask in their own Awake.
    public ZDO GetZDO()
    {
        if (!m_ready)
        {
            m_ready = true;
            m_zdo = m_forceDisableInit ? null : new ZDO();
        }

        return m_zdo;
    }

    public bool IsValid() => GetZDO() != null;


    public void Destroy()
    {
        // Only the local object is removed here, while Valheim's ZNetView hands it to ZNetScene,
        // which also takes the ZDO out of the world.
        m_zdo = null;
        Object.Destroy(gameObject);
    }

    internal static ZDO ZdoOf(Component component)
    {
        ZNetView view = component.GetComponent<ZNetView>();
        return view != null ? view.GetZDO() : null;
    }
}

public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake()
    {
        instance = this;
    }

    public GameObject GetPrefab(string name) => Find(m_prefabs, name);

    public void AddPrefab(GameObject prefab)
    {
        if (!m_prefabs.Contains(prefab))
        {
            m_prefabs.Add(prefab);
        }
    }

    // A prefab by name from the list, which others add to.
    internal static GameObject Find(List<GameObject> list, string name) => list.Find(prefab => prefab != null && prefab.name == name);
}

public enum GlobalKeys
{
    NoBuildCost,
    NoCraftCost,
}

public partial class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    private void Awake()
    {
        instance = this;
    }

    // No global key is set in this world.
    public bool GetGlobalKey(GlobalKeys key) => false;
}

public partial class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() : this(new byte[0])
    {
    }

    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public void Write(int data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data);

    public int ReadInt() => m_reader.ReadInt32();
    public float ReadSingle() => m_reader.ReadSingle();
    public string ReadString() => m_reader.ReadString();

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }
}
