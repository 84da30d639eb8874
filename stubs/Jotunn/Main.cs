// Stand-in for Jötunn's plugin (Jotunn.Main): it drives Jötunn's world events from ObjectDB.Awake.
using System;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;

namespace Jotunn;

[BepInPlugin(ModGuid, "Jotunn", "2.26.0")]
public class Main : BaseUnityPlugin
{
    public const string ModGuid = "com.jotunn.jotunn";

    internal static readonly ManualLogSource Log = new ManualLogSource("Jotunn");

    private Harmony _harmony;

    private void Awake()
    {
        _harmony = new Harmony(ModGuid);
        _harmony.Patch(AccessTools.Method(typeof(ObjectDB), "Awake"), postfix: new HarmonyMethod(typeof(Main), nameof(ObjectDBAwoke)));
    }

    // Jötunn's state goes with it, so that a next world in this process starts afresh.
    private void OnDestroy()
    {
        _harmony.UnpatchSelf();
        PrefabManager.Reset();
        ItemManager.Instance = new ItemManager();
        PieceManager.Reset();
        SynchronizationManager.Reset();
    }

    // The vanilla prefabs are in ZNetScene and ObjectDB: announced once, then the custom ones are added.
    private static void ObjectDBAwoke()
    {
        PrefabManager.Instance.VanillaPrefabsAvailable();
        ItemManager.Instance.Register();
        PieceManager.Instance.Register();
    }

    // Each handler is called on its own; what one throws is logged.
    internal static void Raise(Delegate handlers, params object[] args)
    {
        foreach (var handler in handlers?.GetInvocationList() ?? new Delegate[0])
        {
            try
            {
                handler.DynamicInvoke(args);
            }
            catch (Exception e)
            {
                Log.LogWarning($"Exception thrown at event {handler.Method.DeclaringType}.{handler.Method.Name}: {e.InnerException ?? e}");
            }
        }
    }

    internal static Piece.Requirement[] Requirements(RequirementConfig[] configs) => configs
        .Select(c => (c, item: PrefabManager.Instance.GetPrefab(c.Item)?.GetComponent<ItemDrop>()))
        .Where(r => r.item != null)
        .Select(r => new Piece.Requirement { m_resItem = r.item, m_amount = r.c.Amount, m_recover = r.c.Recover })
        .ToArray();
}
