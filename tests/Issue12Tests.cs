/*
 * Tests for the key hint panel. It lists each held tool's settings with their keys, shows the
 * reason a plant cannot grow, and changes with admin rights and with the settings. The checks read
 * the "hint" lines that each hud command prints.
 */
using Xunit;

namespace LetsBuild.Tests;

public class Issue12Tests
{
    private const string Plant = "give Cultivator; equip Cultivator; build sapling_carrot; ";

    [Fact]
    public void PanelListsTheKeysOfEachToolAndHidesWithTheBar()
    {
        var output = Host.Play("give LetsBuild_Hammer; equip LetsBuild_Hammer; build wood_floor; hud; key H; hud; "
            + Plant + "look 5 0 5; key UpArrow; hud; unequip; hud");

        // The builder's hammer shows three hints with the grid off and six with it on. The
        // cultivator with two rows shows four, and nothing is added after unequip.
        Assert.Equal(new[]
        {
            "Grid: off [H]", "Creative building: on [O]", "Loose camera [P]",
            "Grid: on [H]", "Grid size: 0.5 m [N]", "Rotation step: 22.5° [J]", "Snap to: Snap to corners [U]",
            "Creative building: on [O]", "Loose camera [P]",
            "Rows: 2 [Up] [Down]", "Columns: 1  (2 plants) [Right] [Left]", "Snap to plants: on [H]",
            "Harvest all around [Shift] [E]",
        }, Host.Lines(output, "hint"));
    }

    [Fact]
    public void ReasonLineShowsWhereThePlantCouldNotGrow()
    {
        var output = Host.Play(Plant + "spawn wood_roof 4 4 3; look 4 0 4; hud; look 2 0 6; hud");

        var hints = Host.Lines(output, "hint");
        // The first hud shows the four cultivator hints plus the reason, which is the fifth line.
        // The second hud, away from the roof, shows only the four hints.
        Assert.Equal(9, hints.Length);
        Assert.Equal("Needs sunlight", hints[4]);
        Assert.DoesNotContain("Needs sunlight", hints.Skip(5));
    }

    [Fact]
    public void PanelFollowsAdminAndSettings()
    {
        var output = Host.Play("give LetsBuild_Hammer; equip LetsBuild_Hammer; build wood_floor; admin off; "
            + "config \"2 - Precision building\" \"Grid key\" None; hud; "
            + "config \"2 - Precision building\" \"Show key hints\" false; hud");

        // Without admin the creative line is gone, an unbound grid key shows as [-], and turning
        // key hints off adds no more lines.
        Assert.Equal(new[] { "Grid: off [-]", "Loose camera [P]" }, Host.Lines(output, "hint"));
    }
}
