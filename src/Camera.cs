using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace LetsBuild
{
    // Looking around from further away, free of the player's body.
    //
    // Settings.CameraKey looses the camera and fixes it again. While it is loose
    // the mouse aims it, and the Forward, Backward, Left, Right, Jump and Crouch
    // buttons move it. For an admin the body is hidden and carried along under
    // the camera, and put back where it stood when the camera is fixed; anyone
    // else's camera is kept within reach of the body.
    [HarmonyPatch]
    internal static class BuildCamera
    {
        private const float Speed = 10f; // meters a second
        private const float MaxPitch = 89f;

        // How far from the eyes a camera may go that leaves the body behind.
        private const float MaxReach = 64f;

        private static bool _loose;
        private static bool _carry;
        private static Vector3 _position;
        private static float _yaw;
        private static float _pitch;
        private static Vector3 _start;

        // True while the local player's Character.UpdateDebugFly runs with the
        // camera loose; Player.TakeInput then reads as no input.
        private static bool _flightReading;

        public static void Tick(Player player)
        {
            // Leaving these states fixes the camera before anything else runs, so a hidden body is
            // shown and put back first. Losing admin only matters while the body is carried.
            if (_loose &&
                (player == null || player.IsDead() || !CreativeMode.Holding ||
                 (_carry && !CreativeMode.IsAdmin())))
            {
                Fix(player);
                return;
            }

            if (player == null || !CreativeMode.Holding)
            {
                return;
            }

            // The one key both looses and fixes the camera, and only counts while
            // Keys.GameHasInput allows it.
            if (Keys.Down(Settings.CameraKey) && Listening(player))
            {
                if (_loose)
                {
                    Fix(player);
                }
                else
                {
                    Loosen(player);
                }
            }

            // Flight pauses while the piece selection or radial is open, so the mouse used there
            // does not turn the view. Unscaled time keeps the speed independent of the game's time
            // scale.
            if (_loose && Listening(player) && !Hud.IsPieceSelectionVisible() && !Hud.InRadial())
            {
                Fly(Time.unscaledDeltaTime);
            }
        }

        private static bool Listening(Player player)
        {
            return Keys.GameHasInput(player);
        }

        private static void Loosen(Player player)
        {
            Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
            if (cam == null)
            {
                return;
            }

            _position = cam.position;
            Vector3 euler = cam.rotation.eulerAngles;
            _yaw = euler.y;
            // eulerAngles.x runs 0 to 360. DeltaAngle maps it to -180 to 180 before the clamp, so
            // looking slightly up (350) becomes -10 rather than being clamped to 89.
            _pitch = Mathf.Clamp(Mathf.DeltaAngle(0f, euler.x), -MaxPitch, MaxPitch);
            // The feet position, where the body is put back when the camera is fixed.
            _start = player.transform.position;

            // Decided once per loosening. Tick fixes the camera if admin is lost while carrying.
            _carry = CreativeMode.IsAdmin();
            if (_carry)
            {
                Hide(player);
            }

            // Set last, so with no game camera nothing changes and the camera stays fixed.
            _loose = true;
            player.Message(MessageHud.MessageType.TopLeft, "$lb_camera_loose");
        }

        private static void Fix(Player player)
        {
            // Cleared first, so Place stops moving the camera from the next UpdateCamera on.
            _loose = false;

            if (player == null)
            {
                // With no player the lists are only emptied; nothing is switched back on.
                Hidden.Clear();
                Disabled.Clear();
                return;
            }

            if (_carry)
            {
                Show();
                // In debug flight the body stays where it was carried to; otherwise it returns to
                // where it stood.
                if (!player.InDebugFlyMode())
                {
                    Teleport(player, _start);
                    // Resets the fall height, or putting the body back counts as a fall.
                    MaxAirAltitude(player) = _start.y;
                }
            }

            _carry = false;
            player.Message(MessageHud.MessageType.TopLeft, "$lb_camera_fixed");
        }

        private static void Fly(float dt)
        {
            // The mouse, with the game's sensitivity and inversion.
            Vector2 delta = ZInput.GetMouseDelta() * PlayerController.m_mouseSens;
            if (PlayerController.m_invertMouse)
            {
                delta.y = -delta.y;
            }

            // Yaw turns about straight up; pitch stops short of straight up and
            // down. Jump and Crouch move straight up and down.
            _yaw += delta.x;
            // Moving the mouse up lowers Euler x, which in Unity looks upward. The clamp to ±89
            // keeps the view from flipping over the pole.
            _pitch = Mathf.Clamp(_pitch - delta.y, -MaxPitch, MaxPitch);
            Quaternion look = Quaternion.Euler(_pitch, _yaw, 0f);

            Vector3 move = Vector3.zero;
            if (ZInput.GetButton("Forward")) move += look * Vector3.forward;
            if (ZInput.GetButton("Backward")) move += look * Vector3.back;
            if (ZInput.GetButton("Left")) move += look * Vector3.left;
            if (ZInput.GetButton("Right")) move += look * Vector3.right;
            // Jump and Crouch use world up and down and ignore the look rotation.
            if (ZInput.GetButton("Jump")) move += Vector3.up;
            if (ZInput.GetButton("Crouch")) move += Vector3.down;

            // Up and forward at once is not faster.
            if (move.sqrMagnitude > 1f)
            {
                // Forward and up together has length √2 ≈ 1.41 and is scaled back to 1; a single
                // direction is left alone.
                move.Normalize();
            }

            // At 60 frames a second dt ≈ 0.0167, so one frame moves about 0.17 m.
            _position += move * (Speed * dt);
        }

        private static readonly AccessTools.FieldRef<Character, float> MaxAirAltitude =
            AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");

        // The renderers and solid colliders the carried body had switched on,
        // switched back on when the camera is fixed.
        private static readonly List<Renderer> Hidden = new List<Renderer>();
        private static readonly List<Collider> Disabled = new List<Collider>();

        private static void Hide(Player player)
        {
            // Only renderers switched off here are recorded, so ones already off stay off when
            // shown again.
            Hidden.Clear();
            foreach (Renderer r in player.GetComponentsInChildren<Renderer>())
            {
                if (r.enabled)
                {
                    r.enabled = false;
                    Hidden.Add(r);
                }
            }

            Disabled.Clear();
            foreach (Collider c in player.GetComponentsInChildren<Collider>())
            {
                // Triggers and colliders already off are left as they are and not recorded.
                if (c.enabled && !c.isTrigger)
                {
                    c.enabled = false;
                    Disabled.Add(c);
                }
            }
        }

        private static void Show()
        {
            foreach (Renderer r in Hidden)
            {
                // A renderer destroyed since hiding compares equal to null in Unity and is
                // skipped.
                if (r != null)
                {
                    r.enabled = true;
                }
            }

            foreach (Collider c in Disabled)
            {
                if (c != null)
                {
                    c.enabled = true;
                }
            }

            Hidden.Clear();
            Disabled.Clear();
        }

        // Holds the body so that its eyes are where the camera is.
        private static void Carry(Player player)
        {
            if (player.m_eye == null)
            {
                return;
            }

            // With the eyes 1.6 m above the feet, the feet go 1.6 m below the camera.
            Vector3 offset = player.m_eye.position - player.transform.position;
            Teleport(player, _position - offset);
            // Flying while not grounded puts the player into falling mode; without this, they take fall damage.
            MaxAirAltitude(player) = player.transform.position.y;
        }

        // Keeps the camera within MaxReach of the body's eyes.
        private static void Leash(Player player)
        {
            Vector3 eye = player.m_eye != null ? player.m_eye.position : player.transform.position;
            Vector3 offset = _position - eye;
            // Squared lengths avoid a square root: 64² = 4096.
            if (offset.sqrMagnitude > MaxReach * MaxReach)
            {
                // A camera 100 m out is pulled back along the same direction to 64 m.
                _position = eye + offset.normalized * MaxReach;
            }
        }

        private static void Teleport(Player player, Vector3 position)
        {
            player.transform.position = position;

            Rigidbody body = player.GetComponent<Rigidbody>();
            if (body != null)
            {
                // The rigidbody position is set too and velocity zeroed, so the next physics step
                // does not carry the body elsewhere.
                body.position = position;
                body.linearVelocity = Vector3.zero;
                body.useGravity = false;
            }
        }

        // The game's own follow has run by the time this does, so the camera is
        // simply put where the flight left it.
        [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
        [HarmonyPostfix]
        private static void Place(GameCamera __instance)
        {
            if (!_loose)
            {
                return;
            }

            Player player = Player.m_localPlayer;
            // The leash is applied before placing, so the camera never shows a point out of reach.
            // The body is carried after, to the position just set.
            if (player != null && !_carry)
            {
                Leash(player);
            }

            __instance.transform.position = _position;
            __instance.transform.rotation = Quaternion.Euler(_pitch, _yaw, 0f);

            if (player != null && _carry)
            {
                Carry(player);
            }
        }

        // Marks the local player's debug flight while the camera is loose.
        [HarmonyPatch(typeof(Character), "UpdateDebugFly")]
        [HarmonyPrefix]
        private static void FlightReads(Character __instance)
        {
            // Only the local player's flight is muted, and only while the camera is loose.
            _flightReading = _loose && ReferenceEquals(__instance, Player.m_localPlayer);
        }

        [HarmonyPatch(typeof(Character), "UpdateDebugFly")]
        [HarmonyFinalizer]
        private static void FlightDone()
        {
            // The finalizer runs even if UpdateDebugFly throws, so the flag cannot stay set and
            // mute TakeInput outside the flight.
            _flightReading = false;
        }

        // The debug flight reads no input while the camera is loose.
        [HarmonyPatch(typeof(Player), "TakeInput")]
        [HarmonyPrefix]
        private static bool FlightInput(ref bool __result)
        {
            if (!_flightReading)
            {
                return true;
            }

            // Skipping the original with false reads as no input.
            __result = false;
            return false;
        }

        // The player controller takes no input while the camera is loose.
        [HarmonyPatch(typeof(PlayerController), "TakeInput")]
        [HarmonyPrefix]
        private static bool CharacterInput(ref bool __result)
        {
            if (!_loose)
            {
                return true;
            }

            __result = false;
            return false;
        }
    }
}
