// Stand-in for BepInEx's plugin base class and plugin attributes.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class)]
public class BepInPlugin(string GUID, string Name, string Version) : Attribute
{
    public string GUID { get; } = GUID;
    public string Name { get; } = Name;
    public Version Version { get; } = new Version(Version);
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public class BepInDependency(string DependencyGUID, BepInDependency.DependencyFlags Flags = BepInDependency.DependencyFlags.HardDependency) : Attribute
{
    public enum DependencyFlags
    {
        HardDependency = 1,
        SoftDependency = 2
    }

    public string DependencyGUID { get; } = DependencyGUID;
    public DependencyFlags Flags { get; } = Flags;
}

public class PluginInfo
{
    public BepInPlugin Metadata { get; internal set; }
    public BaseUnityPlugin Instance { get; internal set; }
    internal Type Type;

    public override string ToString() => $"{Metadata.Name} {Metadata.Version}";
}

public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
{
    protected BaseUnityPlugin()
    {
        var metadata = GetType().GetCustomAttribute<BepInPlugin>();
        Logger = new ManualLogSource(metadata.Name);
        // The path is relative, so it resolves against the working directory. BepInEx places the
        // file in its own config folder.
        Config = new ConfigFile(Path.Combine("BepInEx", "config", metadata.GUID + ".cfg"), metadata);
    }

    public ConfigFile Config { get; }
    protected ManualLogSource Logger { get; }
}
