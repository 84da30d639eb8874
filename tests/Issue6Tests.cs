/*
 * Tests for the building grid: snapping the ghost, cycling grid size, snap mode and rotation step
 * with their keys, and drawing the lattice. The lattice follows a turned piece, and snapping is
 * skipped onto water or beyond reach. Ghost lines from status give the snapped position, and near
 * lists the drawn node and line objects.
 */
using Xunit;

namespace LetsBuild.Tests;

public class Issue6Tests
{
    [Fact]
    public void GridSnapsTheGhostCyclesItsKeysAndIsDrawn()
    {
        var host = new Host();
        var o = host.Run("give Hammer; equip Hammer; build wood_floor; look 1.13 0 2.41; status; key H; status; key N; status; "
            + "key U; status; key J; scroll 1; status; near 3; key H; scroll 1; status");
        foreach (var m in new[] { "Grid: on", "Grid size: 1 m", "Snap to cell centres", "Rotation step: 15°", "Grid: off" })
            Assert.Contains("message: " + m, o);
        // With the grid on, the look point 1.13, 2.41 rounds to the 0.5 grid as 1.00, 2.50. A 1 m
        // grid gives 1.00, 2.00, and cell centres give 1.50, 2.50. One scroll turns 15° with the
        // 15° step, and the last line is unsnapped again with the grid off.
        Assert.Equal(new[] { "1.13 0.00 2.41 rotation 0.00", "1.00 0.00 2.50 rotation 0.00", "1.00 0.00 2.00 rotation 0.00",
            "1.50 0.00 2.50 rotation 0.00", "1.50 0.00 2.50 rotation 15.00", "1.13 0.00 2.41 rotation 45.00" },
            Host.Lines(o, "ghost").Select(g => g.Replace(" Valid", "")));
        Assert.Contains("object: node line", o);
        // At least four line objects make up the drawn grid.
        Assert.True(Host.Lines(o, "object").Count(l => l.StartsWith("line")) >= 4, o);
        var config = File.ReadAllText(Path.Combine(host.Folder, "BepInEx", "config", "zenderen.valheim.letsbuild.cfg"));
        // Carriage returns are removed so the check passes with either line ending.
        Assert.Contains("Grid size = 1\n", config.Replace("\r", ""));
        Assert.Contains("Snap to cell centres = true", config);
    }

    [Fact]
    public void OnATurnedPieceTheLatticeFollowsItsAxes()
    {
        var o = Host.Play("give Hammer; give Wood 2; spawn piece_workbench -4 -4; equip Hammer; build wood_floor; scroll 2; "
            + "look 0 0 4; click; key H; look 0.5 0.2 4.3; status; key U; status; unequip; near 6");
        // Two scrolls turn the placed floor, and the lattice on it follows its axes: the look
        // point snaps to 0.35, 4.35, and cell centres move it to 0.71, 4.35. After unequip no grid
        // node is drawn.
        Assert.Equal(new[] { "0.35 0.20 4.35", "0.71 0.20 4.35" }, Host.Lines(o, "ghost").Select(g => g.Substring(0, 14)));
        Assert.DoesNotContain("object: node", o);
    }

    [Fact]
    public void NoSnapOntoWaterOrBeyondReach()
    {
        var o = Host.Play("give Hammer; equip Hammer; build wood_floor; key H; config \"2 - Precision building\" \"Grid size\" 0.25; "
            + "spawn Bush01 1.45 8.2; look 1.07 0.6 7.8; status; spawn Bush01 0.7 8.75; look 1.07 0.6 7.8; status; "
            + "config \"2 - Precision building\" \"Grid size\" 0.5; pos -48 0 0; spawn Bush01 -52 0 0.3; look -51.7 1.3 0.1; status; "
            + "build piece_workbench; status");
        // Only the first and third ghosts snap. The second and the workbench ghost keep the look
        // point unchanged.
        Assert.Equal(new[] { "0.95 0.50 7.80", "1.07 0.60 7.80", "-51.50 1.30 0.00", "-51.70 1.30 0.10" },
            Host.Lines(o, "ghost").Select(g => g.Split(" rotation")[0]));
    }
}
