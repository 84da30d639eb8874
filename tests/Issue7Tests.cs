/*
 * Tests for planting a grid of plants with the cultivator. The arrow keys set rows and columns,
 * and the spacing comes from the plant. There is a per-click cap, and each growing rule turns the
 * main ghost's reason and the copies red. A new grid snaps to a bed beside it, and planting stops
 * when seeds or stamina run out. Objects and Lattice turn near lines into sorted lists so that a
 * whole grid can be compared at once.
 */
using Xunit;

namespace LetsBuild.Tests;

public class Issue7Tests
{
    /// <summary>
    /// The {0} slot takes the number of seeds given; the player stands at 5 0 2 and looks at 5 0 5.
    /// </summary>
    private const string Carrots = "give Cultivator; equip Cultivator; give CarrotSeeds {0}; build sapling_carrot; pos 5 0 2; look 5 0 5; ";
    /// <summary>
    /// Two rows and two columns added to the single plant give a 3 × 3 grid.
    /// </summary>
    private const string ThreeByThree = "key UpArrow; key UpArrow; key RightArrow; key RightArrow; ";

    /// <summary>
    /// Near lines ending in the given state, sorted so the order of listing does not matter.
    /// </summary>
    private static string[] Objects(string output, string state) =>
        Host.Lines(output, "object").Where(line => line.EndsWith(state)).OrderBy(line => line).ToArray();

    /// <summary>
    /// The nine spots of a 3 × 3 grid from 5.00 at the carrot's 0.73 spacing: 5.00, 5.73 and 6.46
    /// on each axis.
    /// </summary>
    private static string[] Lattice(string state) =>
        (from x in new[] { "5.00", "5.73", "6.46" } from z in new[] { "5.00", "5.73", "6.46" }
         select $"sapling_carrot {x} 0.00 {z} {state}").OrderBy(line => line).ToArray();

    [Fact]
    public void ArrowKeysPlantAPaidGridAtTheCarrotsSpacing()
    {
        var output = Host.Play(string.Format(Carrots, 20) + ThreeByThree + "wait 0.5; near 4; hud; click; wait 1; near 4; inv; status");

        Assert.Contains("message: Rows 3  ×  Columns 3", output);
        // Only the output before the first hint line is used, so these are the ghost copies from
        // before the click.
        Assert.Equal(Lattice("valid"), Objects(output.Split("hint:")[0], " valid"));
        Assert.Equal("Carrot seeds 9", Host.Last(output, "cost"));
        Assert.Equal(Lattice("grown 0 %"), Objects(output, "grown 0 %"));
        Assert.Contains("item: CarrotSeeds x11", output);
        // Nine plants from 20 seeds leave 11. At 5 stamina and 1 durability each, 100 - 45 = 55
        // stamina and 100 - 9 = 91 durability are left.
        Assert.Equal("55.00", Host.Last(output, "stamina"));
        Assert.Equal("Cultivator durability 91.00", Host.Last(output, "held"));

        // Run off the field: the copies on uncultivated ground stay red and unplanted.
        output = Host.Play(string.Format(Carrots, 20) + "pos 19 0 2; look 19.5 0 5; key RightArrow; wait 0.5; near 1; click; wait 1; inv");
        // The extra column at 20.23 is on uncultivated ground, so only the main plant is planted
        // and a single seed is used.
        Assert.Contains("object: sapling_carrot 20.23 0.00 5.00 invalid", output);
        Assert.Contains("item: CarrotSeeds x19", output);
    }

    [Fact]
    public void SpacingComesFromGrowRadiusGrownCollidersOrTheSetting()
    {
        var output = Host.Play("give Cultivator; equip Cultivator; give BeechSeeds 5; give Wood 20; give Mushroom 9; key RightArrow; pos 5 0 2; look 5 0 5; " +
                               "build Beech_Sapling; wait 0.3; near 4; build Bush01; wait 0.3; near 3; " +
                               "build Pickable_Mushroom; config \"6 - Wild plant spacing\" Mushroom 0.8; wait 0.3; near 2");

        // Grow radius 2 + the grown beech's trunk (0.4 m at the 1.2 top scale) + 0.02.
        Assert.Contains("object: Beech_Sapling 7.50 0.00 5.00 valid", output);
        // No plant: twice the reach of its 0.8 m box + 0.1.
        Assert.Contains("object: Bush01 6.23 0.00 5.00 valid", output);
        // Setting the Mushroom spacing to 0.8 puts the copy at 5.00 + 0.8 = 5.80.
        Assert.Contains("object: Pickable_Mushroom 5.80 0.00 5.00 valid", output);
    }

    [Fact]
    public void RowsTimesColumnsStayUnderTheCap()
    {
        var output = Host.Play(string.Format(Carrots, 9) + "config \"3 - Planting\" \"Max plants per click\" 4; " +
                               "key UpArrow; key UpArrow; key UpArrow; key UpArrow; key RightArrow; " +
                               "config \"3 - Planting\" \"Max plants per click\" 2; wait 0.3; hud");

        // Up raises the rows by one until 4 × 1 reaches the cap of 4. Further Up and Right keys
        // leave the grid at 4 × 1. Lowering the cap to 2 cuts the grid to 2 plants.
        Assert.Equal(new[] { "Rows 2  ×  Columns 1", "Rows 3  ×  Columns 1", "Rows 4  ×  Columns 1", "Rows 4  ×  Columns 1", "Rows 4  ×  Columns 1" },
            Host.Lines(output, "message"));
        Assert.Contains("hint: Columns: 1  (2 plants) [Right] [Left]", output);
    }

    [Fact]
    public void EachGrowingRuleNamesTheMainGhostsReasonAndReddensCopies()
    {
        var output = Host.Play("give Cultivator; equip Cultivator; give CarrotSeeds 9; give BeechSeeds 9; give Mushroom 9; " +
                               "build Beech_Sapling; pos 200 0 0; look 200 0 4; wait 0.3; hud; " +
                               "config \"5 - Plant everything\" \"Saplings grow in every biome\" true; pos 600 0 0; look 600 0 4; wait 0.3; hud; " +
                               "spawn piece_shieldgenerator 600 12; wait 0.3; hud; pos 300 0 0; look 300 0 4; wait 0.3; hud; " +
                               "build sapling_carrot; key RightArrow; key RightArrow; spawn wood_roof 10 10 5; pos 10 0 6; look 10 0 10; wait 0.3; hud; near 2; " +
                               "spawn wood_wall 15 12.4; pos 15 0 9; look 15 0 12; wait 0.3; hud; " +
                               "spawn Beech_Sapling 3 10; pos 3 0 5; hold AltPlace; look 3 0 8.5; wait 0.3; hud; " +
                               "build Pickable_Mushroom; spawn Pickable_Mushroom 30 3; pos 30 0 0; look 30 0 3; wait 0.3; hud");

        // Wrong biome, too hot (none under a shield), too cold, roof, something solid, crowded by a beech, occupied.
        Assert.Equal(new[] { "Wrong biome", "Too hot", "Too cold", "Needs sunlight", "Not enough space", "Not enough space", "Not enough space" },
            Host.Lines(output, "hint").Where(line => !line.EndsWith("]")));
        // In the three-wide carrot grid, the copy at 10.73 under the roof is red and the one at
        // 11.46 beyond it is valid.
        Assert.Contains("object: sapling_carrot 10.73 0.00 10.00 invalid", output);
        Assert.Contains("object: sapling_carrot 11.46 0.00 10.00 valid", output);
    }

    [Fact]
    public void ANewGridSnapsToTheBedBesideItUnlessAltIsHeld()
    {
        var output = Host.Play("give Cultivator; equip Cultivator; give CarrotSeeds 5; give BeechSeeds 5; build sapling_carrot; " +
                               "spawn sapling_carrot 5 5; spawn sapling_carrot 5 5.73; pos 5 0 10; look 5.2 0 7.1; wait 0.3; status; " +
                               "hold AltPlace; wait 0.3; status; release AltPlace; build Beech_Sapling; look 5.3 0 8; wait 0.3; status");

        // Beside the beds at 5.00 and 5.73, the look point 7.10 snaps to 7.19, which is two more
        // 0.73 steps. With Alt held, the ghost stays at the look point.
        Assert.Equal(new[] { "5.00 0.00 7.19", "5.20 0.00 7.10", "5.00 0.00 7.96" },
            Host.Lines(output, "ghost").Select(line => line.Substring(0, 14)));
    }

    [Fact]
    public void PlantingStopsWhenSeedsOrStaminaRunOut()
    {
        var output = Host.Play(string.Format(Carrots, 4) + ThreeByThree + "wait 0.3; near 4; click; wait 1; inv; near 4; " +
                               "give CarrotSeeds 50; key UpArrow; key UpArrow; key RightArrow; key RightArrow; pos 12 0 2; look 12 0 5; wait 0.3; click; wait 1; inv");

        // Only four of the nine ghosts get planted with four seeds, and planting stops there.
        Assert.Equal(4, Objects(output.Split("item:")[0], " valid").Length);
        Assert.Equal(4, Objects(output, "grown 0 %").Length);
        Assert.Contains("message: Planting stopped", output);
        // Of the 50 seeds given afterwards, 16 are planted by the larger second grid before
        // planting stops, which leaves 34.
        Assert.Contains("item: CarrotSeeds x34", output);
    }
}
