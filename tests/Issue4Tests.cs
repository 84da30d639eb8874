/*
 * Tests for creative building, which is switched by equipping the builder's hammer. They cover the
 * O key that flips and saves the setting, flight that lasts until landing, and admin rights that
 * change while the hammer is held. The status command prints the cheat, debug, nocost and fly
 * flags, and All checks that each flag's last value is the same.
 */
using Xunit;
using static LetsBuild.Tests.Host;

namespace LetsBuild.Tests;

public class Issue4Tests
{
    const string Equip = "give LetsBuild_Hammer; equip LetsBuild_Hammer; ";
    static readonly string[] Flags = { "cheat", "debug", "nocost", "fly" };

    static void All(string output, string value)
    {
        foreach (var flag in Flags) Assert.Equal(value, Last(output, flag));
    }

    [Fact]
    public void HammerSwitchesCreativeOnAndOffAndTheKeyFlipsTheSetting()
    {
        var host = new Host();
        var output = host.Run("give Hammer; equip Hammer; status");
        All(output, "false");

        output = host.Run(Equip + "status");
        All(output, "true");
        Assert.Equal(new[] { "Creative building on" }, Lines(output, "message"));

        // The O key writes the setting to this BepInEx config file, so the next run starts with
        // creative building off.
        var config = Path.Combine(host.Folder, "BepInEx", "config", "zenderen.valheim.letsbuild.cfg");
        output = host.Run(Equip + "key O; status");
        All(output, "false");
        Assert.Equal("Creative building off", Last(output, "message"));
        Assert.Contains("Creative building = false", File.ReadAllText(config));

        // With the setting off, equipping gives cheat false. O turns it on and flight with it, and
        // unequip turns every flag off again while the saved setting goes back to true.
        output = host.Run(Equip + "status; key O; status; unequip; status");
        Assert.Equal("false", Lines(output, "cheat")[0]);
        Assert.Equal(new[] { "Creative building on", "Creative building off" }, Lines(output, "message"));
        Assert.Equal("true", Lines(output, "fly")[1]);
        All(output, "false");
        Assert.Contains("Creative building = true", File.ReadAllText(config));
    }

    [Fact]
    public void FlightStaysUntilThePlayerLands()
    {
        // Holding Jump for a second lifts the player more than 10 high. Flight stays on after
        // unequip and ends when Crouch brings the player down to the ground.
        var output = Play(Equip + "hold Jump; wait 1; release Jump; unequip; status; hold Crouch; wait 2; release Crouch; status");
        Assert.True(Numbers(Lines(output, "position")[0])[1] > 10);
        Assert.Equal(new[] { "true", "false" }, Lines(output, "fly"));
        Assert.Equal("false", Lines(output, "cheat")[0]);
        Assert.Equal(new[] { "Creative building on", "Creative building off; you fly until you land", "Creative building off" },
            Lines(output, "message"));
        Assert.Equal("true", Last(output, "ground"));
    }

    [Fact]
    public void NonAdminToldOnceAndAdminChangesWhileHolding()
    {
        // Without admin the player is told once. Admin given or taken while holding the hammer
        // switches creative on or off, and admin on at the end means the world closes with
        // creative on, which prints the closing line.
        var output = Play("admin off; " + Equip + "unequip; equip LetsBuild_Hammer; status; admin on; status; admin off; status; admin on");
        Assert.Equal(new[] { "Creative building is for admins only", "Creative building on", "Creative building off", "Creative building on" },
            Lines(output, "message"));
        Assert.Equal(new[] { "false", "true", "false" }, Lines(output, "cheat"));
        Assert.Contains("Creative mode off; the world closed while the hammer was held.", output);
    }
}
