/*
 * Runs the game's repair on the pieces around the one the hammer repairs, using Harmony patches
 * applied at runtime by Patch. The StartRepair prefix sets a flag, the NoStationNeeded prefix
 * reads it while Player.Repair runs, and the EndRepair finalizer clears it. The RepairAround
 * postfix gathers damaged pieces in a sphere around the hovered piece and sorts them nearest
 * first. It then repairs each one the player has building rights for, charging per piece when
 * costs are on.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace LetsBuild
{
    // Fixing with the hammer, and not only the piece that is selected.
    //
    // Repairing a piece with the hammer also repairs the damaged pieces around
    // it, nearest first, within Settings.RepairRadius. The work is the game's own
    // (WearNTear.Repair). With Settings.RepairCosts on, each piece is paid for as
    // a single repair is: stamina and eitr, and the tool's durability when it
    // wears.
    internal static class AreaRepair
    {
        /// <summary>
        /// Looked up once; RepairAround invokes it, so Patch patches nothing when it is null.
        /// </summary>
        private static readonly MethodInfo HoveringPiece = AccessTools.Method(typeof(Player), "GetHoveringPiece");

        // While the local player repairs with the hammer, CheckCanRemovePiece
        // answers yes, so no crafting station is needed for it.
        private static int _mask; // what counts as a piece around the one hit
        private static bool _repairing;

        public static void Patch(Harmony harmony)
        {
            MethodInfo repair = AccessTools.Method(typeof(Player), "Repair",
                new[] { typeof(ItemDrop.ItemData), typeof(Piece) });
            MethodInfo canRemove = AccessTools.Method(typeof(Player), "CheckCanRemovePiece");
            // Without Repair or GetHoveringPiece nothing is patched; a missing CheckCanRemovePiece
            // only drops the station patch below.
            if (repair == null || HoveringPiece == null)
            {
                Log.Warning(
                    "Area repair is not available: the game has no Player.Repair or GetHoveringPiece as expected.");
                return;
            }

            // The finalizer runs even when Repair throws, so the flag is never left set for later
            // checks.
            harmony.Patch(repair,
                new HarmonyMethod(typeof(AreaRepair), nameof(StartRepair)),
                postfix: new HarmonyMethod(typeof(AreaRepair), nameof(RepairAround)),
                finalizer: new HarmonyMethod(typeof(AreaRepair), nameof(EndRepair)));

            if (canRemove != null)
            {
                harmony.Patch(canRemove,
                    new HarmonyMethod(typeof(AreaRepair), nameof(NoStationNeeded)));
            }
            else
            {
                Log.Warning(
                    "Repairing still needs a crafting station: the game has no CheckCanRemovePiece as expected.");
            }
        }

        private static void StartRepair(Player __instance)
        {
            _repairing = Settings.AreaRepair.Value && ReferenceEquals(__instance, Player.m_localPlayer) &&
                         PrecisionBuild.HoldsHammer(__instance);
        }

        private static void EndRepair()
        {
            _repairing = false;
        }

        /// <summary>
        /// Returning false skips the original CheckCanRemovePiece, and the caller gets __result as
        /// true.
        /// </summary>
        private static bool NoStationNeeded(ref bool __result)
        {
            if (!_repairing)
            {
                return true;
            }

            __result = true;
            return false;
        }

        // Runs after Player.Repair has fixed the piece under the cursor.
        private static void RepairAround(Player __instance, ItemDrop.ItemData toolItem)
        {
            if (!Settings.AreaRepair.Value || !ReferenceEquals(__instance, Player.m_localPlayer) ||
                toolItem == null || !__instance.InPlaceMode() || !PrecisionBuild.HoldsHammer(__instance))
            {
                return;
            }

            Piece hovering = HoveringPiece.Invoke(__instance, null) as Piece;
            if (hovering == null)
            {
                return;
            }

            // Zero means the mask has not been built yet, so it is built on the first repair that
            // reaches here.
            if (_mask == 0)
            {
                _mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid",
                    "vehicle");
            }

            Vector3 center = hovering.transform.position;
            // Starts with the hovered piece, which the game has already repaired. A piece with
            // several colliders is also added only once.
            HashSet<int> seen = new HashSet<int> { hovering.gameObject.GetInstanceID() };
            List<(WearNTear wear, Piece piece, float distance)> damaged =
                new List<(WearNTear, Piece, float)>();
            foreach (Collider col in Physics.OverlapSphere(center, Settings.RepairRadius.Value, _mask))
            {
                WearNTear wear = col.GetComponentInParent<WearNTear>();
                if (wear == null || !seen.Add(wear.gameObject.GetInstanceID()))
                {
                    continue;
                }

                Piece piece = wear.GetComponent<Piece>();
                ZNetView netView = wear.GetComponent<ZNetView>();
                // Skips full-health pieces and pieces without a valid network view.
                if (piece == null || netView == null || !netView.IsValid() || wear.GetHealthPercentage() >= 1f)
                {
                    continue;
                }

                damaged.Add((wear, piece, Vector3.Distance(center, wear.transform.position)));
            }

            // Nearest first: with two damaged pieces at 2 m and 5 m and stamina for only one, the
            // one at 2 m is repaired.
            damaged.Sort((a, b) => a.distance.CompareTo(b.distance));

            bool cost = Settings.RepairCosts.Value;
            // Each cost is read once and charged again for every piece repaired.
            float stamina = PlayerAccess.GetBuildStamina(__instance);
            float attackEitr = toolItem.m_shared.m_attack.m_attackEitr;
            // With a durability drain of 1 and a durability rate of 2, each piece takes 2 from the
            // tool.
            float toolWear = toolItem.m_shared.m_useDurabilityDrain * Game.m_durabilityRate;
            int repaired = 0;
            foreach ((WearNTear wear, Piece _, float _) in damaged)
            {
                if (!PrivateArea.CheckAccess(wear.transform.position, 0f, false, false))
                {
                    continue; // building rights
                }

                if (cost)
                {
                    // Break rather than continue: once stamina, eitr or durability run short, no
                    // later piece can be paid for either.
                    if (!__instance.HaveStamina(stamina) || !__instance.HaveEitr(attackEitr))
                    {
                        break;
                    }

                    if (toolItem.m_shared.m_useDurability && toolItem.m_durability <= 0f)
                    {
                        break;
                    }
                }

                // A piece the game declines to repair is neither counted nor charged.
                if (!wear.Repair())
                {
                    continue;
                }

                repaired++;
                if (!cost)
                {
                    continue;
                }

                __instance.UseStamina(stamina);
                __instance.UseEitr(attackEitr);
                if (toolItem.m_shared.m_useDurability)
                {
                    // Clamped at zero; a worn tool then stops the loop at the next durability
                    // check.
                    toolItem.m_durability = Mathf.Max(0f, toolItem.m_durability - toolWear);
                }
            }

            if (repaired > 0)
            {
                // The count follows the localized token, e.g. five pieces gives the token then ":
                // 5".
                __instance.Message(MessageHud.MessageType.TopLeft, "$lb_repaired_around: " + repaired);
            }
        }
    }
}
