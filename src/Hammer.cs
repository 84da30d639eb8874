using System;
using System.IO;
using System.Reflection;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace LetsBuild
{
    // The builder's hammer.
    //
    // A clone of the vanilla hammer with its own name and description and no
    // wear. It is craftable at the workbench for one wood while
    // Settings.Craftable is on, and can be spawned otherwise.
    //
    // The icon is hammer.png next to the DLL; without it the hammer keeps the
    // vanilla icon, which is not an error.
    internal static class CreativeHammer
    {
        public const string PrefabName = "LetsBuild_Hammer";
        public const string NameToken = "$lb_hammer";

        private const string IconFile = "hammer.png";

        private static Recipe _recipe;

        public static void Register()
        {
            // Cloning needs the vanilla hammer prefab, which exists only from this event on.
            PrefabManager.OnVanillaPrefabsAvailable += Create;

            // The recipe follows the setting, also after a config sync from the
            // server.
            Settings.Craftable.SettingChanged += (_, __) => ApplyCraftable();
            SynchronizationManager.OnConfigurationSynchronized += (_, __) => ApplyCraftable();
        }

        private static void ApplyCraftable()
        {
            if (_recipe != null)
            {
                _recipe.m_enabled = Settings.Craftable.Value;
            }
        }

        // This mod's hammer, told apart from the vanilla one by its name.
        public static bool IsHammer(ItemDrop.ItemData item)
        {
            // A null item or null shared data is not the hammer.
            return item?.m_shared != null && item.m_shared.m_name == NameToken;
        }

        private static void Create()
        {
            // Unsubscribed first, so the clone is made only once.
            PrefabManager.OnVanillaPrefabsAvailable -= Create;

            CustomItem item = new CustomItem(PrefabName, "Hammer", new ItemConfig
            {
                Enabled = Settings.Craftable.Value,
                Name = NameToken,
                Description = "$lb_hammer_desc",

                CraftingStation = CraftingStations.Workbench,
                Requirements = new[]
                {
                    new RequirementConfig { Item = "Wood", Amount = 1, Recover = true },
                },
            });

            // If cloning fails nothing is registered and no recipe exists.
            if (item.ItemPrefab == null)
            {
                Log.Warning("Could not clone the vanilla hammer; the builder's hammer is unavailable.");
                return;
            }

            // Its own name and description, and no wear.
            ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_name = NameToken;
            shared.m_description = "$lb_hammer_desc";
            // No durability use means the hammer never wears.
            shared.m_useDurability = false;

            Sprite icon = LoadIcon();
            if (icon != null)
            {
                shared.m_icons = new[] { icon };
            }

            ItemManager.Instance.AddItem(item);
            // May be null; ApplyCraftable then does nothing.
            _recipe = item.Recipe?.Recipe;
            ApplyCraftable();

            Log.Info("Builder's hammer registered; " +
                     (Settings.Craftable.Value
                         ? "craftable at the workbench."
                         : "not craftable now, spawn it with \"spawn " + PrefabName + "\".") +
                     (_recipe == null ? " (No recipe could be made.)" : ""));
        }

        // The mod's own icon, decoded from the PNG bytes with
        // ImageConversion.LoadImage(Texture2D, byte[]), looked up by name. A
        // missing file, or one that cannot be decoded, leaves the vanilla icon
        // in place.
        private static Sprite LoadIcon()
        {
            string directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string path = directory == null ? null : Path.Combine(directory, IconFile);
            if (path == null || !File.Exists(path))
            {
                Log.Warning(IconFile + " is not next to the DLL; the hammer keeps the vanilla icon.");
                return null;
            }

            // Looked up by reflection, so an absent method leaves the vanilla icon rather than
            // failing.
            MethodInfo loadImage = AccessTools.Method("UnityEngine.ImageConversion:LoadImage",
                new[] { typeof(Texture2D), typeof(byte[]) });
            if (loadImage == null)
            {
                Log.Warning("Cannot decode " + IconFile + "; the hammer keeps the vanilla icon.");
                return null;
            }

            // A 2×2 placeholder; LoadImage resizes it to the PNG's own size.
            Texture2D picture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!(bool)loadImage.Invoke(null, new object[] { picture, File.ReadAllBytes(path) }))
            {
                // Destroyed on failure so the unused texture does not linger.
                UnityEngine.Object.Destroy(picture);
                Log.Warning(IconFile + " could not be decoded; the hammer keeps the vanilla icon.");
                return null;
            }

            // The whole texture, with the pivot at its centre.
            return Sprite.Create(picture, new Rect(0, 0, picture.width, picture.height), new Vector2(0.5f, 0.5f));
        }
    }
}
