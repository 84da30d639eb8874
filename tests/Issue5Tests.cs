/*
 * Tests for the loose camera, toggled with P while the builder's hammer is held. The camera flies
 * freely for admins and carries the hidden body along. For non-admins it stays leashed, and it
 * comes fixed again on unequip or when admin is lost. At reads the numbers of one status line, and
 * Vector measures how far the camera is from the eye point.
 */
using Xunit;
using static LetsBuild.Tests.Host;

namespace LetsBuild.Tests;

public class Issue5Tests
{
    const string Equip = "give LetsBuild_Hammer; equip LetsBuild_Hammer; ";

    /// <summary>
    /// Numbers of the i-th line with that name, for example the i-th camera line.
    /// </summary>
    static float[] At(string output, string name, int i) => Numbers(Lines(output, name)[i]);

    [Fact]
    public void LooseCameraFliesCarriesTheBodyAndPutsItBack()
    {
        var output = Play("config \"1 - Builders hammer\" \"Enable flight\" false; " + Equip +
            "key P; hold Forward; hold Jump; wait 2; release Forward; release Jump; status; mouse 90 0; status; key P; status");
        Assert.Equal(new[] { "Creative building on", "Camera loose", "Camera fixed" }, Lines(output, "message"));
        var camera = At(output, "camera", 0);
        // Two seconds of Forward and Jump take the camera 13.5 to 15 up, taking off the 1.6 eye
        // height, and 13.5 to 15 forward. The body is held 1.6 below the camera at the same z.
        Assert.InRange(camera[1] - 1.6f, 13.5f, 15f);
        Assert.InRange(camera[2], 13.5f, 15f);
        var body = At(output, "position", 0);
        Assert.Equal(camera[1] - 1.6f, body[1], 0.01f);
        Assert.Equal(camera[2], body[2], 0.01f);
        // The body is hidden while the camera is loose and shown again once it is fixed.
        Assert.Equal(new[] { "false", "false", "true" }, Lines(output, "visible"));
        // The fifth number of the second camera line is the yaw that "mouse 90 0" set.
        Assert.Equal(90f, At(output, "camera", 1)[4], 0.01f);
        // After P the body is back at the start, on the ground, with health 25.
        Assert.Equal("0.00 0.00 0.00", Lines(output, "position")[2]);
        Assert.Equal("true", Last(output, "ground"));
        Assert.Equal("25.00", Last(output, "health"));
    }

    [Fact]
    public void NonAdminCameraStaysLeashedAndUnequipFixesIt()
    {
        var output = Play("admin off; " + Equip + "key P; hold Forward; wait 10; release Forward; status; unequip; status");
        var camera = At(output, "camera", 0);
        // Ten seconds of Forward would go much further, but the camera stays within 64 of the eye
        // point and at most 0.5 short of it.
        Assert.InRange(Vector(camera) - 64f, -0.5f, 0.01f);
        Assert.Equal(new[] { "0.00 0.00 0.00", "0.00 0.00 0.00" }, Lines(output, "position"));
        Assert.Equal("true", Lines(output, "visible")[0]);
        Assert.Equal("Camera fixed", Last(output, "message"));
        Assert.StartsWith("0.00 1.60 0.00", Last(output, "camera"));
    }

    /// <summary>
    /// Distance from the eye point (0, 1.6, 0), so a camera at (0, 1.6, 64) gives 64.
    /// </summary>
    static float Vector(float[] c) => (float)Math.Sqrt(c[0] * c[0] + (c[1] - 1.6f) * (c[1] - 1.6f) + c[2] * c[2]);

    [Fact]
    public void LosingAdminFixesACarryingCameraAndFlightReadsNoInputWhileLoose()
    {
        var output = Play(Equip + "hold Jump; wait 1; release Jump; key P; admin off; key P; hold Crouch; hold Forward; wait 1; status");
        Assert.Equal(new[] { "Creative building on", "Camera loose", "Creative building off; you fly until you land", "Camera fixed", "Camera loose" },
            Lines(output, "message"));
        Assert.Equal("true", Last(output, "fly"));
        Assert.Equal("true", Last(output, "visible"));
        // The body stays at 20.4 where flight left it, while Crouch and Forward move only the
        // loose camera, whose z goes past 5.
        Assert.Equal("0.00 20.40 0.00", Last(output, "position"));
        Assert.True(Numbers(Last(output, "camera"))[2] > 5);
    }
}
