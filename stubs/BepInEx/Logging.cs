// Stand-in for BepInEx.Logging: a log source that prints "[Level  :Source] text" to stdout.
namespace BepInEx.Logging;

public class ManualLogSource(string sourceName)
{
    public string SourceName { get; } = sourceName;

    public void LogInfo(object data) => Write("Info", data);

    public void LogWarning(object data) => Write("Warning", data);

    public void LogError(object data) => Write("Error", data);

    private void Write(string level, object data) => System.Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
}
