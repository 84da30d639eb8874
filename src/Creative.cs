using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace LetsBuild
{
    // Admin-only creativity in one hold, and no save behind any of it.
    //
    // Holding the builder's hammer as an admin, with Settings.CreativeActive on,
    // turns on cheats, debug mode and building without placement cost, and the
    // game's debug flight when Settings.Fly asks for it. Settings.CreativeKey
    // toggles the setting while the hammer is held. Non-admins are told once
    // that creative mode is for admins only.
    //
    // Putting the hammer down, losing admin or switching the setting off puts
    // each of these back to where it stood. Flight that creative mode switched
    // on is switched off at once on the ground, and otherwise only once the
    // player has landed.
    //
    // The game's own messages while these settings are switched are muted.
    [HarmonyPatch]
    internal static class CreativeMode
    {
        private static bool _active;
        /// <summary>
        /// What the game had before Enter, restored by Leave.
        /// </summary>
        private static bool _hadCheats;
        private static bool _hadDebug;
        private static bool _hadFly;
        private static bool _hadFreeBuild;
        private static bool _flyOffPending;
        private static bool _silent;
        private static bool _toldAdminOnly;
        private static bool _holding;

        public static bool Active => _active;
        public static bool Holding => _holding;

        public static void Register()
        {
            SynchronizationManager.OnAdminStatusChanged += AdminChanged;
        }

        // Losing admin while holding the hammer leaves creative mode; gaining it
        // enters, if the setting is on.
        private static void AdminChanged()
        {
            Player player = Player.m_localPlayer;
            // Only matters while the hammer is held; otherwise Equipped decides on the next equip.
            if (player == null || !_holding)
            {
                return;
            }

            if (!IsAdmin())
            {
                Leave(player);
            }
            else if (Settings.CreativeActive.Value)
            {
                Enter(player);
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
        [HarmonyPostfix]
        private static void Equipped(Humanoid __instance, ItemDrop.ItemData item, bool __result)
        {
            // A failed equip (__result false) changes nothing.
            if (__result && IsOurs(__instance, item))
            {
                _holding = true;
                if (Settings.CreativeActive.Value)
                {
                    // IsOurs already proved this is the local player, so the cast holds.
                    Enter((Player)__instance);
                }
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
        [HarmonyPostfix]
        private static void Unequipped(Humanoid __instance, ItemDrop.ItemData item)
        {
            if (!IsOurs(__instance, item))
            {
                return;
            }

            _holding = false;
            Leave((Player)__instance);
        }

        // The world can close while the hammer is still in hand: the cheat and
        // debug flags are static, so they are put back when the local player is
        // destroyed.
        [HarmonyPatch(typeof(Player), "OnDestroy")]
        [HarmonyPrefix]
        private static void PlayerGone(Player __instance)
        {
            if (!ReferenceEquals(__instance, Player.m_localPlayer))
            {
                return;
            }

            _holding = false;

            // Only the static flags are put back; free build and flight belong to the player
            // object being destroyed.
            if (!_active)
            {
                return;
            }

            _active = false;
            _flyOffPending = false;
            Terminal.m_cheat = _hadCheats;
            Player.m_debugMode = _hadDebug;
            Log.Info("Creative mode off; the world closed while the hammer was held.");
        }

        // Mutes the player's messages while creative mode switches the game's
        // settings.
        [HarmonyPatch(typeof(Player), nameof(Player.Message))]
        [HarmonyPrefix]
        private static bool Quiet()
        {
            // Returning false skips Player.Message while muted.
            return !_silent;
        }

        private static bool IsOurs(Humanoid humanoid, ItemDrop.ItemData item)
        {
            // The hammer is the registered clone (LetsBuild_Hammer), not the vanilla one.
            return ReferenceEquals(humanoid, Player.m_localPlayer) && CreativeHammer.IsHammer(item);
        }

        private static void Enter(Player player)
        {
            if (_active)
            {
                return;
            }

            if (!IsAdmin())
            {
                // A non-admin is told once, since the flag is never reset, and nothing else
                // changes.
                if (!_toldAdminOnly)
                {
                    _toldAdminOnly = true;
                    player.Message(MessageHud.MessageType.Center, "$lb_admin_only");
                }

                return;
            }

            // Recorded before anything is switched, so Leave restores the earlier state.
            _hadCheats = Terminal.m_cheat;
            _hadDebug = Player.m_debugMode;
            _hadFly = player.InDebugFlyMode();
            _hadFreeBuild = player.NoCostCheat();
            _flyOffPending = false;
            _active = true;

            Terminal.m_cheat = true;
            Player.m_debugMode = true;
            Silently(() =>
            {
                player.SetNoPlacementCost(true);
                // Flight is only switched on if it was off. Flight the player already had is never
                // switched off by Leave.
                if (!_hadFly && Settings.Fly.Value)
                {
                    player.ToggleDebugFly();
                }
            });

            // Outside Silently, so this message shows.
            player.Message(MessageHud.MessageType.TopLeft, "$lb_creative_on");
            Log.Info($"Creative mode on (was: cheats {_hadCheats}, debug {_hadDebug}, fly {_hadFly}, " +
                     $"free build {_hadFreeBuild}).");
        }

        private static void Leave(Player player)
        {
            if (!_active)
            {
                return;
            }

            _active = false;
            Terminal.m_cheat = _hadCheats;
            Player.m_debugMode = _hadDebug;
            Silently(() => player.SetNoPlacementCost(_hadFreeBuild));

            // If flight is as it was, there is nothing to undo. On the ground it is switched off
            // now. In the air it stays on, and Tick switches it off on landing.
            if (player.InDebugFlyMode() == _hadFly)
            {
                player.Message(MessageHud.MessageType.TopLeft, "$lb_creative_off");
                Log.Info("Creative mode off.");
            }
            else if (player.IsOnGround())
            {
                Silently(player.ToggleDebugFly);
                player.Message(MessageHud.MessageType.TopLeft, "$lb_creative_off");
                Log.Info("Creative mode off.");
            }
            else
            {
                _flyOffPending = true;
                player.Message(MessageHud.MessageType.TopLeft, "$lb_fly_until_landed");
                Log.Info("Creative mode off; flight stays until you land.");
            }
        }

        public static void Tick(Player player)
        {
            if (player != null && _holding && Keys.GameHasInput(player) && Keys.Down(Settings.CreativeKey))
            {
                // The key flips the stored setting, then enters or leaves to match it.
                Settings.CreativeActive.Value = !Settings.CreativeActive.Value;
                if (Settings.CreativeActive.Value)
                {
                    Enter(player);
                }
                else
                {
                    Leave(player);
                }
            }

            if (!_flyOffPending || player == null)
            {
                return;
            }

            if (_active)
            {
                // Entering again before landing cancels the pending switch-off.
                _flyOffPending = false;
            }
            else if (player.IsOnGround())
            {
                _flyOffPending = false;
                // Checked again, since flight may have been toggled by hand meanwhile.
                if (player.InDebugFlyMode() != _hadFly)
                {
                    Silently(player.ToggleDebugFly);
                    player.Message(MessageHud.MessageType.TopLeft, "$lb_creative_off");
                    Log.Info("Landed; flight off.");
                }
            }
        }

        private static void Silently(System.Action action)
        {
            _silent = true;
            try
            {
                action();
            }
            finally
            {
                // In finally, so an exception in the action never leaves messages muted.
                _silent = false;
            }
        }

        // Jotunn's admin status, with no network running (ZNet not up)
        // counting as admin.
        public static bool IsAdmin()
        {
            // With no ZNet (no network running), the player counts as admin.
            return ZNet.instance == null || SynchronizationManager.Instance.PlayerIsAdmin;
        }
    }
}
