/*
 * Extends the single placement ghost into a rows × columns lattice of ghost copies whenever a
 * plant piece is selected in placement mode, then plants a copy at each valid, affordable cell
 * after each successful placement. A postfix on UpdatePlacementGhost rebuilds the lattice each
 * frame, optionally snapping to nearby plants, rechecks the main ghost and lays out pooled copies.
 * It reuses the last answer for a quarter second while its inputs stay the same. A postfix on
 * TryPlacePiece turns the valid copies into queued jobs, and Tick reads the resize and snap keys
 * and drains the queue a few jobs per frame, charging each copy its own resources, stamina and
 * durability. Other postfixes mark the caches dirty after a placement or a ghost rebuild, and make
 * the cost panel show the bill for every copy.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace LetsBuild
{
    // Placement-mode planting.

    [HarmonyPatch]
    internal static class PlantGrid
    {
        /// <summary>
        /// Pooled ghost copies, one per lattice cell except the main ghost's cell (0,0), indexed in
        /// row-major order with that cell skipped. The pool only grows until the ghost object
        /// changes, and then it is destroyed and rebuilt.
        /// </summary>
        private static readonly List<Extra> Extras = new List<Extra>();
        /// <summary>
        /// Pending placements, drained front first by PlaceQueued; the first job that cannot be
        /// placed clears the whole queue.
        /// </summary>
        private static readonly Queue<Job> Jobs = new Queue<Job>();
        /// <summary>
        /// Explanation for the main ghost's rejection by the plant rules; reset to empty on every
        /// recheck and whenever the grid is inactive.
        /// </summary>
        public static string MainReason { get; private set; } = "";

        /// <summary>
        /// Example: with Step 2, Forward (0,0,1) and Right (1,0,0), Offset(1, 2) gives (0,0,2) +
        /// (4,0,0) = (4,0,2).
        /// </summary>
        private struct Lattice
        {
            // Forward runs across the rows, Right runs along them.
            public Vector3 Forward;
            public Vector3 Right;
            public float Step;

            public Vector3 Offset(int r, int c)
            {
                return Forward * (r * Step) + Right * (c * Step);
            }
        }

        /// <summary>
        /// Yaw is drawn once when the copy is made, so pieces with random build rotation keep a
        /// steady angle across frames. Position, Rotation and Valid hold the last layout, and
        /// Placed reads them to queue jobs.
        /// </summary>
        private struct Extra
        {
            public GameObject Ghost;
            public float Yaw;
            public Vector3 Position;
            public Quaternion Rotation;
            public bool Valid;
        }

        /// <summary>
        /// One copy waiting to be placed, with the position and rotation captured at the moment the
        /// main piece was placed.
        /// </summary>
        private struct Job
        {
            public Piece Piece;
            public Vector3 Position;
            public Quaternion Rotation;
        }

        /// <summary>
        /// Snapshot of the inputs and results of the last full layout. Raw and Turn are the ghost's
        /// pose as the game left it, and Placed is the position after any snap. Reusable compares
        /// against this snapshot, and the reuse path restores Placed from it.
        /// </summary>
        private struct Pass
        {
            public bool Known;
            public Piece Piece;
            public Vector3 Raw;
            public Quaternion Turn;
            public float Angle;
            public bool Alt;
            public int Version;
            public float Time;
            public Vector3 Placed;
            public float Lift;
            public Lattice Lattice;
            public bool Snapped;
            public bool MainValid;
        }

        /// <summary>
        /// Total cells including the main ghost, after trimming to the per-click maximum; zero
        /// while the grid is inactive.
        /// </summary>
        public static int PlannedCount { get; private set; }
        /// <summary>
        /// Forces a full layout on the next ghost update. Set after any placement or ghost rebuild,
        /// and cleared only when LayOut succeeds.
        /// </summary>
        private static bool _dirty = true;
        /// <summary>
        /// Copied from the player in every AfterGhost call before any early return. Ground finds
        /// nothing while it is zero.
        /// </summary>
        private static int _placeMask;
        /// <summary>
        /// Seconds for which a cached layout or affordability answer stays usable.
        /// </summary>
        private const float Refresh = 0.25f;
        private static Pass _last;

        /// <summary>
        /// Plants, pickables and pieces claimed by Plantables all count as plant pieces; null never
        /// does.
        /// </summary>
        public static bool IsPlantPiece(Piece piece)
        {
            return piece != null && (piece.GetComponent<Plant>() != null ||
                                     piece.GetComponent<Pickable>() != null ||
                                     Plantables.IsOurs(piece));
        }

        /// <summary>
        /// IsPlantPiece rejects null first, so Climbs never sees a null piece. Climbing plants,
        /// meaning a Plant with a positive attach distance, are left to the game.
        /// </summary>
        private static bool Active(Player player)
        {
            if (!Settings.PlantingEnabled.Value || player == null || !player.InPlaceMode()) return false;
            Piece piece = PlayerAccess.SelectedPiece(player);
            return IsPlantPiece(piece) && !Climbs(piece);
        }

        public static bool Climbs(Piece piece)
        {
            Plant plant = piece.GetComponent<Plant>();
            return plant != null && plant.m_attachDistance > 0f;
        }

        // ------------------------------------------------------------------ keys, growing

        public static void Tick(Player player)
        {
            // Without a player, pending copies are dropped rather than held.
            if (player == null)
            {
                Jobs.Clear();
                return;
            }

            // Keys are read only while the grid is active and the piece menu is closed. The queue
            // drains regardless, but PlaceOne stops it once place mode ends.
            if (Active(player) && Keys.GameHasInput(player) && !Hud.IsPieceSelectionVisible())
            {
                ReadKeys(player);
            }

            PlaceQueued(player);
        }

        private static void ReadKeys(Player player)
        {
            if (Keys.Down(Settings.MoreRowsKey)) Resize(player, Settings.Rows, 1);
            if (Keys.Down(Settings.FewerRowsKey)) Resize(player, Settings.Rows, -1);
            if (Keys.Down(Settings.MoreColumnsKey)) Resize(player, Settings.Columns, 1);
            if (Keys.Down(Settings.FewerColumnsKey)) Resize(player, Settings.Columns, -1);
            if (Keys.Down(Settings.GridKey))
            {
                Settings.SnapToPlants.Value = !Settings.SnapToPlants.Value;
                player.Message(MessageHud.MessageType.TopLeft,
                    "$lb_plant_snap: " + Texts.OnOff(Settings.SnapToPlants.Value));
            }
        }

        /// <summary>
        /// Clamps the edited dimension to 1..50 and keeps rows × columns within MaxPlantsPerClick.
        /// Example: max 20, columns 6, rows going from 3 to 4 gives 24 &gt; 20, so rows becomes 20
        /// / 6 = 3 and stays put. If the other dimension alone exceeds the maximum, the value falls
        /// back to 1.
        /// </summary>
        private static void Resize(Player player, ConfigEntry<int> entry, int delta)
        {
            int max = Settings.MaxPlantsPerClick.Value;
            // The edited entry is identified by reference, so the other dimension is whichever
            // entry it is not.
            int other = entry == Settings.Rows ? Settings.Columns.Value : Settings.Rows.Value;
            int value = Mathf.Clamp(entry.Value + delta, 1, 50);
            if (value * other > max)
            {
                value = Mathf.Max(1, max / Mathf.Max(1, other));
            }
            entry.Value = value;
            player.Message(MessageHud.MessageType.TopLeft,
                "$lb_rows " + Settings.Rows.Value + "  ×  $lb_columns " + Settings.Columns.Value);
        }

        /// <summary>
        /// The job is peeked and only dequeued after it succeeds, so a failure leaves nothing
        /// half-consumed before the queue is cleared. A PlantsPerFrame value of zero or less places
        /// nothing.
        /// </summary>
        private static void PlaceQueued(Player player)
        {
            // Never more than PlantsPerFrame per frame.
            int perFrame = Settings.PlantsPerFrame.Value;
            while (perFrame-- > 0 && Jobs.Count > 0)
            {
                Job job = Jobs.Peek();
                if (!PlaceOne(player, job))
                {
                    Jobs.Clear();
                    return;
                }
                Jobs.Dequeue();
            }
        }

        /// <summary>
        /// Returns true when the job is used up, whether placed or skipped, and false when planting
        /// has to stop for all remaining jobs.
        /// </summary>
        private static bool PlaceOne(Player player, Job job)
        {
            if (player.IsDead() || !player.InPlaceMode() || job.Piece == null) return false;

            // A spot the game would refuse is skipped, not retried.
            if (Location.IsInsideNoBuildLocation(job.Position) || !PrivateArea.CheckAccess(job.Position, 0f, false, false))
            {
                return true;
            }

            // The no-cost cheat skips both the requirement check here and the resource charge
            // below.
            bool cheat = player.NoCostCheat();
            if (!cheat && !player.HaveRequirements(job.Piece, Player.RequirementMode.CanBuild))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
                return false;
            }

            // The held item supplies the durability cost; with no item in the right hand the queue
            // stops.
            ItemDrop.ItemData item = PlayerAccess.GetRightItem(player);
            if (item == null) return false;

            // Each copy pays its own stamina and tool wear.
            float stamina = PlayerAccess.GetBuildStamina(player);
            // Stamina is checked before anything is spent, so a copy is never placed half-paid.
            if (Settings.PlantingUsesStamina.Value && !player.HaveStamina(stamina))
            {
                Hud.instance.StaminaBarEmptyFlash();
                player.Message(MessageHud.MessageType.TopLeft, "$lb_planting_stopped");
                return false;
            }
            if (Settings.PlantingUsesDurability.Value && item.m_shared.m_useDurability && item.m_durability <= 0f)
            {
                player.Message(MessageHud.MessageType.TopLeft, "$lb_planting_stopped");
                return false;
            }

            // Computed before resources are consumed, from whether the needed items are cheated or
            // the cost cheat is on, and suppressed when the profile bypasses cheat checks.
            bool bypass = (player.GetInventory().ItemCheated(job.Piece.m_resources, -1, true) || cheat) && !PlayerProfile.s_bypassCheatChecks;
            // Resources are taken unless the cost cheat is on or the piece's free-build global key
            // is set.
            if (!cheat && !ZoneSystem.instance.GetGlobalKey(job.Piece.FreeBuildKey()))
            {
                player.ConsumeResources(job.Piece.m_resources, 0);
            }

            // This goes through the game's PlacePiece, so the GameRandomised postfix runs and
            // marks every cache dirty after each copy.
            player.PlacePiece(job.Piece, job.Position, job.Rotation, false, bypass);
            if (Settings.PlantingUsesStamina.Value) player.UseStamina(stamina);
            if (Settings.PlantingUsesDurability.Value && item.m_shared.m_useDurability)
            {
                // Wear is the place durability scaled by the game's rate and floored at zero. At
                // zero, the durability check stops the next job.
                item.m_durability = Mathf.Max(0f, item.m_durability - PlayerAccess.GetPlaceDurability(player, item) * Game.m_durabilityRate);
            }

            // Each copy raises the build table's skill by one, unless the table has no skill.
            PieceTable pieceTable = PlayerAccess.BuildPieces(player);
            if (pieceTable != null && pieceTable.m_skill != Skills.SkillType.None)
            {
                player.RaiseSkill(pieceTable.m_skill, 1);
            }

            return true;
        }

        // ------------------------------------------------------------------ one grid for every caller

        // Lays the extra ghosts out after the game has placed the main one. The answer is reused for a
        // fraction of a second while nothing feeding it changes.
        [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
        [HarmonyPostfix]
        private static void AfterGhost(Player __instance)
        {
            // Only the local player's ghost is extended.
            if (__instance != Player.m_localPlayer) return;

            _placeMask = PlayerAccess.PlaceRayMask(__instance);

            GameObject ghost = PlayerAccess.Ghost(__instance);
            Piece piece = PlayerAccess.SelectedPiece(__instance);
            // Hides the copies and zeroes the counts when the grid is inactive, the ghost is
            // missing or hidden, or the placement ray hit nothing, so the cost panel falls back to
            // a single piece.
            if (!Active(__instance) || ghost == null || !ghost.activeSelf || PlayerAccess.Status(__instance) == Player.PlacementStatus.NoRayHits)
            {
                HideExtras();
                PlannedCount = 0;
                _payingCount = 0;
                MainReason = "";
                return;
            }

            // Runs before the cache check so no change in the rotation counter is missed; Reusable
            // also compares the resulting angle.
            TrackTurn(__instance);
            Vector3 raw = ghost.transform.position;
            Quaternion turn = ghost.transform.rotation;
            bool alt = AltHeld();

            // On the reuse path the game has just moved the ghost back to its raw spot and
            // recomputed its status. The snapped position is restored and the main ghost
            // rechecked. Copies are only laid out again when the main ghost's validity flips,
            // because it sets the starting paid count that caps the affordable copies.
            if (Reusable(piece, raw, turn, alt))
            {
                ghost.transform.position = _last.Placed;
                RecheckMain(__instance, ghost, piece, _last.Snapped);
                bool valid = PlayerAccess.Status(__instance) == Player.PlacementStatus.Valid;
                if (valid != _last.MainValid)
                {
                    _last.MainValid = valid;
                    LayOut(__instance, ghost, piece, _last.Lift, _last.Lattice);
                }
                return;
            }

            // Copies keep the ghost's height above ground, clamped to ±0.5.
            float lift = GhostLift(ghost);
            Lattice lattice = new Lattice { Step = PlantRules.Spacing(piece.gameObject) };
            Directions(out lattice.Forward, out lattice.Right);
            // Holding the alternate place button disables snapping for this pass. A successful
            // snap moves the ghost and may turn the lattice.
            bool snapped = Settings.SnapToPlants.Value && !alt &&
                           TrySnap(ghost, piece.gameObject, lift, ref lattice);

            // Neighbours are collected before anything is judged, since crowding reads them.
            CollectNeighbours(ghost.transform.position - Vector3.up * lift, piece.gameObject, lattice);
            RecheckMain(__instance, ghost, piece, snapped);
            // LayOut fails only while the pool is not ready. In that case nothing is cached and
            // _dirty stays set, so the next frame lays out again.
            if (LayOut(__instance, ghost, piece, lift, lattice))
            {
                _last = new Pass
                {
                    Known = true,
                    Piece = piece,
                    Raw = raw,
                    Turn = turn,
                    Angle = _gridAngle,
                    Alt = alt,
                    Version = Settings.Version,
                    Time = Time.time,
                    Placed = ghost.transform.position,
                    Lift = lift,
                    Lattice = lattice,
                    Snapped = snapped,
                    MainValid = PlayerAccess.Status(__instance) == Player.PlacementStatus.Valid
                };
                _dirty = false;
            }
        }

        // Nothing that decides the answer has changed, and it was reached moments ago.
        private static bool Reusable(Piece piece, Vector3 raw, Quaternion turn, bool alt)
        {
            return !_dirty && _last.Known && _last.Piece == piece &&
                   Time.time - _last.Time < Refresh &&
                   (raw - _last.Raw).sqrMagnitude < 0.000001f &&
                   turn == _last.Turn && _last.Angle == _gridAngle && _last.Alt == alt &&
                   _last.Version == Settings.Version;
        }

        // Each successful placement queues every valid extra copy.
        [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
        [HarmonyPostfix]
        private static void Placed(Player __instance, Piece piece, bool __result)
        {
            if (!__result || __instance != Player.m_localPlayer || !Active(__instance)) return;

            foreach (Extra extra in Extras)
            {
                if (extra.Ghost != null && extra.Ghost.activeSelf && extra.Valid)
                {
                    Jobs.Enqueue(new Job { Piece = piece, Position = extra.Position, Rotation = extra.Rotation });
                }
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.PlacePiece))]
        [HarmonyPostfix]
        private static void GameRandomised()
        {
            _counterReset = true;
            _dirty = true;
            _neighboursDirty = true;
        }

        [HarmonyPatch(typeof(Player), nameof(Player.SetupPlacementGhost))]
        [HarmonyPostfix]
        private static void GhostRebuilt()
        {
            _counterReset = true;
            _dirty = true;
            _neighboursDirty = true;
        }

        // ------------------------------------------------------------------ grid orientation

        // The grid turns with the game's own rotation counter.
        private static float _gridAngle;
        private static bool _angleSet;
        private static int _lastCounter;
        private static float _lastStep;

        /// <summary>
        /// On a reset, or when the degrees per step change, only the baseline is recorded.
        /// Otherwise the counter difference times the step is added. Example: at 22.5° per step, a
        /// counter going from 3 to 5 adds 45°.
        /// </summary>
        private static void TrackTurn(Player player)
        {
            if (!_angleSet && GameCamera.instance != null)
            {
                _gridAngle = 0f;
                _angleSet = true;
            }

            int turns = PlayerAccess.Rotation(player);
            float step = PlayerAccess.RotationDegrees(player);

            if (_counterReset || !Mathf.Approximately(step, _lastStep)) _counterReset = false;
            else if (turns != _lastCounter) _gridAngle += (turns - _lastCounter) * step;
            _lastCounter = turns;
            _lastStep = step;
        }

        private static Vector3 GridFacing()
        {
            return Quaternion.Euler(0f, _gridAngle, 0f) * Vector3.forward;
        }

        // Turns forward to whichever quarter lies closest to the grid's facing.
        private static void FaceGhost(ref Vector3 forward, ref Vector3 right)
        {
            Vector3 reference = GridFacing().normalized;
            Vector3 facing = forward;
            float best = float.MinValue;
            foreach (Vector3 axis in Axes(forward))
            {
                float along = Vector3.Dot(axis, reference);
                if (along > best)
                {
                    best = along;
                    facing = axis;
                }
            }
            forward = facing;
            right = Vector3.Cross(Vector3.up, forward);
        }

        /// <summary>
        /// In world-aligned mode the grid snaps to the world axis nearest its turn. Otherwise it
        /// follows the accumulated angle freely.
        /// </summary>
        private static void Directions(out Vector3 forward, out Vector3 right)
        {
            if (Settings.AlignToWorld.Value)
            {
                forward = Vector3.forward;
                right = Vector3.Cross(Vector3.up, forward);
                FaceGhost(ref forward, ref right);
                return;
            }
            forward = GridFacing();
            right = Vector3.Cross(Vector3.up, forward);
        }

        // ------------------------------------------------------------------ snap

        private static void RecheckMain(Player player, GameObject ghost, Piece piece, bool moved)
        {
            Player.PlacementStatus status = PlayerAccess.Status(player);
            Vector3 position = ghost.transform.position;

            // Only location-dependent failures are reset. Any other failure from the game stands
            // even after a snap.
            if (moved && IsPositional(status)) status = Player.PlacementStatus.Valid;
            if (status == Player.PlacementStatus.Valid && moved)
            {
                Vector3 ground; Heightmap heightmap;
                Ground(position, out ground, out heightmap);
                status = PlacementRules(piece, position, heightmap);
            }

            MainReason = "";
            // The plant rules can only turn a valid status into an invalid one, never the reverse.
            if (status == Player.PlacementStatus.Valid && Settings.PreventInvalidPlanting.Value)
            {
                Plant.Status reason = PlantRules.Check(piece.gameObject, position);
                if (reason != Plant.Status.Healthy)
                {
                    status = Player.PlacementStatus.Invalid;
                    MainReason = PlantRules.Reason(reason);
                }
                else if (PlantRules.Occupied(piece.gameObject, position) || Crowded(position))
                {
                    status = Player.PlacementStatus.Invalid;
                    MainReason = PlantRules.Reason(Plant.Status.NoSpace);
                }
            }

            PlayerAccess.Status(player) = status;
            ghost.GetComponent<Piece>()?.SetInvalidPlacementHeightlight(status != Player.PlacementStatus.Valid);
        }

        /// <summary>
        /// Statuses that depend only on where the piece stands, which makes them worth re-asking at
        /// a snapped spot.
        /// </summary>
        private static bool IsPositional(Player.PlacementStatus status)
        {
            return status == Player.PlacementStatus.NeedCultivated ||
                   status == Player.PlacementStatus.NeedDirt ||
                   status == Player.PlacementStatus.NoBuildZone ||
                   status == Player.PlacementStatus.PrivateZone ||
                   status == Player.PlacementStatus.WrongBiome;
        }

        /// <summary>
        /// The checks run in order and the first failure is returned. Ground with no heightmap
        /// fails ground-only pieces outright.
        /// </summary>
        private static Player.PlacementStatus PlacementRules(Piece piece, Vector3 position, Heightmap heightmap)
        {
            if (Location.IsInsideNoBuildLocation(position)) return Player.PlacementStatus.NoBuildZone;
            if (!PrivateArea.CheckAccess(position, 0f, false, false)) return Player.PlacementStatus.PrivateZone;
            if ((piece.m_groundOnly || piece.m_groundPiece) && heightmap == null) return Player.PlacementStatus.Invalid;
            if (piece.m_cultivatedGroundOnly && (heightmap == null || !heightmap.IsCultivated(position)))
            {
                return Player.PlacementStatus.NeedCultivated;
            }
            if (piece.m_vegetationGroundOnly)
            {
                bool bare = heightmap == null;
                if (!bare)
                {
                    Heightmap.Biome biome = heightmap.GetBiome(position, 0.02f, false);
                    float mask = heightmap.GetVegetationMask(position);
                    // Ash Lands counts as bare above a vegetation mask of 0.1; other biomes count
                    // as bare below 0.25.
                    bare = biome == Heightmap.Biome.AshLands ? mask > 0.1f : mask < 0.25f;
                }
                if (bare) return Player.PlacementStatus.NeedDirt;
            }
            // Biomes are flags, so the piece is allowed if the spot's biome shares any flag with
            // its allowed set.
            if (piece.m_onlyInBiome != Heightmap.Biome.None && (Heightmap.FindBiome(position) & piece.m_onlyInBiome) == Heightmap.Biome.None)
            {
                return Player.PlacementStatus.WrongBiome;
            }
            return Player.PlacementStatus.Valid;
        }

        /// <summary>
        /// Searches within 2.5 steps plus 1 m, and gives up if the nearest live plant is more than
        /// twice the larger spacing away. Example: step 1 gives a search radius of 3.5 m and a
        /// cutoff of 2 m. On success the ghost moves and the lattice is replaced; on any failure
        /// both are left untouched.
        /// </summary>
        private static bool TrySnap(GameObject ghost, GameObject piece, float lift, ref Lattice lattice)
        {
            Lattice resolved = lattice;
            float step = resolved.Step;
            Vector3 point = ghost.transform.position;
            List<Transform> around = PlantsAround(point, step * 2.5f + 1f);
            if (around.Count == 0) return false;

            Transform nearest = null;
            float nearestFlat = float.MaxValue;
            foreach (Transform candidate in around)
            {
                float distance = FlatDistance(candidate.position, point);
                if (distance < nearestFlat)
                {
                    nearestFlat = distance;
                    nearest = candidate;
                }
            }

            GameObject source = Prefab(nearest.gameObject);
            // The same species keeps its own step. A different species uses the spacing PlantRules
            // gives for the pair.
            bool same = Utils.GetPrefabName(nearest.gameObject) == piece.name;
            float spacing = same ? step : PlantRules.Spacing(piece, source);
            if (nearestFlat > Mathf.Max(step, spacing) * 2f) return false;

            // If the anchor already has a row neighbour, the lattice lines up with that row before
            // any facing is chosen.
            if (BedAxis(nearest, Mathf.Max(step, spacing), out Vector3 row))
            {
                resolved.Forward = row;
                resolved.Right = Vector3.Cross(Vector3.up, row);
            }

            Vector3 offset = point - nearest.position;
            offset.y = 0f;
            Vector3 snapped;
            // Tries the 3×3 cells around the rounded lattice coordinates, skipping the anchor's
            // own cell, and keeps the one nearest the ghost. Example: with step 1, along 2.3 and
            // side -0.4, cells f 1..3 and s -1..1 are tried and (2, 0) is chosen.
            if (same)
            {
                FaceGhost(ref resolved.Forward, ref resolved.Right);
                float along = Vector3.Dot(offset, resolved.Forward) / step;
                float side = Vector3.Dot(offset, resolved.Right) / step;
                snapped = nearest.position;
                float bestDistance = float.MaxValue;
                for (int f = Mathf.RoundToInt(along) - 1; f <= Mathf.RoundToInt(along) + 1; f++)
                {
                    for (int s = Mathf.RoundToInt(side) - 1; s <= Mathf.RoundToInt(side) + 1; s++)
                    {
                        if (s == 0 && f == 0) continue;
                        Vector3 candidate = nearest.position + resolved.Offset(f, s);
                        float distance = FlatDistance(candidate, point);
                        if (distance < bestDistance)
                        {
                            bestDistance = distance;
                            snapped = candidate;
                        }
                    }
                }
            }
            else
            {
                // For a different species, the copy goes one spacing from the anchor along
                // whichever quarter axis points most towards the ghost. A ghost sitting on the
                // anchor uses forward.
                Vector3 direction = offset.sqrMagnitude > 0.0001f ? offset.normalized : resolved.Forward;
                Vector3 forward = resolved.Forward;
                float best = float.MinValue;
                foreach (Vector3 axis in Axes(resolved.Forward))
                {
                    float along = Vector3.Dot(axis, direction);
                    if (along > best)
                    {
                        best = along;
                        forward = axis;
                    }
                }
                resolved.Forward = forward;
                resolved.Right = Vector3.Cross(Vector3.up, forward);
                snapped = nearest.position + forward * spacing;
            }

            // Rejects a snap that would carry the ghost more than 1.5 times the larger spacing.
            if (FlatDistance(snapped, point) > Mathf.Max(step, spacing) * 1.5f) return false;

            Vector3 ground;
            Heightmap _;
            if (!Ground(snapped, out ground, out _)) return false;
            ghost.transform.position = ground + Vector3.up * lift;
            lattice = resolved;
            return true;
        }

        // The row through an anchor runs towards its nearest planted neighbour.
        private static bool BedAxis(Transform anchor, float reach, out Vector3 row)
        {
            row = Vector3.zero;
            float nearest = float.MaxValue;
            foreach (Transform other in PlantsAround(anchor.position, reach * 1.6f))
            {
                Vector3 between = other.position - anchor.position;
                between.y = 0f;
                float distance = between.magnitude;
                if (other != anchor && distance > 0.1f && distance < nearest)
                {
                    nearest = distance;
                    row = between / distance;
                }
            }
            return nearest < float.MaxValue;
        }

        /// <summary>
        /// Forward turned by 0°, 90°, 180° and 270° about the vertical.
        /// </summary>
        private static IEnumerable<Vector3> Axes(Vector3 forward)
        {
            for (int quarter = 0; quarter < 4; quarter++)
            {
                yield return Quaternion.Euler(0f, quarter * 90f, 0f) * forward;
            }
        }

        // Spacing lives on the prefab, not on the live copy.
        private static GameObject Prefab(GameObject instance)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(instance)) : null;
            return prefab != null ? prefab : instance;
        }

        /// <summary>
        /// Shared by every PlantsAround call; each call clears and refills the list, so a caller
        /// must finish with it before the next call.
        /// </summary>
        private static readonly List<Transform> Around = new List<Transform>();
        private static readonly HashSet<int> AroundSeen = new HashSet<int>();
        private static Collider[] _aroundHits = new Collider[512];

        /// <summary>
        /// Includes trigger colliders. A full buffer may mean hits were dropped, so the buffer is
        /// doubled and the query repeated until it comes back short of full.
        /// </summary>
        private static List<Transform> PlantsAround(Vector3 centre, float radius)
        {
            Around.Clear();
            AroundSeen.Clear();
            int ghostLayer = LayerMask.NameToLayer("ghost");

            int count = Physics.OverlapSphereNonAlloc(centre, radius, _aroundHits, ~0, QueryTriggerInteraction.Collide);
            while (count == _aroundHits.Length)
            {
                _aroundHits = new Collider[_aroundHits.Length * 2];
                count = Physics.OverlapSphereNonAlloc(centre, radius, _aroundHits, ~0, QueryTriggerInteraction.Collide);
            }

            for (int i = 0; i < count; i++)
            {
                Collider collider = _aroundHits[i];
                // Ghost-layer colliders, including this grid's own copies, are not plants.
                if (collider.gameObject.layer == ghostLayer) continue;
                Component plant = collider.GetComponentInParent<Plant>();
                if (plant == null) plant = collider.GetComponentInParent<Pickable>();
                if (plant == null) continue;
                // A plant with several colliders is kept once.
                if (!AroundSeen.Add(plant.gameObject.GetInstanceID())) continue;
                // Pickables only count while Harvest reports them growing.
                if (plant is Pickable pickable && !Harvest.IsGrowing(pickable)) continue;
                ZNetView view = plant.GetComponent<ZNetView>();
                if (view != null && view.IsValid()) Around.Add(plant.transform);
            }
            return Around;
        }

        // ------------------------------------------------------------------ the lattice

        private static bool LayOut(Player player, GameObject ghost, Piece piece, float lift, Lattice lattice)
        {
            int rows, columns;
            GridSize(out rows, out columns);
            int needed = rows * columns - 1;
            PlannedCount = rows * columns;
            // _payingCount starts with the main ghost and counts every copy that passes the rules,
            // paid or not.
            _payingCount = PlayerAccess.Status(player) == Player.PlacementStatus.Valid ? 1 : 0;
            if (needed <= 0)
            {
                HideExtras();
                return true;
            }
            if (!PoolReady(ghost, needed))
            {
                HideExtras();
                return false;
            }

            int affordable = Affordable(player, piece, rows * columns);
            int paid = _payingCount;
            Vector3 origin = ghost.transform.position - Vector3.up * lift;
            Quaternion rotation = ghost.transform.rotation;
            int index = 0;
            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < columns; c++)
                {
                    if (r == 0 && c == 0) continue;
                    Extra extra = Extras[index];
                    Vector3 ground;
                    Heightmap heightmap;
                    // The copy is hidden when no ground lies under its cell.
                    bool hit = Ground(origin + lattice.Offset(r, c), out ground, out heightmap);
                    extra.Position = ground + Vector3.up * lift;
                    extra.Rotation = piece.m_randomInitBuildRotation ? Quaternion.Euler(0f, extra.Yaw, 0f) : rotation;
                    extra.Valid = hit && PlacementRules(piece, ground, heightmap) == Player.PlacementStatus.Valid;
                    if (extra.Valid && Settings.PreventInvalidPlanting.Value)
                    {
                        extra.Valid = PlantRules.Check(piece.gameObject, ground) == Plant.Status.Healthy &&
                                      !PlantRules.Occupied(piece.gameObject, ground) && !Crowded(ground);
                    }
                    if (extra.Valid)
                    {
                        _payingCount++;
                        extra.Valid = paid < affordable;
                        if (extra.Valid) paid++;
                    }
                    extra.Ghost.SetActive(hit);
                    extra.Ghost.transform.SetPositionAndRotation(extra.Position, extra.Rotation);
                    extra.Ghost.GetComponent<Piece>()?.SetInvalidPlacementHeightlight(!extra.Valid);
                    Extras[index] = extra;
                    index++;
                }
            }

            // Copies left over from a larger grid are hidden, not destroyed.
            for (int i = index; i < Extras.Count; i++)
            {
                if (Extras[i].Ghost != null) Extras[i].Ghost.SetActive(false);
            }
            return true;
        }

        private struct Neighbour
        {
            public Vector3 Position;
            public float Spacing;
        }

        private static readonly List<Neighbour> Neighbours = new List<Neighbour>();
        private static Collider[] _neighbourHits = new Collider[2048];
        private static readonly HashSet<int> NeighbourSeen = new HashSet<int>();
        private static readonly Dictionary<int, float> NeighbourSpacing = new Dictionary<int, float>();
        private static int _neighboursVersion = -1;
        private static bool _neighboursDirty = true;

        /// <summary>
        /// Collects planted neighbours around the whole lattice for Crowded, or clears them when
        /// grow-space checks are off. Example: rows 3, columns 4, step 1, Forward +Z, Right +X
        /// gives a diagonal of (3.5,0,2), a centre 1.75 m along X and 1 m along Z from the origin,
        /// and a radius of about 2.02 + 1 + 8 = 11.02 m.
        /// </summary>
        private static void CollectNeighbours(Vector3 origin, GameObject piece, Lattice lattice)
        {
            if (!Settings.PreventInvalidPlanting.Value || !Settings.NeedGrowSpace.Value)
            {
                Neighbours.Clear();
                _neighboursDirty = true;
                return;
            }

            int rows, columns;
            GridSize(out rows, out columns);
            Vector3 diagonal = lattice.Offset(rows - 1, columns - 1) + lattice.Right * (lattice.Step * 0.5f);
            Vector3 centre = origin + diagonal * 0.5f;
            float radius = diagonal.magnitude * 0.5f + lattice.Step + 8f;

            // The last collection is kept if it is under a second old, for the same piece and
            // settings, and the new sphere fits wholly inside the stored one.
            if (!_neighboursDirty && _neighboursPiece == piece && _neighboursVersion == Settings.Version &&
                Time.time - _neighboursTime < 1f && Vector3.Distance(centre, _neighboursCentre) + radius <= _neighboursRadius)
            {
                return;
            }

            Neighbours.Clear();
            NeighbourSeen.Clear();
            NeighbourSpacing.Clear();
            // The stored sphere is widened by the margin so small moves still fit inside it.
            radius += NeighbourMargin;
            _neighboursCentre = centre;
            _neighboursRadius = radius;
            _neighboursPiece = piece;
            _neighboursVersion = Settings.Version;
            _neighboursTime = Time.time;
            _neighboursDirty = false;
            int ghostLayer = LayerMask.NameToLayer("ghost");
            int count = Physics.OverlapSphereNonAlloc(centre, radius, _neighbourHits, ~0, QueryTriggerInteraction.Collide);
            while (count == _neighbourHits.Length)
            {
                _neighbourHits = new Collider[_neighbourHits.Length * 2];
                count = Physics.OverlapSphereNonAlloc(centre, radius, _neighbourHits, ~0, QueryTriggerInteraction.Collide);
            }

            for (int i = 0; i < count; i++)
            {
                Collider collider = _neighbourHits[i];
                if (collider == null || collider.gameObject.layer == ghostLayer) continue;
                Plant plant = collider.GetComponentInParent<Plant>();
                if (plant == null) continue;
                if (!NeighbourSeen.Add(plant.gameObject.GetInstanceID())) continue;
                ZNetView view = plant.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) continue;
                GameObject prefab = Prefab(plant.gameObject);
                int key = prefab.GetInstanceID();
                // Spacing is worked out once per prefab for each collection.
                if (!NeighbourSpacing.TryGetValue(key, out float spacing))
                {
                    spacing = PlantRules.Spacing(piece, prefab);
                    NeighbourSpacing[key] = spacing;
                }
                Neighbours.Add(new Neighbour { Position = plant.transform.position, Spacing = spacing });
            }
        }

        /// <summary>
        /// Uses horizontal distance only, so height differences never separate two plants.
        /// </summary>
        private static bool Crowded(Vector3 position)
        {
            foreach (Neighbour neighbour in Neighbours)
            {
                // A hair under, for the exact corner.
                if (FlatDistance(position, neighbour.Position) < neighbour.Spacing - 0.01f) return true;
            }
            return false;
        }

        /// <summary>
        /// Trims rows first, then columns, until the grid fits the maximum, never going below 1×1.
        /// Example: 10×10 with a maximum of 30 becomes 3×10.
        /// </summary>
        private static void GridSize(out int rows, out int columns)
        {
            rows = Settings.Rows.Value;
            columns = Settings.Columns.Value;
            int max = Settings.MaxPlantsPerClick.Value;
            while (rows * columns > max && rows > 1) rows--;
            while (rows * columns > max && columns > 1) columns--;
        }

        private static Vector3 _neighboursCentre;
        private static float _neighboursRadius;
        private static GameObject _neighboursPiece;
        private static float _neighboursTime;
        private const float NeighbourMargin = 2f;
        /// <summary>
        /// _askedPiece, _askedWanted, _askedInventory, _askedTime and _askedResult cache the last
        /// search in Affordable.
        /// </summary>
        private static Piece _askedPiece;
        private static int _askedWanted;

        private static bool _counterReset = true;

        /// <summary>
        /// Number of copies the cost panel bills for; the main ghost counts when valid.
        /// </summary>
        private static int _payingCount;
        private static int _askedInventory;
        private static float _askedTime;
        private static int _askedResult;

        // How many pieces the player can pay for, up to the number wanted.
        private static int Affordable(Player player, Piece piece, int wanted)
        {
            if (player.NoCostCheat() || ZoneSystem.instance == null || ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey()))
            {
                return int.MaxValue;
            }

            Inventory inventory = player.GetInventory();
            int floor = int.MaxValue;
            foreach (Piece.Requirement requirement in piece.m_resources)
            {
                if (requirement.m_resItem == null || requirement.m_amount <= 0) continue;
                int have = inventory.CountItems(requirement.m_resItem.m_itemData.m_shared.m_name, -1, true);
                floor = Mathf.Min(floor, have / requirement.m_amount);
            }
            if (floor >= wanted) return floor;

            // A search answer is reused only while the piece, the wanted count and the floor are
            // unchanged and it is less than Refresh old.
            if (piece == _askedPiece && wanted == _askedWanted && floor == _askedInventory && Time.time - _askedTime < Refresh)
            {
                return _askedResult;
            }

            // Binary search for the largest count between floor and wanted that the game's
            // HaveRequirements accepts, with floor taken as the lowest answer. Example: floor 3
            // and wanted 9 probe 6 first, then move up or down from there.
            int low = floor;
            int high = wanted;
            while (low < high)
            {
                int middle = (low + high + 1) / 2;
                if (CanPayFor(player, piece, middle)) low = middle;
                else high = middle - 1;
            }

            _askedPiece = piece;
            _askedWanted = wanted;
            _askedInventory = floor;
            _askedTime = Time.time;
            _askedResult = low;
            return low;
        }

        /// <summary>
        /// Multiplies the amounts on the piece's own requirement array, asks the game, then
        /// restores them in finally so that an exception cannot leave inflated costs on the piece.
        /// </summary>
        private static bool CanPayFor(Player player, Piece piece, int pieces)
        {
            Piece.Requirement[] requirements = piece.m_resources;
            int[] amounts = new int[requirements.Length];
            for (int i = 0; i < requirements.Length; i++)
            {
                amounts[i] = requirements[i].m_amount;
            }
            try
            {
                for (int i = 0; i < requirements.Length; i++)
                {
                    requirements[i].m_amount = amounts[i] * pieces;
                }
                return player.HaveRequirements(piece, Player.RequirementMode.CanBuild);
            }
            finally
            {
                for (int i = 0; i < requirements.Length; i++)
                {
                    requirements[i].m_amount = amounts[i];
                }
            }
        }

        // The cost panel shows the bill for every copy that will be placed.
        [HarmonyPatch(typeof(Hud), nameof(Hud.SetupPieceInfo))]
        [HarmonyPostfix]
        private static void TotalCost(Hud __instance, Piece piece)
        {
            Player player = Player.m_localPlayer;
            if (piece == null || player == null || _payingCount <= 1 || !Active(player) || piece != PlayerAccess.SelectedPiece(player)) return;

            bool craft = piece.FreeBuildKey() == GlobalKeys.NoCraftCost;
            GameObject[] items = __instance.m_requirementItems;
            for (int i = 0; i < piece.m_resources.Length && i < items.Length; i++)
            {
                InventoryGui.SetupRequirement(items[i].transform, piece.m_resources[i], player, craft, 0, _payingCount);
            }
        }

        // ------------------------------------------------------------------ ground, bodies, copies

        // Asks the placement ray's own mask directly.
        private static RaycastHit[] _groundHits = new RaycastHit[32];
        /// <summary>
        /// _sourceId is the ghost the pool was cloned from, and _sourceFrame is the frame that
        /// ghost was first seen; copies wait until a later frame.
        /// </summary>
        private static int _sourceId;
        private static int _sourceFrame;
        private static GameObject _holder;

        /// <summary>
        /// A new ghost destroys the old pool and reports not ready. Cloning begins only on a later
        /// frame.
        /// </summary>
        private static bool PoolReady(GameObject ghost, int needed)
        {
            int id = ghost.GetInstanceID();
            if (id != _sourceId)
            {
                DestroyExtras();
                _sourceId = id;
                _sourceFrame = Time.frameCount;
                return false;
            }
            if (Time.frameCount <= _sourceFrame) return false;

            while (Extras.Count < needed)
            {
                // Cloned under the inactive holder, so the copy's components never wake before
                // they are stripped.
                GameObject copy = Object.Instantiate(ghost, Holder().transform, false);
                // Resets the name so it matches the ghost rather than carrying Unity's clone
                // suffix.
                copy.name = ghost.name;
                // Bodies and every behaviour except Piece are removed, leaving a copy that only
                // shows a shape and a highlight.
                foreach (Rigidbody body in copy.GetComponentsInChildren<Rigidbody>(true))
                {
                    Object.DestroyImmediate(body);
                }
                MonoBehaviour[] behaviours = copy.GetComponentsInChildren<MonoBehaviour>(true);
                for (int i = behaviours.Length - 1; i >= 0; i--)
                {
                    if (behaviours[i] != null && !(behaviours[i] is Piece))
                    {
                        Object.DestroyImmediate(behaviours[i]);
                    }
                }
                // Detached with its local transform kept; the copy stays active.
                copy.transform.SetParent(null, false);
                Extras.Add(new Extra { Ghost = copy, Yaw = Random.Range(0f, 360f) });
            }
            return true;
        }

        /// <summary>
        /// The holder is inactive and survives scene loads.
        /// </summary>
        private static GameObject Holder()
        {
            if (_holder == null)
            {
                _holder = new GameObject("LetsBuild_GhostCopies");
                _holder.SetActive(false);
                Object.DontDestroyOnLoad(_holder);
            }
            return _holder;
        }

        private static void HideExtras()
        {
            foreach (Extra extra in Extras)
            {
                if (extra.Ghost != null && extra.Ghost.activeSelf) extra.Ghost.SetActive(false);
            }
        }

        private static void DestroyExtras()
        {
            foreach (Extra extra in Extras)
            {
                if (extra.Ghost != null) Object.Destroy(extra.Ghost);
            }
            Extras.Clear();
        }

        /// <summary>
        /// Casts from 4 m above the point down 12 m, reaching 8 m below it, against the placement
        /// mask while ignoring triggers. Colliders with a rigidbody and colliders belonging to
        /// plants or pickables are skipped. The highest remaining hit wins, along with the
        /// heightmap on its collider.
        /// </summary>
        private static bool Ground(Vector3 point, out Vector3 ground, out Heightmap heightmap)
        {
            ground = point;
            heightmap = null;
            if (_placeMask == 0) return false;

            int count = Physics.RaycastNonAlloc(point + Vector3.up * 4f, Vector3.down, _groundHits, 12f, _placeMask, QueryTriggerInteraction.Ignore);
            // A full hit buffer may have dropped hits, so it is doubled and the cast repeated.
            while (count == _groundHits.Length)
            {
                _groundHits = new RaycastHit[_groundHits.Length * 2];
                count = Physics.RaycastNonAlloc(point + Vector3.up * 4f, Vector3.down, _groundHits, 12f, _placeMask, QueryTriggerInteraction.Ignore);
            }

            float highest = float.MinValue;
            bool found = false;
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = _groundHits[i];
                Collider collider = hit.collider;
                if (collider == null || collider.attachedRigidbody != null ||
                    collider.GetComponentInParent<Plant>() != null ||
                    collider.GetComponentInParent<Pickable>() != null ||
                    hit.point.y <= highest) continue;
                highest = hit.point.y;
                ground = hit.point;
                heightmap = collider.GetComponent<Heightmap>();
                found = true;
            }
            return found;
        }

        /// <summary>
        /// Example: a ghost 0.8 m above the ground gives a lift of 0.5. With no ground found the
        /// lift is 0.
        /// </summary>
        private static float GhostLift(GameObject ghost)
        {
            Vector3 ground;
            Heightmap heightmap;
            if (!Ground(ghost.transform.position, out ground, out heightmap)) return 0f;
            return Mathf.Clamp(ghost.transform.position.y - ground.y, -0.5f, 0.5f);
        }

        private static bool AltHeld()
        {
            return ZInput.GetButton("AltPlace") || ZInput.GetButton("JoyAltPlace");
        }

        /// <summary>
        /// Distance in the horizontal plane; height is ignored.
        /// </summary>
        private static float FlatDistance(Vector3 a, Vector3 b)
        {
            return new Vector2(a.x - b.x, a.z - b.z).magnitude;
        }
    }
}
