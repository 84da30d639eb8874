// Stand-in for Jötunn's entities: an item cloned from a vanilla one with its recipe, a piece, a translation.
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities;

public class CustomRecipe
{
    public Recipe Recipe { get; set; }
}

public class CustomItem
{
    // The clone gets the config's name and description; its recipe's station and resources are found when it is added.
    public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
    {
        Config = itemConfig;
        ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
        ItemDrop = ItemPrefab?.GetComponent<ItemDrop>();
        if (ItemDrop == null) return;
        var shared = ItemDrop.m_itemData.m_shared;
        if (!string.IsNullOrEmpty(itemConfig.Name)) shared.m_name = itemConfig.Name;
        if (!string.IsNullOrEmpty(itemConfig.Description)) shared.m_description = itemConfig.Description;
        if (itemConfig.Requirements.Length == 0) return;
        var recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = "Recipe_" + name;
        recipe.m_item = ItemDrop;
        recipe.m_amount = 1;
        recipe.m_enabled = itemConfig.Enabled;
        Recipe = new CustomRecipe { Recipe = recipe };
    }

    internal ItemConfig Config { get; }
    public GameObject ItemPrefab { get; }
    public ItemDrop ItemDrop { get; }
    public CustomRecipe Recipe { get; set; }
}

public class CustomPiece
{
    // The prefab's Piece gets the config's name, description, icon and category; its resources are found when it is added.
    public CustomPiece(GameObject prefab, bool fixReference, PieceConfig pieceConfig)
    {
        Config = pieceConfig;
        PiecePrefab = prefab;
        PieceTable = pieceConfig.PieceTable;
        Piece = prefab?.GetComponent<Piece>();
        if (Piece == null) return;
        if (!string.IsNullOrEmpty(pieceConfig.Name)) Piece.m_name = pieceConfig.Name;
        if (!string.IsNullOrEmpty(pieceConfig.Description)) Piece.m_description = pieceConfig.Description;
        if (pieceConfig.Icon != null) Piece.m_icon = pieceConfig.Icon;
        if (System.Enum.TryParse(pieceConfig.Category, out Piece.PieceCategory category)) Piece.m_category = category;
    }

    internal PieceConfig Config { get; }
    public GameObject PiecePrefab { get; }
    public Piece Piece { get; }
    public string PieceTable { get; }
}

public class CustomLocalization
{
    // The game speaks English: those words go into its Localization.
    public void AddTranslation(string language, Dictionary<string, string> tokenValue)
    {
        if (language != "English") return;
        foreach (var pair in tokenValue) Localization.instance.AddWord(pair.Key, pair.Value);
    }
}
