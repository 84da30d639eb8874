using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace LetsBuild
{
    // Not losing the builder's hammer.
    //
    // The hammer is a mod item, so a character loaded without the mod loses it.
    // Every save puts the number of hammers held under one key in the player's
    // custom data (and removes the key while none is held, so a character that
    // never held one carries nothing of this mod). Every load compares what the
    // inventory holds with what the key says and adds the missing hammers back.
    [HarmonyPatch]
    internal static class HammerKeeper
    {
        private const string Key = "LetsBuild.Hammers";

        // Before Player.Save writes the custom data.
        [HarmonyPatch(typeof(Player), nameof(Player.Save))]
        [HarmonyPrefix]
        private static void Remember(Player __instance)
        {
            if (!ReferenceEquals(__instance, Player.m_localPlayer))
            {
                return;
            }

            // Stacks are summed, so a stack of 2 counts as 2.
            int held = Count(__instance.GetInventory());
            if (held > 0)
            {
                // Invariant culture, so the number reads back the same under any locale.
                __instance.m_customData[Key] = held.ToString(CultureInfo.InvariantCulture);
            }
            else
            {
                __instance.m_customData.Remove(Key);
            }
        }

        // After Player.Load has read the inventory and the custom data.
        [HarmonyPatch(typeof(Player), nameof(Player.Load))]
        [HarmonyPostfix]
        private static void Restore(Player __instance)
        {
            if (!ReferenceEquals(__instance, Player.m_localPlayer) ||
                !__instance.m_customData.TryGetValue(Key, out string recorded) ||
                !int.TryParse(recorded, NumberStyles.Integer, CultureInfo.InvariantCulture, out int expected))
            {
                return;
            }

            Inventory inventory = __instance.GetInventory();
            // If the key says 2 and the inventory holds 0, 2 are added. Holding more than recorded
            // removes nothing.
            int missing = expected - Count(inventory);
            if (missing <= 0)
            {
                return;
            }

            GameObject prefab = ObjectDB.instance != null
                ? ObjectDB.instance.GetItemPrefab(CreativeHammer.PrefabName)
                : null;
            // Null when ObjectDB is not up or the hammer failed to register; nothing is added.
            if (prefab == null)
            {
                Log.Warning("A builder's hammer is missing from the inventory, but the item is not registered.");
                return;
            }

            int restored = 0;
            for (int i = 0; i < missing; i++)
            {
                // Added one at a time so a full inventory stops after those that fit. With 3
                // missing and room for 1, one is restored and the no-room message shows.
                if (!inventory.AddItem(prefab, 1))
                {
                    break;
                }

                restored++;
            }

            if (restored > 0)
            {
                Log.Info($"Restored {restored} builder's hammer(s) lost while the mod was not loaded.");
                __instance.Message(MessageHud.MessageType.Center, "$lb_hammer_restored");
            }

            if (restored < missing)
            {
                __instance.Message(MessageHud.MessageType.Center, "$lb_hammer_no_room");
            }
        }

        // The amount held, counting stacks rather than slots.
        private static int Count(Inventory inventory)
        {
            int count = 0;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (CreativeHammer.IsHammer(item))
                {
                    count += item.m_stack;
                }
            }

            return count;
        }
    }
}
