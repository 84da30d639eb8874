using Xunit;

namespace LetsBuild.Tests;

public class StartTests
{
    [Fact]
    public void PluginLoadsPatchesAndWritesItsConfig()
    {
        var host = new Host();
        var output = host.Run("wait 1; status");

        Assert.Contains("[Info   :Lets Build] Lets Build 0.7.7 loaded.", output);
        Assert.Contains("Builder's hammer registered; craftable at the workbench.", output);
        Assert.Contains("4 new saplings registered.", output);
        // There is one line per plantable, 25 in all.
        Assert.Equal(25, output.Split('\n').Count(line => line.StartsWith("[Info   :Lets Build] Plantable: ")));
        Assert.DoesNotContain("Warning", output);
        var config = Path.Combine(host.Folder, "BepInEx", "config", "zenderen.valheim.letsbuild.cfg");
        Assert.Contains("Grid size = 0.5", File.ReadAllText(config));

        // A value edited in the file is what the next start holds.
        File.WriteAllText(config, File.ReadAllText(config).Replace("Grid size = 0.5", "Grid size = 1"));
        // Its patches are applied: the placement ray snaps to the 2 m grid.
        output = host.Run("give Hammer; equip Hammer; build wood_floor; key H; key N; look 1.13 0 2.41; status");
        // Key N steps the edited 1 m up to 2 m, which shows the edit was read. On the 2 m grid,
        // 1.13/2.41 rounds to 2.00/2.00.
        Assert.Contains("message: Grid size: 2 m", output);
        Assert.StartsWith("2.00 0.00 2.00", Host.Last(output, "ghost"));
    }
}
