/*
 * Tests for bulk harvesting with Shift, for the "Same kind only" setting, and for the replant key.
 * Field spawns two carrots and a raspberry bush and Shift-picks the one carrot in view. The checks
 * read the inventory lines, the "Bulk harvest picked" log lines and what near still lists.
 */
using Xunit;

namespace LetsBuild.Tests;

public class Issue8Tests
{
    private const string Field = "spawn Pickable_Carrot 1 5; spawn Pickable_Carrot 2 5; spawn RaspberryBush 1 6; pos 1 0 3; look 1 0 5; hold LeftShift; use";

    /// <summary>
    /// Number of output lines that contain the text.
    /// </summary>
    private static int Count(string output, string text) => output.Split('\n').Count(line => line.Contains(text));

    [Fact]
    public void ShiftPickTakesEveryRipePlantAndHiveAround()
    {
        // Three more carrots are inserted before the raspberry, six plants in all: the aimed one
        // plus 5 more give Carrot x5 and Raspberry x1. The two beehives filled during the skip
        // give six honey from one use.
        var output = Host.Play(Field.Replace("spawn R", "spawn Pickable_Carrot 0 6; spawn Pickable_Carrot 1 7; spawn Pickable_Carrot 2 6; spawn R")
            + "; inv; spawn Beehive 30 5; spawn Beehive 32 5; skip 4000; pos 30 0 3; look 30 0.5 5; use; inv");
        Assert.Contains("[Info   :Lets Build] Bulk harvest picked 5 more.", output);
        Assert.Contains("Carrot x5", Host.Lines(output, "item"));
        Assert.Contains("Raspberry x1", Host.Lines(output, "item"));
        Assert.Contains("[Info   :Lets Build] Bulk harvest picked 1 more.", output);
        Assert.Equal("Honey x6", Host.Last(output, "item"));
    }

    [Fact]
    public void SameKindOnlyLeavesOtherKindsAndHeldUseDoesNotFanOut()
    {
        // With the setting on, only carrots are bulk picked. Holding E while the view sweeps onto
        // the carrot at 11 picks that one alone, so there is only one bulk line and the carrot at
        // 12 stays ripe.
        var output = Host.Play("config \"4 - Harvesting\" \"Same kind only\" true; " + Field + "; inv; near 3; "
            + "spawn Pickable_Carrot 11 5; spawn Pickable_Carrot 12 5; pos 11 0 3; look 11 5 5; hold E; look 11 0 5; wait 1; inv; near 3");
        Assert.Contains("Carrot x2", Host.Lines(output, "item"));
        Assert.Contains("object: RaspberryBush 1.00 0.00 6.00 ripe children: visual", output);
        Assert.Equal(1, Count(output, "Bulk harvest picked"));
        Assert.Equal("Carrot x3", Host.Last(output, "item"));
        Assert.Equal("Pickable_Carrot 12.00 0.00 5.00 ripe children: visual", Host.Last(output, "object"));
    }

    [Fact]
    public void ReplantKeyReplantsWithASeedOnlyWhereBuildingIsAllowed()
    {
        // K turns replanting on. The carrot at -30 -28 is picked but the seed is kept. In the
        // field the picked carrot at 1 5 becomes a sapling, using the seed, while the raspberry
        // bush is only picked.
        var output = Host.Play("config \"4 - Harvesting\" \"Replant key\" K; give CarrotSeeds 1; key K; "
            + "spawn Pickable_Carrot -30 -28; pos -30 0 -30; look -30 0 -28; use; inv; near 3; " + Field + "; inv; near 3");
        Assert.Contains("message: Replant on harvest: on", output);
        Assert.Equal(new[] { "CarrotSeeds x1", "Carrot x1", "Carrot x3", "Raspberry x1" }, Host.Lines(output, "item"));
        Assert.Equal(new[] { "sapling_carrot 1.00 0.00 5.00 grown 0 %", "RaspberryBush 1.00 0.00 6.00 picked" }, Host.Lines(output, "object"));
    }
}
