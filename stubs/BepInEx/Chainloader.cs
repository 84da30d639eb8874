// Stand-in for BepInEx's plugin loader: loads the plugins found in the DLLs next to the program onto
// one GameObject, dependencies first; Stop destroys them with it.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap;

public static class Chainloader
{
    private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");
    private static GameObject _manager;

    public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

    public static void Start()
    {
        var found = new Dictionary<string, PluginInfo>();
        foreach (var dll in Directory.GetFiles(System.AppContext.BaseDirectory, "*.dll").OrderBy(f => f))
        {
            System.Type[] types;
            try
            {
                types = Assembly.LoadFrom(dll).GetTypes();
            }
            catch (System.Exception)
            {
                continue;
            }
            foreach (var type in types.Where(t => !t.IsAbstract && t.IsSubclassOf(typeof(BaseUnityPlugin))))
            {
                var metadata = type.GetCustomAttribute<BepInPlugin>();
                if (metadata != null) found[metadata.GUID] = new PluginInfo { Metadata = metadata, Type = type };
            }
        }

        PluginInfos.Clear();
        _manager = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(_manager);
        var pending = found.Values.OrderBy(p => p.Metadata.GUID, System.StringComparer.Ordinal).ToList();
        bool Met(BepInDependency d) => PluginInfos.ContainsKey(d.DependencyGUID)
            || d.Flags == BepInDependency.DependencyFlags.SoftDependency && !found.ContainsKey(d.DependencyGUID);
        while (pending.Count > 0)
        {
            var next = pending.Find(p => p.Type.GetCustomAttributes<BepInDependency>().All(Met));
            if (next == null)
            {
                foreach (var p in pending)
                    Log.LogError($"Could not load [{p}] because it has missing dependencies: "
                        + string.Join(", ", p.Type.GetCustomAttributes<BepInDependency>().Where(d => !Met(d)).Select(d => d.DependencyGUID)));
                return;
            }
            pending.Remove(next);
            Log.LogInfo($"Loading [{next}]");
            PluginInfos[next.Metadata.GUID] = next;
            try
            {
                next.Instance = (BaseUnityPlugin)_manager.AddComponent(next.Type);
            }
            catch (System.Exception e)
            {
                Log.LogError($"Error loading [{next}]: {e.InnerException ?? e}");
            }
        }
    }

    public static void Stop()
    {
        if (_manager != null) Object.DestroyImmediate(_manager);
        _manager = null;
        PluginInfos.Clear();
    }
}
