/*
 * Declares every option of the mod and binds it to a BepInEx ConfigFile in one Bind call, which
 * must run before any field is read. Until then each entry field holds null, so reading it earlier
 * throws. Options bound through Rule are flagged admin-only for the configuration manager, get "
 * Synced from the server." added to their description, and are recorded so IsServerRule can tell
 * them apart from per-player options bound through Bind. Every setting change on the file raises
 * Version, a counter other code can compare against a stored copy. Every section and key name
 * passes through Safe before it reaches BepInEx.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace LetsBuild;

// All user-facing options.
internal static class Settings
{
  /// <summary>
  /// Section names are written into the config file as they stand, so renaming one moves its
  /// entries to a new section, and values saved under the old name are no longer read.
  /// </summary>
  private const string HammerSection = "1 - Builders hammer";
  private const string PrecisionSection = "2 - Precision building";
  private const string PlantingSection = "3 - Planting";
  private const string HarvestSection = "4 - Harvesting";
  private const string EverythingSection = "5 - Plant everything";
  private const string SpacingSection = "6 - Wild plant spacing";
  private const string RepairSection = "7 - Area repair";
  private const string GrowthSection = "8 - Growth";

  /// <summary>
  /// Every field from here down is assigned only inside Bind; the null! initialisers just silence
  /// nullable warnings and leave the field null until then.
  /// </summary>
  public static ConfigEntry<bool> Craftable = null!;
  public static ConfigEntry<bool> Fly = null!;
  public static ConfigEntry<KeyboardShortcut> CameraKey = null!;
  public static ConfigEntry<bool> CreativeActive = null!;
  public static ConfigEntry<KeyboardShortcut> CreativeKey = null!;

  // 2 - Precision building
  public static ConfigEntry<bool> PrecisionEnabled = null!;
  public static ConfigEntry<bool> GridActive = null!;
  public static ConfigEntry<float> GridSize = null!;
  public static ConfigEntry<bool> SnapToCellCenters = null!;
  public static ConfigEntry<float> RotationStep = null!;
  public static ConfigEntry<bool> ShowGrid = null!;
  public static ConfigEntry<int> GridRadiusCells = null!;
  public static ConfigEntry<Color> GridColor = null!;
  public static ConfigEntry<Color> NodeColor = null!;
  public static ConfigEntry<bool> ShowKeyHints = null!;

  public static ConfigEntry<KeyboardShortcut> GridKey = null!;
  public static ConfigEntry<KeyboardShortcut> GridSizeKey = null!;
  public static ConfigEntry<KeyboardShortcut> RotationKey = null!;
  public static ConfigEntry<KeyboardShortcut> SnapTargetKey = null!;

  // 3 - Planting
  public static ConfigEntry<bool> PlantingEnabled = null!;
  public static ConfigEntry<int> Rows = null!;
  public static ConfigEntry<int> Columns = null!;
  public static ConfigEntry<bool> SnapToPlants = null!;
  public static ConfigEntry<bool> AlignToWorld = null!;
  public static ConfigEntry<bool> PreventInvalidPlanting = null!;
  public static ConfigEntry<bool> PlantingUsesStamina = null!;
  public static ConfigEntry<bool> PlantingUsesDurability = null!;
  public static ConfigEntry<int> MaxPlantsPerClick = null!;
  public static ConfigEntry<int> PlantsPerFrame = null!;
  public static ConfigEntry<bool> ShowGrowthInfo = null!;
  public static ConfigEntry<bool> ShowPickedPlants = null!;

  public static ConfigEntry<KeyboardShortcut> MoreRowsKey = null!;
  public static ConfigEntry<KeyboardShortcut> FewerRowsKey = null!;
  public static ConfigEntry<KeyboardShortcut> MoreColumnsKey = null!;
  public static ConfigEntry<KeyboardShortcut> FewerColumnsKey = null!;

  // 4 - Harvesting
  public static ConfigEntry<bool> BulkHarvest = null!;
  public static ConfigEntry<KeyboardShortcut> BulkHarvestModifier = null!;
  public static ConfigEntry<float> HarvestRadius = null!;
  public static ConfigEntry<bool> HarvestSameKindOnly = null!;

  public static ConfigEntry<bool> ReplantOnHarvest = null!;
  public static ConfigEntry<KeyboardShortcut> ReplantKey = null!;

  // 6 - Wild plant spacing. The spacing each kind of plant is laid out with, in metres.
  public static readonly Dictionary<string, ConfigEntry<float>> WildSpacing = new();

  // 7 - Area repair.
  public static ConfigEntry<bool> AreaRepair = null!;
  public static ConfigEntry<float> RepairRadius = null!;
  public static ConfigEntry<bool> RepairCosts = null!;

  // 8 - Growth.
  public static ConfigEntry<bool> RainGrowth = null!;
  public static ConfigEntry<float> RainGrowthSpeed = null!;
  public static ConfigEntry<bool> BeeGrowth = null!;
  public static ConfigEntry<float> BeeGrowthSpeed = null!;
  public static ConfigEntry<float> BeeRange = null!;

  // 5 - Plant everything.
  public static ConfigEntry<bool> PlantWildPlants = null!;
  public static ConfigEntry<int> BushCost = null!;
  public static ConfigEntry<int> MushroomCost = null!;
  public static ConfigEntry<int> FlowerCost = null!;
  public static ConfigEntry<bool> PlantDebris = null!;
  public static ConfigEntry<int> DebrisCost = null!;
  public static ConfigEntry<bool> PlantDecorations = null!;
  public static ConfigEntry<bool> ExtraSaplings = null!;
  public static ConfigEntry<bool> CropsAnyBiome = null!;
  public static ConfigEntry<bool> SaplingsAnyBiome = null!;
  public static ConfigEntry<bool> NeedCultivatedGround = null!;
  public static ConfigEntry<bool> NeedOpenSky = null!;
  public static ConfigEntry<bool> NeedGrowSpace = null!;
  public static ConfigEntry<float> CropGrowTime = null!;
  public static ConfigEntry<float> SaplingGrowTime = null!;

  // Every entry bound through Rule: admin-only settings whose values come from the server.
  private static readonly List<ConfigEntryBase> ServerRules = new();

  /// <summary>
  /// A scan of ServerRules, so only entries created through Rule return true; an entry bound
  /// through Bind, or from another config file, returns false.
  /// </summary>
  public static bool IsServerRule(ConfigEntryBase entry) => ServerRules.Contains(entry);
  /// <summary>
  /// The file handed to Bind, kept for code that needs the file itself rather than single entries.
  /// </summary>
  public static ConfigFile File { get; private set; } = null!;

  // Bumped on every setting change.
  public static int Version { get; private set; }

  public static void Bind(ConfigFile file)
  {
    File = file;
    // Each call to Bind adds another handler, so after two calls every change would raise Version
    // by two, and ServerRules would hold both sets of entries.
    file.SettingChanged += (_, _) => Version++;

    // Uses the Rule overload that takes a section, which keeps this server rule under the hammer
    // section instead of the plant-everything one.
    Craftable = Rule(file, HammerSection, "Craftable", true,
      "Add a recipe at the workbench. Off leaves the hammer spawn only, which is the safer shape on a server shared with other people.");
    // Bound through Bind, so this and the other non-Rule entries stay local per player and are not
    // listed as server rules.
    Fly = Bind(file, HammerSection, "Enable flight", true,
      "Turn flight on along with free building. Off leaves flight alone and only makes building free.");
    CameraKey = Bind(file, HammerSection, "Camera key", new KeyboardShortcut(KeyCode.P),
      "With the hammer in hand, loosens the camera from the character and fixes it back. Loose, WASD, jump and crouch fly the camera; building works as always.");
    CreativeActive = Bind(file, HammerSection, "Creative building", true,
      "Whether holding the hammer switches on flight and free building. Off, it is an ordinary hammer that never wears out. The creative key flips this in the game, and the choice is kept.");
    CreativeKey = Bind(file, HammerSection, "Creative key", new KeyboardShortcut(KeyCode.O),
      "With the hammer in hand, switches creative building on and off.");

    PrecisionEnabled = Bind(file, PrecisionSection, "Enabled", true,
      "Grid snapping and finer rotation steps with the hammer.");
    GridActive = Bind(file, PrecisionSection, "Grid active", false,
      "Whether the grid is switched on. The grid key flips this, and the choice is remembered across sessions.");
    // BepInEx clamps values to the acceptable range when they are set or read from the file. A
    // saved 10 comes back as 8, and 0.01 as 0.05. Every size the description lists lies inside the
    // range.
    GridSize = Bind(file, PrecisionSection, "Grid size", 0.5f,
      "Edge length of one grid cell in metres. The grid size key cycles through 0.125, 0.25, 0.5, 1 and 2.",
      new AcceptableValueRange<float>(0.05f, 8f));
    SnapToCellCenters = Bind(file, PrecisionSection, "Snap to cell centres", false,
      "Snap to the middle of a cell instead of to the corners where lines cross.");
    // The range 0.5 to 90 holds every step the description lists, down to 1.
    RotationStep = Bind(file, PrecisionSection, "Rotation step", 22.5f,
      "Degrees per mouse wheel step while placing. 22.5 is the game's own. The rotation key cycles through 90, 45, 22.5, 15, 5 and 1.",
      new AcceptableValueRange<float>(0.5f, 90f));
    ShowGrid = Bind(file, PrecisionSection, "Show grid", true,
      "Draw the grid lines on the surface you are aiming at while the grid is active.");
    GridRadiusCells = Bind(file, PrecisionSection, "Grid radius", 6,
      "How many cells the drawn grid reaches out from the aim point.",
      new AcceptableValueRange<int>(1, 20));
    // The alpha of 0.27 makes the grid lines mostly see-through. The snap point colour below uses
    // the three-argument Color constructor, which leaves alpha at 1.
    GridColor = Bind(file, PrecisionSection, "Grid colour", new Color(1f, 1f, 1f, 0.27f),
      "Colour of the grid lines.");
    NodeColor = Bind(file, PrecisionSection, "Snap point colour", new Color(1f, 0.85f, 0.2f),
      "Colour of the marker on the point the piece snaps to.");
    ShowKeyHints = Bind(file, PrecisionSection, "Show key hints", true,
      "Show a small list of this mod's keys while a building tool is in hand.");

    GridKey = Bind(file, PrecisionSection, "Grid key", new KeyboardShortcut(KeyCode.H),
      "Switches the grid on and off. With a cultivator in hand it switches snapping to existing plants instead.");
    GridSizeKey = Bind(file, PrecisionSection, "Grid size key", new KeyboardShortcut(KeyCode.N),
      "Cycles the grid size.");
    RotationKey = Bind(file, PrecisionSection, "Rotation step key", new KeyboardShortcut(KeyCode.J),
      "Cycles the rotation step.");
    SnapTargetKey = Bind(file, PrecisionSection, "Snap target key", new KeyboardShortcut(KeyCode.U),
      "Switches between snapping to corners and to cell centres.");

    PlantingEnabled = Bind(file, PlantingSection, "Enabled", true,
      "Plant several crops, saplings or bushes at once in an even grid.");
    // Rows and Columns are each clamped to 1..50, so their product can reach 50 x 50 = 2500. That
    // is above 200, the highest value Max plants per click can hold.
    Rows = Bind(file, PlantingSection, "Rows", 1, "Rows planted with one click.",
      new AcceptableValueRange<int>(1, 50));
    Columns = Bind(file, PlantingSection, "Columns", 1, "Columns planted with one click.",
      new AcceptableValueRange<int>(1, 50));
    SnapToPlants = Bind(file, PlantingSection, "Snap to plants", true,
      "Line a new planting up with the plants already standing next to it, at exactly the distance they need to grow.");
    AlignToWorld = Bind(file, PlantingSection, "Align to world", false,
      "Lay new grids along the world's north-south axis instead of along the direction the preview is turned. Grids that snap to plants follow those.");
    PreventInvalidPlanting = Bind(file, PlantingSection, "Prevent invalid planting", true,
      "Do not plant where the plant could never grow: wrong biome, no sky, too little space, not cultivated. Such spots are shown in red.");
    // The stamina and durability costs are server rules, unlike the grid sizes beside them, so
    // every player on a server shares one value.
    PlantingUsesStamina = Rule(file, PlantingSection, "Use stamina", true,
      "Every extra plant costs the same stamina a single one does.");
    PlantingUsesDurability = Rule(file, PlantingSection, "Use durability", true,
      "Every extra plant wears the cultivator like a single one does.");
    // Both the default and the top of the range are 200.
    MaxPlantsPerClick = Bind(file, PlantingSection, "Max plants per click", 200,
      "Upper limit for rows x columns. Every preview is checked while you aim, so the limit keeps large grids from making the game stutter.",
      new AcceptableValueRange<int>(1, 200));
    PlantsPerFrame = Bind(file, PlantingSection, "Plants per frame", 4,
      "How many of the extra plants are put down per frame. Lower it if large grids make the game stutter.",
      new AcceptableValueRange<int>(1, 100));
    ShowGrowthInfo = Bind(file, PlantingSection, "Show growth info", true,
      "Show how far a plant has grown and when a picked bush bears again.");
    ShowPickedPlants = Bind(file, PlantingSection, "Show picked plants", true,
      "A picked thistle, dandelion, mushroom, smoke puff or fiddlehead leaves its stump - the lower half of the plant - until it grows back, instead of vanishing, and the stump shows when it grows back. Wild ones too. Off, they vanish as in the game.");

    MoreRowsKey = Bind(file, PlantingSection, "More rows key", new KeyboardShortcut(KeyCode.UpArrow),
      "Adds a row while a plant is selected.");
    FewerRowsKey = Bind(file, PlantingSection, "Fewer rows key", new KeyboardShortcut(KeyCode.DownArrow),
      "Removes a row while a plant is selected.");
    MoreColumnsKey = Bind(file, PlantingSection, "More columns key", new KeyboardShortcut(KeyCode.RightArrow),
      "Adds a column while a plant is selected.");
    FewerColumnsKey = Bind(file, PlantingSection, "Fewer columns key", new KeyboardShortcut(KeyCode.LeftArrow),
      "Removes a column while a plant is selected.");

    BulkHarvest = Bind(file, HarvestSection, "Bulk harvest", true,
      "Hold the modifier while picking to pick everything ripe around it.");
    BulkHarvestModifier = Bind(file, HarvestSection, "Bulk harvest modifier", new KeyboardShortcut(KeyCode.LeftShift),
      "Hold this while pressing use on a crop, bush or beehive.");
    HarvestRadius = Bind(file, HarvestSection, "Harvest radius", 5f,
      "Metres around the picked plant that bulk harvest reaches.",
      new AcceptableValueRange<float>(1f, 20f));
    HarvestSameKindOnly = Bind(file, HarvestSection, "Same kind only", false,
      "Bulk harvest only picks plants of the kind you picked. Off picks every ripe crop and bush in range.");

    ReplantOnHarvest = Bind(file, HarvestSection, "Replant on harvest", false,
      "Put a new seed into the ground where a crop was picked, if you carry one.");
    // KeyCode.None leaves the shortcut unbound, so it never fires until the player assigns a key.
    ReplantKey = Bind(file, HarvestSection, "Replant key", new KeyboardShortcut(KeyCode.None),
      "Switches replanting on and off. Unbound by default.");

    // 6 - Wild plant spacing, one entry per prefab.
    foreach (var (prefab, name, spacing) in new[]
    {
      ("RaspberryBush", "Raspberry bush", 1.5f),
      ("BlueberryBush", "Blueberry bush", 1.5f),
      ("CloudberryBush", "Cloudberry bush", 1f),
      ("LingonberryBush", "Lingonberry bush", 1.5f),
      ("Pickable_Mushroom", "Mushroom", 0.5f),
      ("Pickable_Mushroom_yellow", "Yellow mushroom", 0.5f),
      ("Pickable_Mushroom_blue", "Blue mushroom", 0.5f),
      ("Pickable_Thistle", "Thistle", 0.75f),
      ("Pickable_Dandelion", "Dandelion", 0.75f),
      ("Pickable_SmokePuff", "Smoke puff", 1f),
      ("Pickable_Fiddlehead", "Fiddlehead", 1f),
      ("Pickable_Branch", "Branch", 0.5f),
      ("Pickable_Flint", "Flint", 0.5f),
      ("Pickable_Stone", "Stone", 0.5f),
    })
    {
      // The dictionary is keyed by prefab name, while the config file shows the readable name.
      // Lookups in code therefore use names like "Pickable_Thistle". Renaming a readable name here
      // creates a new key and drops the spacing saved under the old one. Each entry is clamped to
      // 0.1..5 metres, so a saved 0 comes back as 0.1.
      WildSpacing[prefab] = Bind(file, SpacingSection, name, spacing,
        "Metres between two of these in a planting grid.",
        new AcceptableValueRange<float>(0.1f, 5f));
    }

    // From here, repair and growth options use the Rule overload with an explicit section. The
    // plant-everything options below use the shorter overload, which supplies that section itself.
    AreaRepair = Rule(file, RepairSection, "Enabled", true,
      "Repairing a piece with the hammer also repairs every damaged piece around it. No crafting station needs to be near.");
    // With the range 1..50, a saved 0 comes back as 1 metre, so area repair always reaches at
    // least that far while enabled.
    RepairRadius = Rule(file, RepairSection, "Radius", 10f,
      "Metres around the repaired piece that area repair reaches.",
      new AcceptableValueRange<float>(1f, 50f));
    RepairCosts = Rule(file, RepairSection, "Costs stamina and wear", false,
      "Each piece repaired around the one you repair costs the stamina and hammer wear of a single repair, and area repair stops when either runs out. Off, only the piece you repair yourself costs anything.");

    RainGrowth = Rule(file, GrowthSection, "Rain speeds growth", true,
      "Everything planted grows faster while it rains on it, by the game's own weather where it stands - also while nobody is near. Not under a roof.");
    // A factor on growth speed, 1 to 10. At the default 2, a plant that needs one hour to grow
    // needs half an hour under rain.
    RainGrowthSpeed = Rule(file, GrowthSection, "Growth in rain", 2f,
      "How many times as fast plants grow while it rains on them. 2 is twice as fast.",
      new AcceptableValueRange<float>(1f, 10f));
    BeeGrowth = Rule(file, GrowthSection, "Bees speed growth", true,
      "Everything planted near a beehive whose bees are working takes less time to grow. Working as the game decides for honey: the right biome and enough open space above the hive. The bee boxes of BetrValheim count once a queen lives in them and it is warm enough. More hives do not add up.");
    // At 1.5, a one-hour plant needs 40 minutes (60 / 1.5).
    BeeGrowthSpeed = Rule(file, GrowthSection, "Growth near bees", 1.5f,
      "How many times as fast plants grow near working bees. 1.5 is half as fast again.",
      new AcceptableValueRange<float>(1f, 10f));
    BeeRange = Rule(file, GrowthSection, "Bee range", 20f,
      "Metres around a beehive in which plants grow faster.",
      new AcceptableValueRange<float>(1f, 50f));

    // The four-argument call binds to the Rule overload without a section, so this and every
    // option below land in the plant-everything section.
    PlantWildPlants = Rule(file, "Plant wild plants", true,
      "Berry bushes, mushrooms, thistle, dandelion, smoke puffs and fiddleheads can be planted with the cultivator.");
    BushCost = Rule(file, "Bush cost", 5, "Berries it takes to plant a berry bush.",
      new AcceptableValueRange<int>(1, 100));
    MushroomCost = Rule(file, "Mushroom cost", 3, "Mushrooms it takes to plant a mushroom.",
      new AcceptableValueRange<int>(1, 100));
    FlowerCost = Rule(file, "Flower cost", 3, "Thistle, dandelions, smoke puffs or fiddleheads it takes to plant one.",
      new AcceptableValueRange<int>(1, 100));
    PlantDebris = Rule(file, "Plant debris", true,
      "Branches, flint and stones can be placed with the cultivator. Branches and flint grow back like in the wild; a stone is gone once picked up.");
    DebrisCost = Rule(file, "Debris cost", 3, "Wood, flint or stone it takes to place one branch, flint or stone.",
      new AcceptableValueRange<int>(1, 100));
    PlantDecorations = Rule(file, "Plant decorations", true,
      "Small bushes, shrubs, young trees and the ashlands fern can be planted with the cultivator. They cost at least as much wood as chopping them can give back.");
    ExtraSaplings = Rule(file, "Extra saplings", true,
      "Ancient, yggdrasil, autumn birch and ashwood saplings for the cultivator.");
    CropsAnyBiome = Rule(file, "Crops grow in every biome", false,
      "Crops ignore their home biome. Heat and cold still count unless a shield covers them.");
    SaplingsAnyBiome = Rule(file, "Saplings grow in every biome", false,
      "Tree saplings ignore their home biome.");
    NeedCultivatedGround = Rule(file, "Crops need cultivated ground", true,
      "Off lets crops be planted and grow on any ground.");
    NeedOpenSky = Rule(file, "Plants need open sky", true,
      "Off lets plants grow under a roof.");
    NeedGrowSpace = Rule(file, "Plants need space", true,
      "Off lets plants grow however close anything stands to them.");
    // A multiplier on time rather than speed, the inverse of the growth factors above: 0.5 halves
    // the time, and 2 doubles it.
    CropGrowTime = Rule(file, "Crop grow time", 1f,
      "Multiplier on how long crops take to grow. 0.5 is twice as fast.",
      new AcceptableValueRange<float>(0.05f, 10f));
    SaplingGrowTime = Rule(file, "Sapling grow time", 1f,
      "Multiplier on how long saplings take to grow into trees.",
      new AcceptableValueRange<float>(0.05f, 10f));
  }

  /// <summary>
  /// Passes the range through unchanged; a null range means BepInEx accepts any value of the type.
  /// </summary>
  private static ConfigEntry<T> Bind<T>(ConfigFile file, string section, string key, T value,
    string description, AcceptableValueBase? range = null)
    => file.Bind(Safe(section), Safe(key), value, new ConfigDescription(description, range));

  /// <summary>
  /// Overload resolution picks this one for calls like Rule(file, "Bush cost", 5, ...), because the
  /// other overload would need an int where the key string goes. With a string-typed value, a call
  /// with five strings would instead bind to the section overload below.
  /// </summary>
  private static ConfigEntry<T> Rule<T>(ConfigFile file, string key, T value, string description,
    AcceptableValueBase? range = null)
    => Rule(file, EverythingSection, key, value, description, range);

  // Admin-only in the configuration manager; the entry is remembered as a server rule.
  private static ConfigEntry<T> Rule<T>(ConfigFile file, string section, string key, T value,
    string description, AcceptableValueBase? range = null)
  {
    // The configuration manager reads this attributes object from the description's tags;
    // IsAdminOnly marks the entry as one only an admin may edit there.
    var attributes = new ConfigurationManagerAttributes { IsAdminOnly = true };
    // The suffix is appended to every server rule's description, so it also appears as the comment
    // above the entry in the config file.
    var entry = file.Bind(Safe(section), Safe(key), value,
      new ConfigDescription(description + " Synced from the server.", range, attributes));
    // Recorded only after binding, so ServerRules holds the same entry object that is returned and
    // stored in the field, which is what IsServerRule compares against.
    ServerRules.Add(entry);
    return entry;
  }

  // BepInEx rejects some characters in section and key names; they are replaced with spaces.
  private static string Safe(string name)
  {
    // The forbidden characters are the equals sign, newline, tab, backslash, double quote, single
    // quote and both square brackets.
    const string forbidden = "=\n\t\\\"'[]";
    // Fast path: a name without any of these is returned unchanged, with no allocation and no
    // warning. None of the section and key names in this file contain one, so each passes through
    // here.
    if (name.IndexOfAny(forbidden.ToCharArray()) < 0) return name;

    var cleaned = new StringBuilder(name.Length);
    // Each forbidden character becomes a space rather than being dropped, so "a=b" turns into "a
    // b" instead of "ab".
    foreach (var character in name) cleaned.Append(forbidden.IndexOf(character) < 0 ? character : ' ');
    // Trim removes the spaces left at either end, so "[Grid]" becomes " Grid " and then "Grid".
    // That also means two different names can end up as the same key.
    var result = cleaned.ToString().Trim();
    // Warns once per call with both the name asked for and the name used, so a renamed entry can
    // be found in the file.
    Log.Warning($"Config name \"{name}\" contains characters BepInEx forbids; using \"{result}\" instead.");
    return result;
  }
}
