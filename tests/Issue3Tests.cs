/*
 * Tests for crafting the builder's hammer and for its coming back after the game has been run
 * without the mod. The second test also checks that a hammer that does not fit is reported. Both
 * tests reuse one Host folder, so the character save made by one run is read by the next.
 */
using Xunit;

namespace LetsBuild.Tests;

public class Issue3Tests
{
    [Fact]
    public void BuildersHammerCraftsAsTheSettingSaysAndComesBackAfterASessionWithoutTheMod()
    {
        var host = new Host();
        // A workbench and 2 wood are given, and a craft leaves Wood x1. Turning "Craftable" off
        // refuses the recipe, and syncing it back on lets crafting work again.
        var output = host.Run("spawn piece_workbench 2 2; give Wood 2; craft LetsBuild_Hammer; inv; give Hammer; equip Hammer; status; "
            + "config \"1 - Builders hammer\" Craftable false; craft LetsBuild_Hammer; sync \"1 - Builders hammer\" Craftable true; "
            + "craft LetsBuild_Hammer; inv; equip LetsBuild_Hammer; status");
        Assert.Equal(new[] { "crafted LetsBuild_Hammer", "refused: recipe disabled", "crafted LetsBuild_Hammer" }, Host.Lines(output, "craft"));
        Assert.Equal(new[] { "Wood x1", "LetsBuild_Hammer x1", "LetsBuild_Hammer x1", "Hammer x1 durability 100.00", "LetsBuild_Hammer x1" },
            Host.Lines(output, "item"));
        // The vanilla hammer keeps its own name (holding it is not creative) and its wear.
        Assert.Equal(new[] { "Hammer durability 100.00", "LetsBuild_Hammer no wear" }, Host.Lines(output, "held"));
        // The status calls show cheat false with the normal hammer and true with the builder's
        // hammer.
        Assert.Equal(new[] { "false", "true" }, Host.Lines(output, "cheat"));

        // A run with --no-mods does not list the hammer. The next modded run brings both crafted
        // hammers back and says so.
        Assert.DoesNotContain("LetsBuild_Hammer", host.Run("inv", "--no-mods"));
        output = host.Run("inv");
        Assert.Contains("message: Your builder's hammer is back", output);
        Assert.Equal(2, Host.Lines(output, "item").Count(line => line == "LetsBuild_Hammer x1"));
    }

    [Fact]
    public void HammerThatDoesNotFitIsReportedAndItsKeyGoesWhileNoneIsHeld()
    {
        var host = new Host();
        // The character's save file inside the host folder, checked between runs.
        var file = Path.Combine(host.Folder, "characters", "Builder.fch");
        host.Run("give LetsBuild_Hammer");
        Assert.Contains("LetsBuild.Hammers", File.ReadAllText(file));
        // 1600 stone given without the mod fills the inventory, so the saved hammer has no room in
        // the next run.
        host.Run("give Stone 1600", "--no-mods");

        var output = host.Run("inv");
        Assert.Contains("message: No room for your builder's hammer", output);
        Assert.DoesNotContain("message: Your builder's hammer is back", output);
        // Once reported, the hammer record is gone from the save, so it is not reported again.
        Assert.DoesNotContain("LetsBuild.Hammers", File.ReadAllText(file));
    }
}
