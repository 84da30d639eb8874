/*
 * Entry point of the plugin. On load it starts logging, binds settings, registers texts, applies
 * the features' Harmony patches and registers creative mode, the creative hammer and plantables.
 * Each frame it hands the local player to the feature ticks, then updates the hint panel in
 * LateUpdate. On teardown it removes its patches.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace LetsBuild;

[BepInPlugin(Guid, Name, Version)]
[BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency(BetrValheimGuid, BepInDependency.DependencyFlags.SoftDependency)]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "zenderen.valheim.letsbuild";
    public const string Name = "Lets Build";
    public const string Version = "0.7.7";
    
    private const string BetrValheimGuid = "zenderen.valheim.betrvalheim";

    private Harmony? _harmony;

    private void Awake()
    {
        // Logging starts first so every later step can write to the log.
        Log.Init(Logger);
        Settings.Bind(Config);
        Texts.Register();

        // The Harmony ID is the plugin GUID, which lets UnpatchSelf remove exactly these patches.
        _harmony = new Harmony(Guid);
        _harmony.PatchAll(typeof(CreativeMode));
        _harmony.PatchAll(typeof(HammerKeeper));
        _harmony.PatchAll(typeof(BuildCamera));
        _harmony.PatchAll(typeof(PrecisionBuild));
        _harmony.PatchAll(typeof(PlantGrid));
        _harmony.PatchAll(typeof(Harvest));
        _harmony.PatchAll(typeof(GrowthInfo));
        _harmony.PatchAll(typeof(Growth));
        // Bee boxes and area repair apply their patches through their own methods, given this
        // Harmony instance.
        Growth.PatchBeeBoxes(_harmony);
        _harmony.PatchAll(typeof(Plantables));
        _harmony.PatchAll(typeof(HintPanel));
        AreaRepair.Patch(_harmony);

        CreativeMode.Register();
        CreativeHammer.Register();
        Plantables.Register();
        Log.Info($"{Name} {Version} loaded.");
    }

    private void Update()
    {
        // Read once per frame and passed unchanged to every tick, in this order.
        var player = Player.m_localPlayer;
        CreativeMode.Tick(player);
        BuildCamera.Tick(player);
        PrecisionBuild.Tick(player);
        PlantGrid.Tick(player);
        Harvest.Tick(player);
    }

    private void LateUpdate()
    {
        // Runs in LateUpdate so the panel sees whatever the Update ticks changed this frame.
        HintPanel.Tick();
    }

    private void OnDestroy()
    {
        // The null check covers the case where Awake never created the Harmony instance.
        _harmony?.UnpatchSelf();
    }
}
