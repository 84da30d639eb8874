/*
 * Keeps the mod's English strings under lb_ tokens and hands them to Jötunn's localization through
 * Register, which has to run before T can turn one of these tokens into its word. The three
 * helpers prepare text for messages. OnOff yields a token rather than a word, so its result has to
 * pass through T to read as on or off. Number gives a float the same written form on every
 * machine.
 */
using System.Collections.Generic;
using System.Globalization;
using Jotunn.Managers;

namespace LetsBuild;

// The mod's words, added to the game's localization through Jötunn.
internal static class Texts
{
    /// <summary>
    /// Keys are the tokens without their leading $, which callers add when they use them (OnOff
    /// does this with lb_on and lb_off). The initializer adds each pair with Add, so a repeated key
    /// would throw as soon as the class is first used.
    /// </summary>
    private static readonly Dictionary<string, string> English = new()
    {
        { "lb_on", "on" },
        { "lb_off", "off" },
        { "lb_hammer", "Builder's hammer" },
        { "lb_hammer_desc", "A hammer that never wears out. Held by an admin, it builds for free and flies." },
        { "lb_hammer_restored", "Your builder's hammer is back" },
        { "lb_hammer_no_room", "No room for your builder's hammer" },
        { "lb_admin_only", "Creative building is for admins only" },
        { "lb_creative", "Creative building" },
        { "lb_creative_on", "Creative building on" },
        { "lb_creative_off", "Creative building off" },
        { "lb_fly_until_landed", "Creative building off; you fly until you land" },
        { "lb_camera_loose", "Camera loose" },
        { "lb_camera_fixed", "Camera fixed" },
        { "lb_camera_toggle", "Loose camera" },
        { "lb_grid", "Grid" },
        { "lb_grid_size", "Grid size" },
        { "lb_rotation_step", "Rotation step" },
        { "lb_snap_target", "Snap to" },
        { "lb_snap_centres", "Snap to cell centres" },
        { "lb_snap_corners", "Snap to corners" },
        { "lb_rows", "Rows" },
        { "lb_columns", "Columns" },
        { "lb_plants", "plants" },
        { "lb_plant_snap", "Snap to plants" },
        { "lb_planting_stopped", "Planting stopped" },
        { "lb_bulk_harvest", "Harvest all around" },
        { "lb_replant", "Replant on harvest" },
        { "lb_repaired_around", "Repaired around" },
        { "lb_key_up", "Up" },
        { "lb_key_down", "Down" },
        { "lb_key_left", "Left" },
        { "lb_key_right", "Right" },
        { "lb_grown", "grown" },
        { "lb_ready", "ready" },
        { "lb_ready_in", "ready in" },
        { "lb_grows_back_in", "Grows back in" },
        { "lb_growth", "growth" },
        { "lb_rain", "rain" },
        { "lb_bees", "bees" },
        { "lb_bush", "bush" },
        { "lb_wild_plant_desc", "A wild plant, planted where you want it. It grows back after picking." },
        { "lb_debris_desc", "Found on the ground in the wild, put down where you want it." },
        { "lb_decor_desc", "Grows wild; planted for the looks." },
        { "lb_decor_bush", "Bush" },
        { "lb_decor_bush_heath", "Heath bush" },
        { "lb_decor_bush_plains", "Plains bush" },
        { "lb_decor_shrub", "Shrub" },
        { "lb_decor_shrub_heath", "Heath shrub" },
        { "lb_decor_fir", "Small fir" },
        { "lb_decor_fir_dead", "Small dead fir" },
        { "lb_decor_beech", "Small beech" },
        { "lb_decor_beech2", "Young beech" },
        { "lb_decor_ygga", "Yggdrasil shoot" },
        { "lb_decor_fern", "Ashlands fern" },
        { "lb_sapling_ancient", "Ancient sapling" },
        { "lb_sapling_ancient_desc", "Grows into an ancient swamp tree." },
        { "lb_sapling_ygga", "Yggdrasil sapling" },
        { "lb_sapling_ygga_desc", "Grows into a yggdrasil shoot." },
        { "lb_sapling_autumnbirch", "Autumn birch sapling" },
        { "lb_sapling_autumnbirch_desc", "Grows into a birch in its autumn colours." },
        { "lb_sapling_ashwood", "Ashwood sapling" },
        { "lb_sapling_ashwood_desc", "Grows into an ashwood tree." },
    };

    public static void Register()
    {
        // The words are added only under the language name English.
        LocalizationManager.Instance.GetLocalization().AddTranslation("English", English);
    }

    /// <summary>
    /// Returns a token, not a word: T(OnOff(true)) gives "on" once Register has run.
    /// </summary>
    public static string OnOff(bool on) => on ? "$lb_on" : "$lb_off";

    /// <summary>
    /// Passes text through the game's localization, which replaces $ tokens such as $lb_creative_on
    /// with their registered words.
    /// </summary>
    public static string T(string text) => Localization.instance.Localize(text);

    /// <summary>
    /// "0.##" keeps at most two decimals, drops trailing zeros and adds no grouping: 2.5f gives
    /// "2.5", 1f gives "1", 0.333f gives "0.33" and 1234.5f gives "1234.5". The invariant culture
    /// always writes a point as the decimal mark, whatever the machine's locale.
    /// </summary>
    public static string Number(float value) => value.ToString("0.##", CultureInfo.InvariantCulture);
}
