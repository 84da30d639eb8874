// Stand-in for Jötunn's configs of custom items and pieces, and its names of vanilla stations, tables and categories.
namespace Jotunn.Configs;

public class RequirementConfig
{
    public string Item;
    public int Amount = 1;
    public bool Recover;
}

public class ItemConfig
{
    public string Name;
    public string Description;
    public bool Enabled = true;
    public string CraftingStation;
    public RequirementConfig[] Requirements = new RequirementConfig[0];
}

public class PieceConfig
{
    public string Name;
    public string Description;
    public string PieceTable;
    public string Category;
    public UnityEngine.Sprite Icon;
    public RequirementConfig[] Requirements = new RequirementConfig[0];
}

public static class CraftingStations
{
    public const string Workbench = "piece_workbench";
}

public static class PieceTables
{
    public const string Cultivator = "_CultivatorPieceTable";
}

public static class PieceCategories
{
    public const string Misc = "Misc";
}
