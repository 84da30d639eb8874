using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace LetsBuild
{
    /// <summary>
    /// Reads the configured keyboard shortcuts through the game's input.
    /// </summary>
    internal static class Keys
    {
        // Whether the game would read player input right now (a chat or console field open), the same
        // check its own handlers are guarded by.
        private static readonly Func<Player, bool> PlayerTakesInput = TakeInputDelegate();

        private static Func<Player, bool> TakeInputDelegate()
        {
            MethodInfo method = AccessTools.Method(typeof(Player), "TakeInput");
            return method != null ? AccessTools.MethodDelegate<Func<Player, bool>>(method) : null;
        }

        public static bool Down(ConfigEntry<KeyboardShortcut> entry)
        {
            KeyboardShortcut shortcut = entry.Value;
            return shortcut.MainKey != KeyCode.None && ZInput.GetKeyDown(shortcut.MainKey, false) && ModifiersHeld(shortcut);
        }

        public static bool Held(ConfigEntry<KeyboardShortcut> entry)
        {
            KeyboardShortcut shortcut = entry.Value;
            return shortcut.MainKey != KeyCode.None && ZInput.GetKey(shortcut.MainKey, false) && ModifiersHeld(shortcut);
        }

        private static bool ModifiersHeld(KeyboardShortcut shortcut)
        {
            foreach (KeyCode modifier in shortcut.Modifiers)
            {
                if (!ZInput.GetKey(modifier, false))
                {
                    return false;
                }
            }

            return true;
        }

        public static bool GameHasInput(Player player)
        {
            if (player == null)
            {
                return false;
            }

            return PlayerTakesInput == null || PlayerTakesInput(player);
        }
    }
}
