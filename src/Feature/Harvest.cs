using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace LetsBuild
{
    // Mass harvest: hold a key, and every ripe Pickable and Beehive in radius is taken along with
    // the one you picked. With Replant on Harvest, a crop is planted straight back where it grew,
    // paying the seed's resources as if you had stood there and placed it.
    //
    // The pairing of a harvested pickable with the piece that plants it comes from the
    // Cultivator's piece table: each Plant piece names its grown prefabs in m_grownPrefabs.
    [HarmonyPatch]
    internal static class Harvest
    {
        /// <summary>
        /// The ObjectDB instance SeedFor was last built from. A different instance makes SeedMap
        /// rebuild.
        /// </summary>
        private static ObjectDB _mappedFrom;
        /// <summary>
        /// Set only while Bulk runs, so the Interact calls Bulk makes do not fan out again. Replant
        /// still runs for each crop they pick.
        /// </summary>
        private static bool _bulk;              // recursion guard
        /// <summary>
        /// Looked up by reflection. If the method is not found this stays null, Honey reads 0, and
        /// hives are never bulk-harvested.
        /// </summary>
        private static readonly MethodInfo HoneyLevel
            = AccessTools.Method(typeof(Beehive), "GetHoneyLevel");
        private static readonly Dictionary<string, Piece> SeedFor = new Dictionary<string, Piece>();
        /// <summary>
        /// ConditionalWeakTable values must be reference types, so these two sentinels stand for
        /// true and false.
        /// </summary>
        private static readonly object Yes = new object(), No = new object();
        /// <summary>
        /// Keyed weakly, so a cached answer never keeps a destroyed Pickable alive.
        /// </summary>
        private static readonly ConditionalWeakTable<Pickable, object> Growing
            = new ConditionalWeakTable<Pickable, object>();

        public static void Tick(Player player)
        {
            if (player == null || !Keys.Down(Settings.ReplantKey) || !Keys.GameHasInput(player))
            {
                return;
            }

            // Each press of the key flips the setting; there is no separate on and off key.
            Settings.ReplantOnHarvest.Value = !Settings.ReplantOnHarvest.Value;
            player.Message(MessageHud.MessageType.TopLeft,
                "$lb_replant: " + Texts.OnOff(Settings.ReplantOnHarvest.Value));
        }

        // Captured in the prefix -- after the pick the Pickable still exists but the replant
        // decision belongs to the state we started from.
        [HarmonyPatch(typeof(Pickable), nameof(Pickable.Interact))]
        [HarmonyPrefix]
        private static void BeforePick(Pickable __instance, out bool __state)
        {
            __state = Ripe(__instance);
        }

        [HarmonyPatch(typeof(Pickable), nameof(Pickable.Interact))]
        [HarmonyPostfix]
        private static void AfterPick(Pickable __instance, Humanoid character, bool repeat, bool __state)
        {
            // A pick that found nothing ripe does nothing further, and neither does one made by
            // another character.
            if (!__state || !(character is Player player) || player != Player.m_localPlayer)
            {
                return;
            }

            if (Settings.ReplantOnHarvest.Value)
            {
                // This runs before the area pass, so the crop you picked is replanted even when
                // Bulk bails out.
                Replant(player, __instance);
            }

            // "repeat" is the hold-to-interact path, so only the single press fans out across
            // the area.
            if (!repeat && !_bulk)
            {
                Vector3 at = __instance.transform.position;
                string kind = Utils.GetPrefabName(__instance.gameObject);
                Bulk(player, at, kind);
            }
        }

        [HarmonyPatch(typeof(Beehive), nameof(Beehive.Interact))]
        [HarmonyPrefix]
        private static void BeforeHive(Beehive __instance, out bool __state)
        {
            // Sampled before Interact, which is what empties the hive.
            __state = Honey(__instance) > 0;
        }

        [HarmonyPatch(typeof(Beehive), nameof(Beehive.Interact))]
        [HarmonyPostfix]
        private static void AfterHive(Beehive __instance, Humanoid character, bool repeat, bool __state)
        {
            if (!__state || repeat || _bulk || !(character is Player player) || player != Player.m_localPlayer)
            {
                return;
            }

            Bulk(player, __instance.transform.position, Utils.GetPrefabName(__instance.gameObject));
        }

        // ----- What can be taken again -----

        // Ripe: not picked, and enabled.
        private static bool Ripe(Pickable pickable)
            => pickable != null && !pickable.GetPicked() && pickable.GetEnabled == 1;

        /// <summary>
        /// The reflected result is unboxed straight to int.
        /// </summary>
        private static int Honey(Beehive hive)
            => HoneyLevel != null ? (int)HoneyLevel.Invoke(hive, null) : 0;

        /// <summary>Second pass over the area: harvest every other ripe Pickable/Beehive within
        /// radius, using the same ripeness and harvestability tests; respects the
        /// same-kind-only setting.</summary>
        private static void Bulk(Player player, Vector3 centre, string kind)
        {
            // Both the setting and a held modifier are needed; either one alone leaves the pick
            // single.
            if (!Settings.BulkHarvest.Value || !Keys.Held(Settings.BulkHarvestModifier))
            {
                return;
            }

            bool sameOnly = Settings.HarvestSameKindOnly.Value;
            // Shared by pickables and hives, keyed by GameObject instance id, so an object reached
            // through several colliders is handled once.
            HashSet<int> seen = new HashSet<int>();
            int done = 0;
            // Reset in finally so that an exception from an Interact cannot leave every later pick
            // unable to fan out.
            _bulk = true;
            try
            {
                // Collide includes trigger colliders, and AllLayers takes every layer.
                foreach (Collider c in Physics.OverlapSphere(centre, Settings.HarvestRadius.Value,
                    Physics.AllLayers, QueryTriggerInteraction.Collide))
                {
                    Pickable pickable = c.GetComponentInParent<Pickable>();
                    if (pickable != null)
                    {
                        if (!seen.Add(pickable.gameObject.GetInstanceID()))
                        {
                            continue; // a bush may have more than one collider
                        }

                        if (!Ripe(pickable) || !Harvestable(pickable))
                        {
                            continue;
                        }

                        if (sameOnly && Utils.GetPrefabName(pickable.gameObject) != kind)
                        {
                            continue;
                        }

                        pickable.Interact(player, false, false);
                        done++;
                        // A collider whose parents hold a Pickable is never tested for a Beehive.
                        continue;
                    }

                    Beehive hive = c.GetComponentInParent<Beehive>();
                    // seen.Add comes before the honey test, so an empty hive is still marked and
                    // is not tested again through its other colliders.
                    if (hive != null && seen.Add(hive.gameObject.GetInstanceID()) && Honey(hive) > 0
                        && (!sameOnly || Utils.GetPrefabName(hive.gameObject) == kind))
                    {
                        hive.Interact(player, false, false);
                        done++;
                    }
                }
            }
            finally
            {
                _bulk = false;
            }

            if (done > 0)
            {
                Log.Info("Bulk harvest picked " + done + " more.");
            }
        }

        // ----- Growing or wild -----

        // A pickable counts if it grew from a Cultivator crop, is a known wild plant, or is
        // marked harvestable.
        private static bool Harvestable(Pickable pickable) => IsGrowing(pickable) || pickable.m_harvestable;

        /// <summary>Whether this pickable came out of a Cultivator crop or out of the wild.</summary>
        public static bool IsGrowing(Pickable pickable)
        {
            if (Growing.TryGetValue(pickable, out object cached))
            {
                return cached == Yes;
            }
            // Not cached until the object database exists: caching an answer made without it
            // would make everything unharvestable.
            string prefab = Utils.GetPrefabName(pickable.gameObject);
            // With no ObjectDB the seed map is empty, so only wild plants count.
            bool growing = SeedMap().ContainsKey(prefab) || Plantables.IsWildPlant(prefab);
            if (ObjectDB.instance != null)
            {
                Growing.Add(pickable, growing ? Yes : No);
            }

            return growing;
        }

        // ----- Replanting -----

        private static void Replant(Player player, Pickable pickable)
        {
            string product = Utils.GetPrefabName(pickable.gameObject);
            if (!SeedMap().TryGetValue(product, out Piece piece) || piece == null)
            {
                return; // a wild bush has no seed
            }

            Vector3 where = pickable.transform.position;
            // Two gates, as for a piece: a no-build location, and the ward.
            if (Location.IsInsideNoBuildLocation(where) || !PrivateArea.CheckAccess(where, 0f, false, false))
            {
                return;
            }

            bool free = player.NoCostCheat();
            if (!free && !player.HaveRequirements(piece, Player.RequirementMode.CanBuild))
            {
                // (kept)
                return; // cannot afford the seed: the spot stays empty, the harvest still happens
            }

            // Under the piece's free-build global key nothing is consumed, but the requirement
            // check above still applies.
            bool freeBuild = ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey());
            // The non-short-circuit | always runs ItemCheated. The bypass flag clears the cheated
            // mark whatever the other terms are.
            bool itemCheated = (player.GetInventory().ItemCheated(piece.m_resources, -1, true) | free)
                && !PlayerProfile.s_bypassCheatChecks;
            if (!free && !freeBuild)
            {
                player.ConsumeResources(piece.m_resources, 0, -1);
            }

            // A random yaw from 0 to 360 degrees, so replanted rows do not all face one way.
            Quaternion rot = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
            player.PlacePiece(piece, where, rot, false, itemCheated);
        }

        // ----- Building the product -> seed map -----

        private static Dictionary<string, Piece> SeedMap()
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null || db == _mappedFrom)
            {
                return SeedFor;
            }
            SeedFor.Clear();
            // Recorded before the table lookup, so a missing Cultivator logs its warning once per
            // ObjectDB and not on every pick.
            _mappedFrom = db;

            // The Cultivator piece table: each Plant piece maps its grown pickables back to it.
            GameObject cultivator = db.GetItemPrefab("Cultivator");
            PieceTable table = cultivator != null
                ? cultivator.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces : null;
            if (table == null)
            {
                Log.Warning("Cultivator piece table not found; replanting is unavailable.");
                return SeedFor;
            }

            foreach (GameObject pieceGo in table.m_pieces)
            {
                Plant plant = pieceGo != null ? pieceGo.GetComponent<Plant>() : null;
                Piece piece = pieceGo != null ? pieceGo.GetComponent<Piece>() : null;
                if (plant == null || piece == null)
                {
                    continue;
                }
                foreach (GameObject grown in plant.m_grownPrefabs)
                {
                    // If two Plant pieces grow the same prefab, the first in table order keeps it.
                    if (grown != null && grown.GetComponent<Pickable>() != null
                        && !SeedFor.ContainsKey(grown.name))
                    {
                        // Keyed by prefab asset name, to match Utils.GetPrefabName on live
                        // instances.
                        SeedFor[grown.name] = piece;
                    }
                }
            }

            return SeedFor;
        }
    }
}
