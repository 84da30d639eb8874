// Stand-in for Jötunn's managers: prefabs and their clones, custom items and pieces put into the
// game's databases, config sync and admin status from the server, icon renders, translations.
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers;

public class PrefabManager
{
    private readonly Dictionary<string, GameObject> _clones = new Dictionary<string, GameObject>();
    private GameObject _root;
    private bool _announced;

    public static PrefabManager Instance { get; private set; } = new PrefabManager();

    public static event Action OnVanillaPrefabsAvailable;

    public GameObject GetPrefab(string name)
    {
        if (_clones.TryGetValue(name, out var clone) && clone != null) return clone;
        var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
        return prefab == null && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : prefab;
    }

    // A copy kept under an inactive root: it never wakes.
    public GameObject CreateClonedPrefab(string name, string baseName)
    {
        var source = GetPrefab(baseName);
        if (source == null)
        {
            Main.Log.LogWarning($"Failed to clone {baseName} as {name}: no such prefab.");
            return null;
        }
        if (_root == null)
        {
            _root = new GameObject("_JotunnPrefabs");
            _root.SetActive(false);
        }
        var copy = UnityEngine.Object.Instantiate(source, _root.transform);
        copy.name = name;
        return _clones[name] = copy;
    }

    internal void VanillaPrefabsAvailable()
    {
        if (!_announced) Main.Raise(OnVanillaPrefabsAvailable);
        _announced = true;
    }

    internal static void Reset()
    {
        if (Instance._root != null) UnityEngine.Object.Destroy(Instance._root);
        Instance = new PrefabManager();
        OnVanillaPrefabsAvailable = null;
    }
}

public class ItemManager
{
    private readonly List<CustomItem> _items = new List<CustomItem>();

    public static ItemManager Instance { get; internal set; } = new ItemManager();

    public bool AddItem(CustomItem customItem)
    {
        if (customItem.ItemDrop == null || _items.Exists(i => i.ItemPrefab.name == customItem.ItemPrefab.name)) return false;
        _items.Add(customItem);
        return true;
    }

    // Items into ObjectDB and ZNetScene, then their recipes, whose station and resources are found now.
    internal void Register()
    {
        var db = ObjectDB.instance;
        foreach (var item in _items)
        {
            item.ItemDrop.m_itemData.m_dropPrefab = item.ItemPrefab;
            if (!db.m_items.Contains(item.ItemPrefab)) db.m_items.Add(item.ItemPrefab);
            ZNetScene.instance.AddPrefab(item.ItemPrefab);
        }
        foreach (var item in _items)
        {
            var recipe = item.Recipe?.Recipe;
            if (recipe == null || db.m_recipes.Contains(recipe)) continue;
            var station = PrefabManager.Instance.GetPrefab(item.Config.CraftingStation ?? "");
            recipe.m_craftingStation = station != null ? station.GetComponent<CraftingStation>() : null;
            recipe.m_resources = Main.Requirements(item.Config.Requirements);
            db.m_recipes.Add(recipe);
        }
    }
}

public class PieceManager
{
    private readonly List<CustomPiece> _pieces = new List<CustomPiece>();

    public static PieceManager Instance { get; private set; } = new PieceManager();

    public static event Action OnPiecesRegistered;

    public bool AddPiece(CustomPiece customPiece)
    {
        if (customPiece.Piece == null || _pieces.Exists(p => p.PiecePrefab.name == customPiece.PiecePrefab.name)) return false;
        _pieces.Add(customPiece);
        return true;
    }

    // Pieces into their tables (found on the tools in ObjectDB) and ZNetScene; then the event.
    internal void Register()
    {
        foreach (var custom in _pieces)
        {
            PieceTable table = null;
            foreach (var prefab in ObjectDB.instance.m_items)
            {
                var tools = prefab.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces;
                if (tools != null && tools.name == custom.PieceTable) table = tools;
            }
            if (table == null)
            {
                Main.Log.LogWarning($"No piece table {custom.PieceTable} for {custom.PiecePrefab.name}.");
                continue;
            }
            custom.Piece.m_resources = Main.Requirements(custom.Config.Requirements);
            if (!table.m_pieces.Contains(custom.PiecePrefab)) table.m_pieces.Add(custom.PiecePrefab);
            ZNetScene.instance.AddPrefab(custom.PiecePrefab);
        }
        Main.Raise(OnPiecesRegistered);
    }

    internal static void Reset()
    {
        Instance = new PieceManager();
        OnPiecesRegistered = null;
    }
}

public class ConfigurationSynchronizationEventArgs : EventArgs;

public class SynchronizationManager
{
    public static SynchronizationManager Instance { get; private set; } = new SynchronizationManager();

    public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

    public static event Action OnAdminStatusChanged;

    public bool PlayerIsAdmin { get; private set; } = true;

    // The host's part: the server's value of an admin-only setting arrives; it is not saved to the file.
    public void Receive(ConfigEntryBase entry, string value)
    {
        if (!Array.Exists(entry.Description.Tags, t => t is ConfigurationManagerAttributes a && a.IsAdminOnly == true)) return;
        var file = entry.ConfigFile;
        var save = file.SaveOnConfigSet;
        file.SaveOnConfigSet = false;
        entry.SetSerializedValue(value);
        file.SaveOnConfigSet = save;
        Main.Raise(OnConfigurationSynchronized, this, new ConfigurationSynchronizationEventArgs());
    }

    // The host's part: the server grants or revokes admin.
    public void SetAdmin(bool admin)
    {
        if (admin == PlayerIsAdmin) return;
        PlayerIsAdmin = admin;
        Main.Raise(OnAdminStatusChanged);
    }

    internal static void Reset()
    {
        Instance = new SynchronizationManager();
        OnConfigurationSynchronized = null;
        OnAdminStatusChanged = null;
    }
}

public class RenderManager
{
    public static readonly Quaternion IsometricRotation = Quaternion.Euler(23f, 51f, 25.8f);

    public static RenderManager Instance { get; } = new RenderManager();

    // A renderer is not rebuilt: the icon is a blank texture.
    public Sprite Render(RenderRequest renderRequest)
        => Sprite.Create(new Texture2D(128, 128, TextureFormat.RGBA32, false), new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f));

    public class RenderRequest
    {
        public RenderRequest(GameObject target)
        {
        }

        public Quaternion Rotation { get; set; }
        public bool UseCache { get; set; }
        public BepInPlugin TargetPlugin { get; set; }
    }
}

public class LocalizationManager
{
    private readonly CustomLocalization _localization = new CustomLocalization();

    public static LocalizationManager Instance { get; } = new LocalizationManager();

    /// <summary>
    /// One shared localization is given to every caller. Jötunn keeps a separate one for each mod,
    /// found from the calling plugin.
    /// </summary>
    public CustomLocalization GetLocalization() => _localization;
}
