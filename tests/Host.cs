/*
 * Test host that runs example.dll under dotnet in a temporary folder of its own, sends it a
 * command script on standard input and hands back standard output for the tests to check. Run is
 * the only method that starts a process, and Play runs it once in a new folder. Last, Lines and
 * Numbers then pull "name: value" lines and their numbers out of that output. Tests do not run in
 * parallel.
 */
using System.Diagnostics;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LetsBuild.Tests;

// Runs the example (the stand-in game with the plugin) in a game folder of its own, typed commands in.
public sealed class Host
{
    /// <summary>
    /// A Host keeps this one folder for all its Run calls, so a later run sees the saves and config
    /// an earlier run left there.
    /// </summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory("letsbuild").FullName;

    public string Run(string commands, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet")
        {
            WorkingDirectory = Folder,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "example.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        // Standard error is read in the background before anything is written, so a full error
        // pipe cannot block the child while standard output is being read.
        var error = process.StandardError.ReadToEndAsync();
        // "; " separates commands and a final quit ends the session, so "give Hammer; status" is
        // sent as "give Hammer\nstatus\nquit\n".
        process.StandardInput.Write(commands.Replace("; ", "\n") + "\nquit\n");
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // Any text on standard error fails the test and is shown as the failure message.
        Assert.True(error.Result.Length == 0, error.Result);
        return output;
    }

    public static string Play(string commands, params string[] args) => new Host().Run(commands, args);

    // The value of the last "name: value" line of that name.
    public static string Last(string output, string name) =>
        output.Split('\n').Last(line => line.StartsWith(name + ": ")).Substring(name.Length + 2).Trim();

    public static string[] Lines(string output, string name) =>
        output.Split('\n').Where(line => line.StartsWith(name + ": ")).Select(line => line.Substring(name.Length + 2).Trim()).ToArray();

    /// <summary>
    /// Words that do not parse as invariant-culture floats are dropped, so "1.50 0.00 2.50 rotation
    /// 15.00" gives 1.5, 0, 2.5 and 15.
    /// </summary>
    public static float[] Numbers(string value) =>
        value.Split(' ').Select(part => float.TryParse(part, System.Globalization.CultureInfo.InvariantCulture, out var f) ? f : float.NaN)
            .Where(f => !float.IsNaN(f)).ToArray();
}
