/*
 * Snaps building placement to a square lattice while the local player holds the hammer, draws that
 * lattice as fading lines, and swaps the game's rotation step for a chosen one. Tick runs the keys
 * and rotation step each frame. Harmony patches on the ghost update and ray test move the hit
 * point onto the lattice, cast back to the real surface and keep the result. The ghost-update
 * postfix then draws the grid from that stored point, frame and normal. A rebuild happens only
 * when the drawn state changes, and the grid is hidden whenever the snap did not apply.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace LetsBuild
{
    [HarmonyPatch]
    internal static class PrecisionBuild
    {
        /// <summary>
        /// Grid sizes in metres, in the order the size key cycles through them.
        /// </summary>
        private static readonly float[] GridSizes = { 0.125f, 0.25f, 0.5f, 1f, 2f };
        /// <summary>
        /// Rotation steps in degrees, cycled by the rotation key; VanillaStep is the step restored
        /// when this class gives control back.
        /// </summary>
        private static readonly float[] RotationSteps = { 90f, 45f, 22.5f, 15f, 5f, 1f };
        private const float VanillaStep = 22.5f;
        /// <summary>
        /// Distance above the snapped point from which the reprojection ray starts; the ray is 1.2
        /// long, so it searches 0.6 on either side of the point.
        /// </summary>
        private const float Reproject = 0.6f;

        /// <summary>
        /// True while the player's rotation step is one set here, so that the vanilla step is
        /// restored exactly once when the grid goes off.
        /// </summary>
        private static bool _ownStep;

        /// <summary>
        /// Hammer piece table cached per ObjectDB instance; it is looked up again when that
        /// instance changes.
        /// </summary>
        private static PieceTable _hammerTable;
        private static ObjectDB _hammerFrom;

        /// <summary>
        /// Water layer index, looked up lazily; -1 means not yet resolved.
        /// </summary>
        private static int _waterLayer = -1;

        public static bool GridOn => Settings.PrecisionEnabled.Value && Settings.GridActive.Value;

        public static void Tick(Player player)
        {
            // Leaving build mode or putting the hammer away hides the grid and returns the
            // rotation step to vanilla, keeping the current angle.
            if (player == null || !Settings.PrecisionEnabled.Value || !player.InPlaceMode() || !HoldsHammer(player))
            {
                HideGrid();
                if (_ownStep)
                {
                    ApplyRotationStep(player, VanillaStep);
                    _ownStep = false;
                }

                return;
            }

            // Keys are read only while the game accepts input and the piece menu is closed, so
            // menu keystrokes do not toggle grid settings.
            if (Keys.GameHasInput(player) && !Hud.IsPieceSelectionVisible())
                ReadKeys(player);

            // While the grid is on, rotation moves by the chosen step rather than the game's own.
            if (GridOn)
            {
                ApplyRotationStep(player, Settings.RotationStep.Value);
                _ownStep = true;
            }
            else if (_ownStep)
            {
                ApplyRotationStep(player, VanillaStep);
                _ownStep = false;
            }
        }

        private static void ReadKeys(Player player)
        {
            // The grid toggle is ignored while a plant piece is selected; the other keys work only
            // while the grid is active.
            if (!PlantGrid.IsPlantPiece(PlayerAccess.SelectedPiece(player)) && Keys.Down(Settings.GridKey))
            {
                Settings.GridActive.Value = !Settings.GridActive.Value;
                Say(player, "$lb_grid: " + Texts.OnOff(Settings.GridActive.Value));
            }

            if (!Settings.GridActive.Value) return;

            if (Keys.Down(Settings.GridSizeKey))
            {
                Settings.GridSize.Value = Next(GridSizes, Settings.GridSize.Value);
                Say(player, "$lb_grid_size: " + Metres(Settings.GridSize.Value));
            }

            if (Keys.Down(Settings.RotationKey))
            {
                Settings.RotationStep.Value = Next(RotationSteps, Settings.RotationStep.Value);
                Say(player, "$lb_rotation_step: " + Degrees(Settings.RotationStep.Value));
            }

            if (Keys.Down(Settings.SnapTargetKey))
            {
                Settings.SnapToCellCenters.Value = !Settings.SnapToCellCenters.Value;
                Say(player, Settings.SnapToCellCenters.Value ? "$lb_snap_centres" : "$lb_snap_corners");
            }
        }

        /// <summary>
        /// Changes the degrees per rotation step while keeping the ghost's angle as close as the
        /// new step allows. For example, 4 steps of 22.5° is 90°, and with a 15° step that becomes
        /// 6 steps.
        /// </summary>
        private static void ApplyRotationStep(Player player, float step)
        {
            if (player == null) return;

            float current = PlayerAccess.RotationDegrees(player);
            // Nothing changes when the step is already in use, and a non-positive step is refused
            // so the division below cannot fail.
            if (Mathf.Approximately(current, step) || step <= 0f) return;

            float angle = current * PlayerAccess.Rotation(player);
            PlayerAccess.Rotation(player) = Mathf.RoundToInt(angle / step);
            PlayerAccess.RotationDegrees(player) = step;
        }

        /// <summary>
        /// Compares the player's current build table with the hammer's table. When no ObjectDB or
        /// hammer table is available, it falls back to comparing the table's name.
        /// </summary>
        public static bool HoldsHammer(Player player)
        {
            PieceTable table = player != null ? PlayerAccess.BuildPieces(player) : null;
            if (table == null) return false;

            ObjectDB db = ObjectDB.instance;
            if (db != null && (db != _hammerFrom || _hammerTable == null))
            {
                GameObject hammer = db.GetItemPrefab("Hammer");
                _hammerTable = hammer != null ? hammer.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces : null;
                _hammerFrom = db;
            }

            return db != null && _hammerTable != null ? table == _hammerTable : table.name == "_HammerPieceTable";
        }

        /// <summary>
        /// Returns the entry after the one matching current, wrapping from last to first. A value
        /// not in the list restarts at the first entry, so 2 gives 0.125 and 0.3 also gives 0.125.
        /// </summary>
        private static float Next(float[] values, float current)
        {
            for (int i = 0; i < values.Length; i++)
                if (Mathf.Approximately(values[i], current))
                    return values[(i + 1) % values.Length];

            return values[0];
        }

        #region The hit point

        /// <summary>Remembers whether the snap applied this frame, so the grid does not
        /// linger once the ray stops landing in the grid.</summary>
        [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
        [HarmonyPrefix]
        private static void BeforeGhost()
        {
            // Cleared before every ghost update; only a successful Snap sets it again, so
            // AfterGhost hides the grid on frames where no snap was made.
            _snappedThisFrame = false;
        }

        /// <summary>Moves the hit point onto the grid.
        ///
        /// The snap happens here, inside the ray test, so that the ghost is built, posed and
        /// marked valid or invalid at the snapped point rather than at the raw one.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.PieceRayTest))]
        [HarmonyPostfix]
        private static void Snap(Player __instance, bool __result,
            ref Vector3 point, ref Vector3 normal, ref Piece piece, ref Heightmap heightmap,
            ref Collider waterSurface, bool water)
        {
            // Only the local player's successful hammer ray test is snapped. Hits on a water
            // surface and plant pieces keep the game's raw result.
            if (!__result || !GridOn || __instance != Player.m_localPlayer || waterSurface != null || !HoldsHammer(__instance)) return;

            Piece selected = PlayerAccess.SelectedPiece(__instance);
            if (selected == null || PlantGrid.IsPlantPiece(selected)) return;

            float size = Settings.GridSize.Value;
            if (size <= 0f) return;

            Frame frame = FrameFor(normal, piece);
            bool centres = Settings.SnapToCellCenters.Value;
            Vector3 snapped = ToLattice(point, frame, size, centres);

            // Cast back towards the surface from the snapped spot, so the piece lands on
            // whatever is actually there.
            int mask = water ? PlayerAccess.PlaceWaterRayMask(__instance) : PlayerAccess.PlaceRayMask(__instance);
            // The ray runs against the hit normal: it starts Reproject outside the snapped point
            // and travels back through it.
            Vector3 outward = normal.normalized;

            Vector3 landing = snapped;
            Vector3 landingNormal = normal;
            Piece landingPiece = piece;
            Heightmap landingHeightmap = heightmap;

            // Colliders with a rigidbody are skipped. In that case, and on a miss, the snapped
            // point is used with the original normal, piece and heightmap.
            if (Physics.Raycast(snapped + outward * Reproject, -outward, out RaycastHit hit, 1.2f, mask)
                && hit.collider != null && hit.collider.attachedRigidbody == null)
            {
                if (_waterLayer < 0) _waterLayer = LayerMask.NameToLayer("Water");

                // A water hit is no place to snap onto.
                if (hit.collider.gameObject.layer == _waterLayer) return;

                landing = hit.point;
                landingNormal = hit.normal;
                landingPiece = hit.collider.GetComponentInParent<Piece>();
                landingHeightmap = hit.collider.GetComponent<Heightmap>();
            }

            // The reach limit is the player's placement distance plus one cell and the ghost's
            // extra distance. A landing beyond it leaves the raw hit untouched.
            float maximumDistance = __instance.m_maxPlaceDistance + size;
            GameObject ghost = PlayerAccess.Ghost(__instance);
            Piece ghostPiece = ghost != null ? ghost.GetComponent<Piece>() : null;
            if (ghostPiece != null) maximumDistance += ghostPiece.m_extraPlacementDistance;
            if (Vector3.Distance(__instance.m_eye.position, landing) >= maximumDistance) return;

            point = landing;
            normal = landingNormal;
            piece = landingPiece;
            heightmap = landingHeightmap;

            // Stored for AfterGhost, which draws the grid after the game has finished posing the
            // ghost.
            _snappedThisFrame = true;
            _snapPoint = point;
            _snapNormal = normal;
            _snapFrame = frame;
        }

        /// <summary>With the grid on, the game's own snap points are not offered.</summary>
        [HarmonyPatch(typeof(Player), "FindClosestSnapPoints")]
        [HarmonyPrefix]
        private static bool OnlyTheGrid(Player __instance, ref Transform a, ref Transform b, ref bool __result)
        {
            // Returning false skips the original method. With no snap points reported, the game's
            // own snapping cannot pull the ghost off the lattice.
            if (!GridOn || __instance != Player.m_localPlayer || !HoldsHammer(__instance)) return true;

            a = null;
            b = null;
            __result = false;
            return false;
        }

        /// <summary>Draws the grid at the snapped point while the ghost is shown.</summary>
        [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
        [HarmonyPostfix]
        private static void AfterGhost(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;

            GameObject ghost = PlayerAccess.Ghost(__instance);
            // The grid is drawn only when this frame snapped, drawing is enabled and the ghost is
            // active; otherwise it is hidden.
            if (_snappedThisFrame && Settings.ShowGrid.Value && ghost != null && ghost.activeSelf)
            {
                DrawGrid(_snapPoint, _snapNormal, _snapFrame);
                return;
            }

            HideGrid();
        }

        private static bool _snappedThisFrame;
        private static Vector3 _snapPoint;
        private static Vector3 _snapNormal;
        private static Frame _snapFrame;

        #endregion

        #region The lattice

        /// <summary>
        /// Level-ish surfaces (|normal.y| at least 0.7) use world X and Z. Steeper ones use a
        /// horizontal axis across the face plus world up. For a wall facing +Z, up × normal gives
        /// world X, so the axes are X and Y.
        /// </summary>
        private static void Basis(Vector3 normal, out Vector3 u, out Vector3 v)
        {
            if (Mathf.Abs(normal.y) >= 0.7f)
            {
                u = Vector3.right;
                v = Vector3.forward;
                return;
            }

            u = Vector3.Cross(Vector3.up, normal);
            u.y = 0f;
            // A normal almost parallel to up would make the cross product vanish, so world X
            // stands in.
            if (u.sqrMagnitude < 1e-6f) u = Vector3.right;
            u.Normalize();
            v = Vector3.up;
        }

        /// <summary>What the snap grid needs to know about the surface it lands on.</summary>
        private struct Frame
        {
            /// <summary>
            /// U and V span the lattice plane from Origin. FollowPlane tells the drawing to bend
            /// lines onto a sloped floor.
            /// </summary>
            public Vector3 Origin;
            public Vector3 U;
            public Vector3 V;
            public bool FollowPlane;
        }

        /// <summary>Anchors the lattice to the hit piece's position and axes; without a piece
        /// it falls back to a world-axis lattice.</summary>
        private static Frame FrameFor(Vector3 normal, Piece piece)
        {
            Vector3 plane = normal.normalized;

            // A zero normal normalizes to zero and fails the length test, which sends it to the
            // world-axis frame.
            if (piece != null && plane.sqrMagnitude > 0.5f)
            {
                Transform t = piece.transform;

                Vector3 u = Vector3.ProjectOnPlane(t.right, plane);
                // When the piece's right axis points along the normal, its forward axis is
                // projected instead. If both vanish, the world-axis frame is used.
                if (u.sqrMagnitude < 1e-4f) u = Vector3.ProjectOnPlane(t.forward, plane);

                if (u.sqrMagnitude >= 1e-4f)
                {
                    u.Normalize();
                    return new Frame { Origin = t.position, U = u, V = Vector3.Cross(plane, u).normalized, FollowPlane = false };
                }
            }

            Basis(normal, out Vector3 wu, out Vector3 wv);
            return new Frame { Origin = Vector3.zero, U = wu, V = wv, FollowPlane = Mathf.Abs(normal.y) >= 0.7f };
        }

        /// <summary>
        /// Rounds the point's U and V coordinates to multiples of size, offset by half a cell in
        /// centre mode, and moves the point only within the U–V plane. For size 0.5 and a = 1.3,
        /// corners gives 1.5. Centres gives round(2.1)·0.5 + 0.25 = 1.25.
        /// </summary>
        private static Vector3 ToLattice(Vector3 p, Frame frame, float size, bool centres)
        {
            float shift = centres ? size * 0.5f : 0f;

            float a = Vector3.Dot(p - frame.Origin, frame.U);
            float b = Vector3.Dot(p - frame.Origin, frame.V);

            float snappedA = Mathf.Round((a - shift) / size) * size + shift;
            float snappedB = Mathf.Round((b - shift) / size) * size + shift;

            return p + frame.U * (snappedA - a) + frame.V * (snappedB - b);
        }
        #endregion

        #region The grid on the ground

        /// <summary>
        /// Pool of grid line renderers, grown on demand and reused; lines beyond the current count
        /// are deactivated rather than destroyed.
        /// </summary>
        private static readonly List<LineRenderer> Lines = new List<LineRenderer>();
        private static LineRenderer _node;

        private static GameObject _gridRoot;
        private static Material _material;
        private static bool _materialFailed;

        private struct DrawnState
        {
            public Vector3 Point, Normal, U, Origin;
            public float Size;
            public int Radius;
            public bool Centres;
            public Color Grid, Node;
        }

        /// <summary>
        /// The last drawn state. DrawGrid skips rebuilding the lines while Same reports no change,
        /// and HideGrid clears _hasDrawn so the next draw rebuilds.
        /// </summary>
        private static DrawnState _drawn;
        private static bool _hasDrawn;

        private static void DrawGrid(Vector3 point, Vector3 normal, Frame frame)
        {
            if (!EnsureGrid()) return;

            float size = Settings.GridSize.Value;
            int radius = Settings.GridRadiusCells.Value;
            bool centres = Settings.SnapToCellCenters.Value;

            DrawnState now = new DrawnState
            {
                Point = point, Normal = normal, U = frame.U, Origin = frame.Origin,
                Size = size, Radius = radius, Centres = centres,
                Grid = Settings.GridColor.Value, Node = Settings.NodeColor.Value
            };

            if (!_gridRoot.activeSelf) _gridRoot.SetActive(true);
            if (_hasDrawn && Same(now, _drawn)) return;

            _drawn = now;
            _hasDrawn = true;

            // On a level surface the lines follow the plane, so that
            // the line under the cursor lies on it rather than above it.
            Vector3 u = frame.U;
            Vector3 v = frame.V;
            bool follow = frame.FollowPlane;

            // Lines are laid out in lattice coordinates relative to the hit point, so every vertex
            // is placed as an offset from point.
            float pu = Vector3.Dot(point - frame.Origin, u);
            float pv = Vector3.Dot(point - frame.Origin, v);

            float centerU = Mathf.Round(pu / size) * size;
            float centerV = Mathf.Round(pv / size) * size;

            // In centre mode the point sits inside a cell. Flooring puts the first line on that
            // cell's lower edge, and the loop adds one extra line per direction to close the far
            // edge.
            if (centres)
            {
                centerU = Mathf.Floor(pu / size) * size;
                centerV = Mathf.Floor(pv / size) * size;
            }

            // Each line has 2·radius+1 vertices one cell apart. With radius 2 that is 5 vertices,
            // and 5 lines each way, or 6 each way in centre mode.
            int count = radius * 2 + 1;
            int index = 0;

            for (int offset = -radius; offset <= radius + (centres ? 1 : 0); offset++)
            {
                SetLine(index++, point, u, v, pu, pv, centerU + offset * size, centerV - radius * size, size, count, true, follow, normal);
                SetLine(index++, point, u, v, pu, pv, centerV + offset * size, centerU - radius * size, size, count, false, follow, normal);
            }

            for (int i = index; i < Lines.Count; i++) Lines[i].gameObject.SetActive(false);

            // A small square marking the hit point.
            float half = Mathf.Min(size * 0.2f, 0.1f);
            // Lifted slightly more than the lines' 0.02 so the marker sits above them.
            Vector3 lift = normal.normalized * 0.03f;

            _node.positionCount = 5;
            _node.SetPosition(0, OnPlane(point + (u + v) * half, point, normal, follow) + lift);
            _node.SetPosition(1, OnPlane(point + (u - v) * half, point, normal, follow) + lift);
            _node.SetPosition(2, OnPlane(point + (-u - v) * half, point, normal, follow) + lift);
            _node.SetPosition(3, OnPlane(point + (-u + v) * half, point, normal, follow) + lift);
            // The fifth vertex repeats the first to close the square.
            _node.SetPosition(4, OnPlane(point + (u + v) * half, point, normal, follow) + lift);
            _node.startColor = _node.endColor = Settings.NodeColor.Value;
        }

        /// <summary>Fixes one line's vertices and its colours, faded by each vertex's
        /// distance from the hit point.</summary>
        private static void SetLine(int index, Vector3 origin, Vector3 u, Vector3 v,
            float pu, float pv, float fixedValue, float start, float size, int count,
            bool alongV, bool floor, Vector3 normal)
        {
            // New renderers are appended until index exists, so indices stay contiguous with the
            // pool.
            while (Lines.Count <= index)
                Lines.Add(NewLine("line" + Lines.Count, 0.015f));

            LineRenderer line = Lines[index];
            line.gameObject.SetActive(true);
            line.positionCount = count;
            line.colorGradient = Fade(pu, pv, fixedValue, start, size, count, alongV);

            Vector3 lift = normal.normalized * 0.02f;

            for (int i = 0; i < count; i++)
            {
                float along = start + i * size;
                float a = alongV ? fixedValue : along;
                float b = alongV ? along : fixedValue;

                Vector3 p = origin + u * (a - pu) + v * (b - pv);
                // When floor is set, each vertex is dropped onto the hit plane and then lifted
                // along the normal, so lines do not sink into the surface.
                line.SetPosition(i, OnPlane(p, origin, normal, floor) + lift);
            }
        }

        /// <summary>Bright under the hit point and gone by distance.</summary>
        private static Gradient Fade(float pu, float pv, float fixedValue, float start, float size,
            int count, bool alongV)
        {
            Color color = Settings.GridColor.Value;

            // The fade reaches zero at about radius·size from the hit point, never less than one
            // cell.
            float cutoff = Mathf.Max(size, (count - 1) * size * 0.5f);

            // Eight alpha keys, spread evenly along the line, approximate the radial fade.
            GradientAlphaKey[] alphas = new GradientAlphaKey[8];

            for (int i = 0; i < alphas.Length; i++)
            {
                float time = (float)i / (alphas.Length - 1);
                float along = start + time * (count - 1) * size;

                float a = alongV ? fixedValue : along;
                float b = alongV ? along : fixedValue;

                float distance = new Vector2(a - pu, b - pv).magnitude / cutoff;
                // Full alpha within a quarter of the cutoff, easing to zero at the cutoff. With
                // cutoff 2 and a vertex 1 away: distance 0.5, InverseLerp gives 1/3, SmoothStep
                // gives about 0.26, lit about 0.74.
                float lit = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.25f, 1f, distance));

                alphas[i] = new GradientAlphaKey(color.a * lit, time);
            }

            Gradient gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(color, 0f), new GradientColorKey(color, 1f) },
                alphas);
            return gradient;
        }

        /// <summary>
        /// Solves the plane equation normal·(p − origin) = 0 for y, keeping x and z. It is skipped
        /// when not following the floor or when normal.y is near zero, since that would divide by
        /// almost nothing.
        /// </summary>
        private static Vector3 OnPlane(Vector3 p, Vector3 origin, Vector3 normal, bool floor)
        {
            if (!floor || Mathf.Abs(normal.y) < 0.0001f) return p;

            p.y = origin.y - (normal.x * (p.x - origin.x) + normal.z * (p.z - origin.z)) / normal.y;
            return p;
        }

        private static bool EnsureGrid()
        {
            if (_gridRoot != null) return true;
            // A failed shader lookup is remembered, so the warning is logged once and later frames
            // return at once.
            if (_materialFailed) return false;

            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
            if (shader == null)
            {
                _materialFailed = true;
                Log.Warning("No shader for the grid lines; the grid still snaps but is not drawn.");
                return false;
            }

            _material = new Material(shader);

            _gridRoot = new GameObject("LetsBuild_Grid");
            // The root survives scene loads, so the pooled renderers and _material are created
            // once.
            Object.DontDestroyOnLoad(_gridRoot);

            _node = NewLine("node", 0.03f);
            // A fresh root has drawn nothing, so the next DrawGrid must rebuild everything.
            _hasDrawn = false;
            return true;
        }

        private static LineRenderer NewLine(string name, float width)
        {
            GameObject go = new GameObject(name);
            // Every line is parented to the grid root, so HideGrid can hide them all with one
            // call.
            go.transform.SetParent(_gridRoot.transform, false);

            LineRenderer lr = go.AddComponent<LineRenderer>();
            lr.useWorldSpace = true;
            lr.sharedMaterial = _material;
            lr.startWidth = lr.endWidth = width;
            lr.shadowCastingMode = ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.numCapVertices = 0;
            return lr;
        }

        /// <summary>
        /// Hiding is done only when the root is visible, which also keeps the reset of _hasDrawn
        /// from repeating on every frame.
        /// </summary>
        private static void HideGrid()
        {
            if (_gridRoot != null && _gridRoot.activeSelf)
            {
                _gridRoot.SetActive(false);
                _hasDrawn = false;
            }
        }

        /// <summary>
        /// Positions and axes compare within small squared tolerances; size, radius, mode and
        /// colours must match exactly.
        /// </summary>
        private static bool Same(DrawnState a, DrawnState b)
        {
            return (a.Point - b.Point).sqrMagnitude < 1e-6f
                && (a.Normal - b.Normal).sqrMagnitude < 1e-4f
                && (a.U - b.U).sqrMagnitude < 1e-6f
                && (a.Origin - b.Origin).sqrMagnitude < 1e-4f
                && a.Size == b.Size && a.Radius == b.Radius && a.Centres == b.Centres
                && a.Grid == b.Grid && a.Node == b.Node;
        }
        #endregion

        private static void Say(Player player, string text)
        {
            player.Message(MessageHud.MessageType.TopLeft, text);
        }

        public static string Metres(float value)
        {
            // Up to three decimals, so 0.125 shows as "0.125 m" and 2 as "2 m".
            return value.ToString("0.###") + " m";
        }

        public static string Degrees(float value)
        {
            // One decimal, so 22.5 shows as "22.5°" and 90 as "90°".
            return value.ToString("0.#") + "°";
        }
    }
}
