// Stand-in for Valheim's Game as the host runs it (the world started, frames, the character saved and
// the world closed) and PlayerProfile, the character file characters/<name>.fch in the game folder.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public partial class Game
{
    public const float FrameTime = 0.02f;

    private static readonly List<GameObject> s_world = new List<GameObject>();
    private static PlayerProfile s_profile;

    // Where the game's lines go: the output of Run.
    public static TextWriter Output { get; private set; }

    // Starts the world, reads typed commands until `quit` or the end of the input, and closes the world.
    public static void Run(TextReader input, TextWriter output)
    {
        Output = output;
        StartWorld();
        string line;
        while ((line = input.ReadLine()) != null && Commands.Execute(line, output))
        {
        }

        CloseWorld();
        output.Flush();
    }

    public static void Frame()
    {
        Engine.Step(FrameTime);
        ZInput.EndFrame();
    }

    public static void StartWorld()
    {
        ZInput.Reset();
        Add<ZNet>("_ZNet");
        Add<ZoneSystem>("_ZoneSystem");
        Add<EnvMan>("_EnvMan");
        new WorldGenerator();
        Add<Heightmap>("Terrain");
        Add<Location>("NoBuildLocation", new Vector3(-30f, 0f, -30f));

        // ZNetScene and ObjectDB wake once they hold the prefabs (ObjectDB's Awake fires Jötunn's events).
        List<GameObject> prefabs = Prefabs.Build();
        s_world.Add(prefabs[0].transform.root.gameObject);
        ZNetScene scene = Add<ZNetScene>("_ZNetScene", Vector3.zero, false);
        scene.m_prefabs = prefabs;
        scene.gameObject.SetActive(true);
        ObjectDB db = Add<ObjectDB>("_ObjectDB", Vector3.zero, false);
        db.m_items = prefabs.Where(p => p.GetComponent<ItemDrop>() != null).ToList();
        db.gameObject.SetActive(true);

        Add<GameCamera>("Main Camera");
        Canvas hud = Add<Canvas>("_Hud");
        hud.gameObject.AddComponent<Hud>();
        hud.gameObject.AddComponent<KeyHints>();
        hud.gameObject.AddComponent<MessageHud>();

        // The player: a body on the "character" layer, its eyes at 1.6 m, at (0, 0, 0) facing +z.
        GameObject go = new GameObject("Player");
        go.layer = LayerMask.NameToLayer("character");
        go.AddComponent<Rigidbody>();
        CapsuleCollider capsule = go.AddComponent<CapsuleCollider>();
        capsule.center = new Vector3(0f, 0.9f, 0f);
        capsule.height = 1.8f;
        capsule.radius = 0.4f;
        new GameObject("Body", typeof(MeshRenderer)).transform.SetParent(go.transform, false);
        Transform eye = new GameObject("EyePos").transform;
        eye.SetParent(go.transform, false);
        eye.localPosition = new Vector3(0f, 1.6f, 0f);
        go.AddComponent<ZNetView>();
        Player player = go.AddComponent<Player>();
        player.m_eye = eye;
        go.AddComponent<PlayerController>();
        Player.m_localPlayer = player;
        s_world.Add(go);

        s_profile = new PlayerProfile("Builder");
        if (s_profile.LoadPlayerFromDisk())
        {
            s_profile.LoadPlayerData(player);
        }

        Frame();
    }

    private static T Add<T>(string name, Vector3 position = default, bool active = true) where T : Component
    {
        GameObject go = new GameObject(name);
        go.transform.position = position;
        go.SetActive(active);
        s_world.Add(go);
        return go.AddComponent<T>();
    }

    public static string SaveCharacter()
    {
        s_profile.SavePlayerData(Player.m_localPlayer);
        return s_profile.SavePlayerToDisk();
    }

    // Saves, destroys the player (its OnDestroy), then the world and what was put into it.
    public static void CloseWorld()
    {
        if (Player.m_localPlayer != null)
        {
            SaveCharacter();
            Object.Destroy(Player.m_localPlayer.gameObject);
            Frame();
        }

        foreach (ZNetView view in Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
        {
            s_world.Add(view.transform.root.gameObject);
        }

        foreach (GameObject go in s_world.Distinct())
        {
            if (go != null)
            {
                Object.Destroy(go);
            }
        }

        s_world.Clear();
        Frame();
    }
}

public partial class PlayerProfile
{
    public string m_filename;
    private byte[] m_playerData;

    public PlayerProfile(string filename)
    {
        m_filename = filename;
    }

    private string FilePath => Path.Combine("characters", m_filename + ".fch");

    public bool LoadPlayerFromDisk()
    {
        m_playerData = File.Exists(FilePath) ? File.ReadAllBytes(FilePath) : null;
        return m_playerData != null;
    }

    public string SavePlayerToDisk()
    {
        Directory.CreateDirectory("characters");
        File.WriteAllBytes(FilePath, m_playerData ?? new byte[0]);
        return FilePath;
    }

    public void SavePlayerData(Player player)
    {
        ZPackage pkg = new ZPackage();
        player.Save(pkg);
        m_playerData = pkg.GetArray();
    }

    public void LoadPlayerData(Player player)
    {
        player.Load(new ZPackage(m_playerData));
    }
}
