/*
 * Tests drive a scripted game session through Host.Play and check the growth lines shown on hover
 * and the growth amounts reported for objects. The tests cover rain and beehive multipliers, a
 * roof blocking rain, and the regrow countdown of a picked bush. The helpers turn hover text into
 * minutes and pull a sapling's latest growth number from the output.
 */
using Xunit;

namespace LetsBuild.Tests;

public class Issue9Tests
{
    private static int Minutes(string line)
    {
        // For "ready in 1 h 25 min" this gives 1 * 60 + 25 = 85, and for "ready in 40 min" the
        // hour group is absent and it gives 40; text with no match makes int.Parse throw.
        var m = System.Text.RegularExpressions.Regex.Match(line, @"in (?:(\d+) h )?(\d+) min");
        return (m.Groups[1].Success ? int.Parse(m.Groups[1].Value) * 60 : 0) + int.Parse(m.Groups[2].Value);
    }

    /// <summary>
    /// Takes the last object line for the sapling at the given x, such as "5.00", and returns its
    /// last number; Last throws if there is no such line.
    /// </summary>
    private static float Grown(string output, string at) =>
        Host.Numbers(Host.Lines(output, "object").Last(l => l.StartsWith("sapling_carrot " + at))).Last();

    [Fact]
    public void RainAndBeesSpeedUpPlantsAndHoverShowsGrowth()
    {
        // Commands run in script order, so adding or removing a hover shifts every hover index
        // checked below.
        var o = Host.Play("config \"5 - Plant everything\" \"Plants need open sky\" false; give Cultivator; give CarrotSeeds 9; "
            + "equip Cultivator; build sapling_carrot; pos 5 0 5; look 5 0 8; click; look 12 0 8; click; unequip; "
            + "spawn wood_roof 12 8 3; look 5 0 8; hover; env Rain; wait 1; hover; pos 12 0 5; look 12 0 8; hover; "
            + "skip 1000; near 8; spawn Beehive 5 13; pos 5 0 5; look 5 0 8; wait 1; hover; "
            + "spawn RaspberryBush 9 2; pos 9 0 -1; look 9 0 2; use; hover; "
            + "config \"3 - Planting\" \"Show growth info\" false; pos 5 0 5; look 5 0 8; hover");
        var h = Host.Lines(o, "hover");
        Assert.Matches(@"^<color=#c8c8c8>0 % grown, ready in 1 h \d\d min</color>$", h[1]);
        Assert.Equal("<color=#a8d8a0>growth ×2 (rain)</color>", h[4]);
        // Rain must cut the remaining time to under 70% of the dry estimate.
        Assert.True(Minutes(h[3]) < Minutes(h[1]) * 0.7);
        Assert.Contains("grown, ready in 1 h", h[6]);
        Assert.Equal("Carrot sapling", h[7]);
        Assert.True(Grown(o, "5.00") > Grown(o, "12.00") * 1.5f);
        Assert.Equal("<color=#a8d8a0>growth ×3 (rain ×2, bees ×1.5)</color>", h[9]);
        // The picked bush shows its regrow time, and with growth info switched off the sapling
        // hover is just its name.
        Assert.Equal(new[] { "Raspberries", "<color=#c8c8c8>Grows back in 4 h 59 min</color>", "Carrot sapling" }, h[^3..]);
    }

    [Fact]
    public void WetPeriodsCountOnceAndNotUnderARoof()
    {
        var o = Host.Play("spawn wood_roof 200 10 3; spawn sapling_carrot 200 10 0; spawn sapling_carrot 200 0; skip 1500; "
            + "pos 200 0 5; look 200 0 5; near 8; wait 1; near 8; config \"8 - Growth\" \"Rain speeds growth\" false; near 8");
        var wet = Host.Lines(o, "object").Where(l => l.StartsWith("sapling_carrot 200.00 0.00 0.00")).Select(l => Host.Numbers(l).Last()).ToArray();
        var roofed = Host.Lines(o, "object").Where(l => l.StartsWith("sapling_carrot 200.00 0.00 10.00")).Select(l => Host.Numbers(l).Last()).Distinct();
        // A second report with no time passing must not add the wet period again.
        Assert.Equal(wet[0], wet[1]);
        // With the rain boost switched off, the reading must be about half the first one, within
        // 1.
        Assert.InRange(wet[0] - 2 * wet[2], -1f, 1f);
        Assert.InRange(wet[2], 25f, 40f);
        Assert.Single(roofed);
    }

    [Fact]
    public void OnlyWorkingHivesInRangeSpeedUpGrowth()
    {
        var o = Host.Play("spawn sapling_carrot 5 8; pos 5 0 5; look 5 0 8; spawn wood_floor 10 8 2; spawn Beehive 10 8 0; "
            + "spawn Beehive 5 29; wait 1; hover; spawn Beehive 0 8; wait 1; hover; config \"8 - Growth\" \"Growth in rain\" 3; "
            + "env Rain; wait 1; hover; env; skip 1000; near 1; pos 0 0 5; look 0 0.5 8; damage 100; pos 5 0 5; look 5 0 8; near 1; hover");
        var h = Host.Lines(o, "hover");
        Assert.Equal(2, h.Count(l => l.Contains("growth ×")));
        Assert.Equal("<color=#a8d8a0>growth ×1.5 (bees)</color>", h[4]);
        Assert.Equal("<color=#a8d8a0>growth ×4.5 (rain ×3, bees ×1.5)</color>", h[7]);
        var grown = Host.Lines(o, "object").Select(l => Host.Numbers(l).Last()).ToArray();
        Assert.InRange(grown[0] - 1.5f * grown[1], -1.5f, 1.5f);
    }

    [Fact]
    public void PickedBushSaysWhenItGrowsBack()
    {
        // 7200 s is 2 h, so 7200 + 10770 = 17970 s leaves 30 s of the 5 h regrow, and the
        // countdown switches to seconds.
        var o = Host.Play("spawn RaspberryBush 9 2; pos 9 0 -1; look 9 0 2; use; skip 7200; hover; skip 10770; hover");
        Assert.Equal(new[] { "Raspberries", "<color=#c8c8c8>Grows back in 2 h 59 min</color>", "Raspberries" }, Host.Lines(o, "hover")[..3]);
        Assert.Matches(@"^<color=#c8c8c8>Grows back in \d\d s</color>$", Host.Lines(o, "hover")[3]);
    }
}
