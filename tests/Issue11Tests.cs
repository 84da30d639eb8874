/*
 * Tests for area repair with the hammer. Each test spawns walls, damages them with Damage, clicks
 * piece_repair on one wall and reads the messages, stamina, hammer wear and wall health from the
 * output.
 */
using Xunit;

namespace LetsBuild.Tests;

public class Issue11Tests
{
    /// <summary>
    /// Four walls along z = 5, two apart, at x = 4, 2, 0 and -2.
    /// </summary>
    private const string Walls = "spawn wood_wall 4 5; spawn wood_wall 2 5; spawn wood_wall 0 5; spawn wood_wall -2 5; ";
    private const string Repair = "give Hammer; equip Hammer; build piece_repair; ";

    /// <summary>
    /// For each x, looks at that wall's middle and deals 50 damage, so Damage(0) gives "look 0 1 5;
    /// damage 50; ".
    /// </summary>
    private static string Damage(params int[] xs) => string.Concat(xs.Select(x => $"look {x} 1 5; damage 50; "));

    [Fact]
    public void HammerRepairsAroundWithinRadiusOutsideWardsWithoutStation()
    {
        var output = Host.Play(Walls + "spawn wood_wall -5 5; spawn wood_wall 15 5; spawn guard_stone -35 5; "
            + Damage(-5, -2, 0, 2, 4, 15) + Repair + "look 0 1 5; click; status; remove; "
            + "config \"7 - Area repair\" Enabled false; damage 50; click; near 30");

        Assert.Equal(new[] { "Repaired", "Repaired around: 3", "Required station not in range", "Required station not in range" },
            Host.Lines(output, "message"));
        // With costs off, only the single aimed repair uses stamina and wear: 5 stamina and 1
        // durability.
        Assert.Equal("95.00", Host.Last(output, "stamina"));
        Assert.Equal("Hammer durability 99.00", Host.Last(output, "held"));
        var near = Host.Lines(output, "object");
        foreach (var x in new[] { -2, 2, 4 }) Assert.Contains($"wood_wall {x}.00 0.00 5.00 health 100 %", near);
        foreach (var x in new[] { -5, 0, 15 }) Assert.Contains($"wood_wall {x}.00 0.00 5.00 health 50 %", near);
    }

    [Fact]
    public void EachPieceCostsARepairAndTheSweepStopsWhenStaminaRunsOut()
    {
        var round = Damage(-2, 0, 2, 4) + "look 0 1 5; click; ";
        var output = Host.Play("config \"7 - Area repair\" \"Costs stamina and wear\" true; " + Walls + Repair
            + string.Concat(Enumerable.Repeat(round, 5)) + "status; near 9");

        // Five rounds repair the aimed wall plus 3, 3, 3, 3 and 2 walls around it, 19 repairs in
        // all. That leaves 100 - 19 × 5 = 5 stamina and 100 - 19 = 81 durability, and it explains
        // why the wall at x = 4 stays damaged.
        Assert.Equal(new[] { "3", "3", "3", "3", "2" },
            Host.Lines(output, "message").Where(m => m.StartsWith("Repaired around")).Select(m => m.Split(' ').Last()));
        Assert.Equal("5.00", Host.Last(output, "stamina"));
        Assert.Equal("Hammer durability 81.00", Host.Last(output, "held"));
        Assert.Contains("wood_wall 4.00 0.00 5.00 health 50 %", Host.Lines(output, "object"));
        Assert.Contains("wood_wall 2.00 0.00 5.00 health 100 %", Host.Lines(output, "object"));
    }
}
