/*
 * Tests for planting wild plants and saplings with the cultivator, for the growing rules and their
 * hover reasons, for decoration costs, for the stump a picked plant leaves, and for hammer removal
 * of planted pieces. Most tests send one command script through Host.Play and compare the printed
 * lines. The mesh test instead calls LetsBuild.MeshCut.Below through reflection and checks the
 * geometry it returns.
 */
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace LetsBuild.Tests;

public class Issue10Tests
{
    /// <summary>
    /// Followed by a quoted setting name and a value, this sets that setting in the "5 - Plant
    /// everything" section.
    /// </summary>
    private const string Rule = "config \"5 - Plant everything\" ";

    [Fact]
    public void WildBushAndForeignSaplingArePlantedFromTheCultivator()
    {
        var output = Host.Play("give Cultivator; give Raspberry 5; give AncientSeed 2; equip Cultivator; build RaspberryBush; " +
            "look 0 0 3; click; use; inv; sync \"5 - Plant everything\" \"Plant wild plants\" false; build RaspberryBush; " +
            "build LetsBuild_Sapling_Ancient; pos 300 0 0; look 300 0 3; click; inv; " +
            "pos 200 0 0; look 200 0 3; click; skip 6000; wait 1; near 1");

        // Both inventory listings hold the same items, so the refused RaspberryBush build and the
        // invalid sapling placement at 300 0 3 used nothing.
        var items = new[] { "Cultivator x1 durability 99.00", "AncientSeed x2", "Raspberry x1" };
        Assert.Equal(items.Concat(items), Host.Lines(output, "item"));
        Assert.Contains("build: no RaspberryBush in the held tool's pieces", output);
        Assert.Contains("message: Invalid placement", output);
        // The sapling planted at 200 0 3 is listed as a SwampTree1 at that same spot after the
        // skip and the wait.
        Assert.Contains("object: SwampTree1 200.00 0.00 3.00", output);
    }

    [Fact]
    public void EachGrowingRuleHoldsWhileOnAndLetsGoWhenOff()
    {
        var output = Host.Play("config \"8 - Growth\" \"Rain speeds growth\" false; give Cultivator; give CarrotSeeds 9; give AncientSeed 2; " +
            "equip Cultivator; build sapling_carrot; pos -10 0 0; look -10 0 2; status; " +
            Rule + "\"Crops need cultivated ground\" false; status; click; hover; " + Rule + "\"Crops need cultivated ground\" true; hover; " +
            Rule + "\"Crops need cultivated ground\" false; pos 500 0 0; look 500 0 2; status; " +
            Rule + "\"Crops grow in every biome\" true; status; click; hover; " + Rule + "\"Crops grow in every biome\" false; hover; " +
            "pos 5 0 0; look 5 0 2; click; spawn wood_roof 5 2 2; hover; " + Rule + "\"Plants need open sky\" false; hover; " +
            Rule + "\"Crop grow time\" 0.5; hover; pos 10 0 0; look 10 0 2; click; spawn Beech1 10.6 2; hover; " +
            Rule + "\"Plants need space\" false; hover; build LetsBuild_Sapling_Ancient; pos 500 0 10; look 500 0 12; status; " +
            Rule + "\"Saplings grow in every biome\" true; status; click; hover; " + Rule + "\"Sapling grow time\" 0.5; hover; " +
            Rule + "\"Saplings grow in every biome\" false; hover");

        // Only the last word of each ghost line, its placement state, is compared, one for each of
        // the six status commands in order.
        Assert.Equal("NeedCultivated Valid Invalid Valid Invalid Valid",
            string.Join(" ", Host.Lines(output, "ghost").Select(line => line.Split(' ').Last())));
        var hover = Host.Lines(output, "hover");
        // Hover lines that begin with '<' are left out, and the remaining twelve must match in
        // order.
        Assert.Equal(new[]
        {
            "Carrot sapling", "Carrot sapling ( Needs cultivated ground )", "Carrot sapling", "Carrot sapling ( Wrong biome )",
            "Carrot sapling ( Needs sunlight )", "Carrot sapling", "Carrot sapling", "Carrot sapling ( Not enough space )",
            "Carrot sapling", "Ancient sapling", "Ancient sapling", "Ancient sapling ( Wrong biome )",
        }, hover.Where(line => !line.StartsWith('<')));
        // Each remaining time is turned into minutes, counting the optional hours part, so "in 1 h
        // 5 min" gives 65 and "in 40 min" gives 40.
        var minutes = hover.Select(line => Regex.Match(line, @"in (?:(\d+) h )?(\d+) min")).Where(m => m.Success)
            .Select(m => 60 * (m.Groups[1].Success ? int.Parse(m.Groups[1].Value) : 0) + int.Parse(m.Groups[2].Value)).ToArray();
        // Setting a grow time of 0.5 must halve the time left: twice the later reading is within
        // one minute of the earlier one, so 41 then 20 passes.
        Assert.InRange(minutes[3] * 2 - minutes[2], -1, 1);
        Assert.InRange(minutes[6] * 2 - minutes[5], -1, 1);
    }

    [Fact]
    public void DecorationsCostTheMostWoodTheirDropTableGives()
    {
        var output = Host.Play("give Cultivator; equip Cultivator; build Bush02_en; hud; build YggaShoot_small1; hud; " +
            Rule + "\"Plant decorations\" false; build shrub_2");

        // The two hud commands print three cost lines between them, and no cost line follows once
        // decorations are switched off.
        Assert.Equal(new[] { "Wood 4", "Wood 3", "Yggdrasil wood 1" }, Host.Lines(output, "cost"));
        Assert.Contains("build: no shrub_2 in the held tool's pieces", output);
    }

    [Fact]
    public void PickedThistleLeavesAStumpUntilItGrowsBack()
    {
        var output = Host.Play("spawn Pickable_Thistle 0 2; look 0 0 2; use; near 1; config \"3 - Planting\" \"Show picked plants\" false; near 1; " +
            "config \"3 - Planting\" \"Show picked plants\" true; near 1; skip 15000; wait 1; near 1");

        // The first three lines show the picked thistle with its LetsBuild_Sprout child, then
        // without it while "Show picked plants" is off, then with it again. After the 15000 skip
        // the thistle is ripe again.
        Assert.Equal(new[]
        {
            "Pickable_Thistle 0.00 0.00 2.00 picked children: LetsBuild_Sprout", "Pickable_Thistle 0.00 0.00 2.00 picked",
            "Pickable_Thistle 0.00 0.00 2.00 picked children: LetsBuild_Sprout", "Pickable_Thistle 0.00 0.00 2.00 ripe children: visual",
        }, Host.Lines(output, "object"));
    }

    [Fact]
    public void MeshCutKeepsWhatIsBelowAndCapsIt()
    {
        // Below is found by reflection and called with a null target, so it has to be a static
        // method that takes a Mesh and a float.
        var below = Type.GetType("LetsBuild.MeshCut, LetsBuild")!.GetMethod("Below")!;
        // A four-sided pyramid with its base on y = 0 and its apex at (0, 2, 0).
        var pyramid = new Mesh
        {
            vertices = new[] { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(0, 0, 1), new Vector3(0, 2, 0) },
            triangles = new[] { 0, 1, 2, 0, 3, 1, 1, 3, 2, 2, 3, 0 },
        };
        // Cutting at height 1 keeps the lower half of the pyramid.
        var stump = (Mesh)below.Invoke(null, new object[] { pyramid, 1f })!;

        Assert.Equal(0f, stump.bounds.min.y);
        Assert.Equal(1f, stump.bounds.max.y, 4);
        var y = stump.vertices.Select(v => v.y).ToArray();
        // Lid triangles are those with all three corners at y = 1, within 1e-4, and six of them
        // are expected.
        var lid = stump.triangles.Chunk(3).Count(t => t.All(i => Math.Abs(y[i] - 1f) < 1e-4f));
        Assert.Equal(6, lid);
        // A cut below the whole mesh gives null.
        Assert.Null(below.Invoke(null, new object[] { pyramid, -1f }));

        // A trunk and a branch: each loop at the cut gets a cap of its own, none across the gap.
        pyramid.vertices = pyramid.vertices.Concat(pyramid.vertices.Select(v => v + new Vector3(5, 0, 0))).ToArray();
        // The second copy's triangles point at its own vertices, which sit 4 places after the
        // first copy's vertices.
        pyramid.triangles = pyramid.triangles.Concat(pyramid.triangles.Select(i => i + 4)).ToArray();
        var two = (Mesh)below.Invoke(null, new object[] { pyramid, 1f })!;
        var x = two.vertices.Select(v => v.x).ToArray();
        // The two copies cover x 0 to 1 and x 5 to 6, so no triangle may be more than 1 wide in x.
        Assert.All(two.triangles.Chunk(3), t => Assert.InRange(t.Max(i => x[i]) - t.Min(i => x[i]), 0f, 1f));
    }

    [Fact]
    public void OnlyAPlantedWildPieceCanBeRemoved()
    {
        var output = Host.Play("give Cultivator; give Hammer; give Raspberry 5; equip Cultivator; build RaspberryBush; look 0 0 3; click; " +
            "spawn RaspberryBush 3 3; equip Hammer; remove; near 1; look 3 0 3; remove; near 1");

        Assert.Equal(new[] { "RaspberryBush 3.00 0.00 3.00 ripe children: visual" }, Host.Lines(output, "object"));
    }
}
