/*
 * Speeds up plant growth in two ways and shows the result when a plant or bush is looked at. Rain
 * growth is a postfix on the time since planting: it finds the distinct biome areas around the
 * plant once and replays each environment period's weather choice, caching the result per area and
 * period. It adds the wet seconds, times the speed minus one, unless a roof is found overhead. Bee
 * growth is a postfix on the grow time that divides it when a tracked hive in range is working.
 * GrowthInfo reads both through SecondsLeft, RainingOn and BeesAt to word the hover text.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace LetsBuild
{
    /// <summary>
    /// Faster growth for plants standing outside in wet weather, and for plants
    /// within reach of a beehive whose bees are working.
    ///
    /// The weather a plant has lived through is worked out per environment period
    /// from the biome sectors around it, the same way Valheim picks its weather.
    /// </summary>
    [HarmonyPatch]
    internal static class Growth
    {
        /// <summary>
        /// Seconds between roof checks of a plant and between checks of a hive.
        /// </summary>
        private const float Recheck = 10f;

        /// <summary>
        /// The most weather periods remembered before the cache is cleared.
        /// </summary>
        private const int MaxPeriods = 4096;

        /// <summary>
        /// The most weather periods forecast for a seed that is not ready yet.
        /// </summary>
        private const int MaxForecast = 1000;

        /// <summary>
        /// The layers that count as a roof over a plant.
        /// </summary>
        private static int _roofMask;

        /// <summary>
        /// The radius of the outer ring of biome samples around a plant, in metres.
        /// </summary>
        private const float RainReach = 16f;

        // ---------- caches ----------

        /// <summary>
        /// The environment manager the weather cache belongs to.
        /// </summary>
        private static EnvMan _weatherOf;

        /// <summary>
        /// Whether the forced environment is wet.
        /// </summary>
        private static bool _forcedWet;

        /// <summary>
        /// Bumped each time the forced environment changes.
        /// </summary>
        private static int _forcedVersion;

        /// <summary>
        /// Bumped each time a hive is built or found gone.
        /// </summary>
        private static int _hiveVersion;

        /// <summary>
        /// BetrValheim's bee box members, found by reflection.
        /// </summary>
        private static MethodInfo _boxGroup;
        /// <summary>
        /// Called with no instance and the group object as its only argument; its int result must
        /// be above zero for the box to count as working.
        /// </summary>
        private static MethodInfo _boxQueens;
        /// <summary>
        /// Called on the box with no arguments; it must also return true for the box to count as
        /// working.
        /// </summary>
        private static MethodInfo _boxWarm;

        /// <summary>
        /// Whether a failed question to a bee box was already logged.
        /// </summary>
        private static bool _toldBoxFailed;

        /// <summary>
        /// Per-plant state, keyed weakly so an entry goes away with its plant; GetOrCreateValue
        /// builds a fresh Spot through the class's parameterless constructor.
        /// </summary>
        private static readonly ConditionalWeakTable<Plant, Spot> Spots =
            new ConditionalWeakTable<Plant, Spot>();

        /// <summary>
        /// Wetness already worked out for a sector, edge bits and period index, so each period's
        /// weather choice is replayed only once per area.
        /// </summary>
        private static readonly Dictionary<Period, bool> Weather = new Dictionary<Period, bool>();

        /// <summary>
        /// The forced environment name last read; ReadForced turns null into an empty name, and
        /// Wet(spot) treats only a non-empty name as a forced environment.
        /// </summary>
        private static string _forcedName = "";

        /// <summary>
        /// Every hive and bee box seen at Awake; destroyed ones stay listed until FindHives prunes
        /// them.
        /// </summary>
        private static readonly List<Component> Hives = new List<Component>();

        /// <summary>
        /// Unity's overloaded equality makes a destroyed component compare equal to null, so this
        /// also matches hives that were removed from the world.
        /// </summary>
        private static readonly Predicate<Component> Gone = hive => hive == null;

        /// <summary>
        /// Per-hive throttle state for Working, weakly keyed like Spots.
        /// </summary>
        private static readonly ConditionalWeakTable<Component, HiveState> HiveStates =
            new ConditionalWeakTable<Component, HiveState>();

        // ---------- time growth ----------

        /// <summary>
        /// The points around a plant whose biome sectors are sampled.
        /// </summary>
        private static readonly Vector2[] AreaSamples = BuildSamples();

        /// <summary>
        /// Builds seventeen offsets: the plant's own spot, then eight points every 45 degrees at 8
        /// m and eight more at RainReach.
        /// </summary>
        private static Vector2[] BuildSamples()
        {
            var list = new List<Vector2> { Vector2.zero };
            foreach (float radius in new[] { 8f, RainReach })
            {
                for (int i = 0; i < 8; i++)
                {
                    // i runs 0..7, so angle steps by a quarter of pi: 0, 45, 90 ... 315 degrees.
                    float angle = i * Mathf.PI * 0.25f;
                    list.Add(new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius);
                }
            }

            return list.ToArray();
        }

        private static void ReadForced(EnvMan env)
        {
            // Nothing further is done while the name stays the same, so calling this from every
            // entry point costs only a string compare.
            string name = env.m_debugEnv ?? "";
            if (name == _forcedName)
            {
                return;
            }

            _forcedName = name;
            // Reset before the search, so a name that matches no environment counts as dry.
            _forcedWet = false;
            foreach (EnvSetup setup in env.m_environments)
            {
                if (setup.m_name == name)
                {
                    _forcedWet = setup.m_isWet;
                    break;
                }
            }

            // Every Spot compares its ForcedVersion with this, so a change discards its summed wet
            // seconds and its cached current period.
            _forcedVersion++;
        }

        // ---------- rain ----------

        [HarmonyPatch(typeof(Plant), nameof(Plant.TimeSincePlanted))]
        [HarmonyPostfix]
        private static void Rain(Plant __instance, ref double __result)
        {
            // Skips plants whose unpatched time since planting is zero or less, and any nested
            // call made while rain is already being added.
            if (_inRain || !Settings.RainGrowth.Value || __result <= 0d)
            {
                return;
            }

            // Guards against adding rain twice if the patched method is reached again while
            // AddRain runs; finally clears it even when AddRain throws.
            _inRain = true;
            try
            {
                AddRain(__instance, ref __result);
            }
            finally
            {
                _inRain = false;
            }
        }

        private static bool _inRain;

        /// <summary>
        /// Works out the planting time from the unpatched result, sums the wet seconds since then,
        /// and stretches only those: with speed 2 and 600 wet seconds, 600 extra seconds are added,
        /// so wet time counts double.
        /// </summary>
        private static void AddRain(Plant plant, ref double sincePlanted)
        {
            float speed = Settings.RainGrowthSpeed.Value;
            EnvMan env = EnvMan.instance;
            // A speed of 1 or less would add nothing or subtract time, so such settings leave the
            // result alone.
            if (speed <= 1f || env == null || ZNet.instance == null)
            {
                return;
            }
            Spot spot = Spots.GetOrCreateValue(plant);
            // Until the world generator and biome data are ready no areas are known, and the plant
            // grows at normal speed.
            if (!Place(plant, spot))
            {
                return;
            }

            ReadForced(env);

            double now = ZNet.instance.GetTimeSeconds();
            double wet = WetSeconds(plant, spot, env, now, now - sincePlanted);
            // The roof is checked only when there is wet time to add; the current roof state then
            // applies to all past wet seconds.
            if (wet > 0d && !Roofed(plant, spot))
            {
                sincePlanted += wet * (speed - 1f);
            }
        }

        /// <summary>
        /// Whether the plant just shown is standing in the rain.  Read from what
        /// <see cref="AddRain"/> found for the current period.
        /// </summary>
        public static bool RainingOn(Plant plant)
        {
            EnvMan env = EnvMan.instance;
            if (!Settings.RainGrowth.Value || Settings.RainGrowthSpeed.Value <= 1f
                || env == null || ZNet.instance == null || env.m_environmentDuration <= 0L
                || !Spots.TryGetValue(plant, out Spot spot))
            {
                return false;
            }

            ReadForced(env);
            // The period index is whole game seconds divided by the environment duration, the same
            // index WetSeconds stores in NowPeriod.
            long period = (long)ZNet.instance.GetTimeSeconds() / env.m_environmentDuration;

            // True only if AddRain has already handled this plant in the current period under the
            // current forced environment; otherwise the plant is reported as not in the rain.
            return spot.NowPeriod == period && spot.ForcedVersion == _forcedVersion
                   && spot.NowWet && !spot.Roofed;
        }

        /// <summary>
        /// How long a plant still has to grow.  The part not yet spent is
        /// <c>total - since</c>; wet periods ahead shorten it by
        /// <see cref="Settings.RainGrowthSpeed"/>, dry ones do not.
        /// </summary>
        public static double SecondsLeft(Plant plant, double since, double total)
        {
            // since comes from the patched time since planting, so rain already spent is counted;
            // only the remaining time is forecast.
            double left = total - since;
            EnvMan env = EnvMan.instance;
            float speed = Settings.RainGrowthSpeed.Value;
            if (left <= 0d || !Settings.RainGrowth.Value || speed <= 1f
                || env == null || ZNet.instance == null || env.m_environmentDuration <= 0L
                || !Spots.TryGetValue(plant, out Spot spot) || !spot.Placed || Roofed(plant, spot))
            {
                return Math.Max(0d, left);
            }

            ReadForced(env);
            long duration = env.m_environmentDuration;
            double now = ZNet.instance.GetTimeSeconds();
            long period = (long)now / duration;

            // added holds game seconds forecast so far, so now + added is always the start of the
            // period being looked at, after the first one.
            double added = 0d;
            for (int spent = 0; spent < MaxForecast; spent++)
            {
                // What this period still amounts to, in in-game seconds.
                double inPeriod = (period + 1L) * (double)duration - (now + added);
                double speedUp = Wet(env, spot, period) ? speed : 1d;
                // Example with duration 1000, now 2500, left 1200 and speed 2: period 2 has 500
                // seconds left and, if wet, covers 1000; then a dry period 3 has 1000, enough for
                // the last 200, giving 500 + 200 = 700.
                if (left <= inPeriod * speedUp)
                {
                    return added + left / speedUp;
                }

                left -= inPeriod * speedUp;
                added += inPeriod;
                period++;
            }

            // After MaxForecast periods the rest is counted at normal speed, so the loop always
            // ends.
            return added + left;
        }

        /// <summary>
        /// An area of a biome sector, with whether an overlay forces its
        /// environment and whether that environment is wet.
        /// </summary>
        private static Area NewArea(BiomeSector sector, byte edges)
        {

            // Edges carries bit 1 when the point tests as Ashlands and bit 2 when it tests as
            // Deepnorth; Choose reads these bits.
            var area = new Area { Sector = sector, Edges = edges };
            foreach (AltBiome overlay in sector.AltBiomes)
            {
                // Only the first overlay with a forced environment is used; if no environment
                // setup has its name, ForcedWet stays false and the area counts as dry.
                if (overlay != null && !string.IsNullOrEmpty(overlay.m_forceEnvironment))
                {
                    area.Forced = true;
                    foreach (EnvSetup setup in EnvMan.instance.m_environments)
                    {
                        if (setup.m_name == overlay.m_forceEnvironment)
                        {
                            area.ForcedWet = setup.m_isWet;
                            break;
                        }
                    }

                    break;
                }
            }

            return area;
        }

        /// <summary>
        /// Finds the distinct areas around a plant, once.
        /// </summary>
        private static bool Place(Plant plant, Spot spot)
        {
            // Placement is done once per Spot; later calls reuse the areas, since the plant's
            // position is read only here.
            if (spot.Placed)
            {
                return true;
            }

            WorldGenerator generator = WorldGenerator.instance;
            AltBiomeWorldData biomes = ZNet.World?.m_biomeData;
            if (generator == null || EnvMan.instance == null || biomes == null || !biomes.IsReady)
            {
                return false;
            }

            Vector3 position = plant.transform.position;
            // Cleared in case an earlier call stopped part-way, so areas are never doubled.
            spot.Areas.Clear();
            foreach (Vector2 offset in AreaSamples)
            {
                var point = new Vector3(position.x + offset.x, position.y, position.z + offset.y);
                BiomeSector sector = generator.GetBiomeSector(point, false);
                // Points are compared by sector reference and edge bits, so seventeen samples
                // usually collapse to one or a few areas.
                byte edges = (byte)((WorldGenerator.IsAshlands(point.x, point.z) ? 1 : 0)
                                    | (WorldGenerator.IsDeepnorth(point.x, point.z) ? 2 : 0));
                bool known = false;
                foreach (Area area in spot.Areas)
                {
                    if (ReferenceEquals(area.Sector, sector) && area.Edges == edges)
                    {
                        known = true;
                        break;
                    }
                }

                if (!known)
                {
                    spot.Areas.Add(NewArea(sector, edges));
                }
            }

            spot.Placed = true;
            return true;
        }

        /// <summary>
        /// How many seconds since planting were spent in wet weather.  Finished
        /// periods are summed once and kept on the spot.
        /// </summary>
        private static double WetSeconds(Plant plant, Spot spot, EnvMan env, double now, double plantedAt)
        {
            long duration = env.m_environmentDuration;
            // A negative planting time, such as when the unpatched time since planting runs past
            // now, gives no wet time.
            if (duration <= 0L || plantedAt < 0d)
            {
                return 0d;
            }

            long period = (long)now / duration;
            // Starts over when the planting time has moved by more than a second, when time has
            // gone back before the summed periods, or when the forced environment changed; the
            // one-second slack absorbs rounding in now - sincePlanted.
            if (Math.Abs(plantedAt - spot.PlantedAt) > 1d || period < spot.NextPeriod
                || spot.ForcedVersion != _forcedVersion)
            {
                spot.ForcedVersion = _forcedVersion;
                spot.PlantedAt = plantedAt;
                // Summing begins at the period the plant was planted in.
                spot.NextPeriod = (long)plantedAt / duration;
                spot.WetBefore = 0d;
                spot.NowPeriod = long.MinValue;
            }

            if (spot.NextPeriod < period)
            {
                double ripeAt = plantedAt + GrowTime(plant);
                // Stops at the period after the one the plant ripens in, so finished plants no
                // longer cost any weather lookups.
                long last = Math.Min(period, (long)ripeAt / duration + 1L);
                while (spot.NextPeriod < last)
                {
                    long next = spot.NextPeriod;
                    if (Wet(env, spot, next))
                    {
                        // A wet period adds from the later of its start and the planting time to
                        // its end: duration 1000, planted at 2300, period 2 adds 3000 - 2300 =
                        // 700.
                        spot.WetBefore += (next + 1L) * (double)duration
                                          - Math.Max(next * (double)duration, plantedAt);
                    }

                    spot.NextPeriod++;
                }
            }

            double wet = spot.WetBefore;
            // The current period is counted only when every earlier one was summed; a plant that
            // ripened in an earlier period gets nothing for now.
            if (spot.NextPeriod == period)
            {
                // The weather of the current period is chosen once and kept, which RainingOn then
                // reads.
                if (spot.NowPeriod != period)
                {
                    spot.NowPeriod = period;
                    spot.NowWet = Wet(env, spot, period);
                }

                if (spot.NowWet)
                {
                    // Adds the part of the current period already gone, from its start or the
                    // planting time, up to now.
                    wet += now - Math.Max(period * (double)duration, plantedAt);
                }
            }

            return wet;
        }

        private static bool Wet(EnvMan env, Spot spot, long period)
        {
            // A forced environment overrides every area's own weather.
            if (_forcedName.Length > 0)
            {
                return _forcedWet;
            }

            // A plant near a sector border counts as wet when any of its sampled areas is wet.
            foreach (Area area in spot.Areas)
            {
                if (Wet(env, area, period))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool Wet(EnvMan env, Area area, long period)
        {
            if (area.Forced)
            {
                return area.ForcedWet;
            }

            // The cache is dropped when the environment manager is replaced, and cleared whole
            // once it holds more than MaxPeriods entries.
            if (env != _weatherOf || Weather.Count > MaxPeriods)
            {
                Weather.Clear();
                _weatherOf = env;
            }

            var key = new Period(area.Sector, area.Edges, period);
            if (!Weather.TryGetValue(key, out bool wet))
            {
                EnvSetup setup = Choose(env, area, period);
                wet = setup != null && setup.m_isWet;
                Weather[key] = wet;
            }

            return wet;
        }

        /// <summary>
        /// The environment Valheim picks for an area in a period.
        /// </summary>
        private static EnvSetup Choose(EnvMan env, Area area, long period)
        {
            // The global Unity random state is saved here and restored before returning, so
            // seeding it with the period index does not change the sequence other code draws from.
            UnityEngine.Random.State state = UnityEngine.Random.state;
            UnityEngine.Random.InitState((int)period);
            EnvSetup chosen = null;
            // With no entries for the sector, nothing is chosen and Wet treats the area as dry.
            List<EnvEntry> entries = env.GetAvailableEnvironments(area.Sector);
            if (entries != null && entries.Count > 0)
            {
                chosen = SelectEnvironment(env, entries);
                foreach (EnvEntry entry in entries)
                {
                    // Override entries replace the weighted choice when the area carries the
                    // matching edge bit; a later matching entry wins over an earlier one.
                    if (entry.m_ashlandsOverride && (area.Edges & 1) != 0)
                    {
                        chosen = entry.m_env;
                    }

                    if (entry.m_deepnorthOverride && (area.Edges & 2) != 0)
                    {
                        chosen = entry.m_env;
                    }
                }
            }

            UnityEngine.Random.state = state;
            return chosen;
        }

        private static bool Roofed(Plant plant, Spot spot)
        {
            float time = Time.time;
            // The raycast runs at most once every Recheck seconds of Time.time; RoofCheckedAt
            // starts at negative infinity so the first call always casts.
            if (time - spot.RoofCheckedAt >= Recheck)
            {
                spot.RoofCheckedAt = time;
                // The mask is looked up on first use; zero means it has not been read yet.
                if (_roofMask == 0)
                {
                    _roofMask = LayerMask.GetMask("Default", "static_solid", "piece");
                }

                // Anything on these layers up to 100 m straight above the plant's position counts
                // as a roof.
                spot.Roofed = Physics.Raycast(plant.transform.position, Vector3.up, 100f, _roofMask);
            }

            return spot.Roofed;
        }

        // ---------- bees ----------

        [HarmonyPatch(typeof(Beehive), "Awake")]
        [HarmonyPostfix]
        private static void HiveBuilt(Beehive __instance)
        {
            // Only hives whose network view has a ZDO are tracked; the version bump makes every
            // plant rebuild its list of hives in range.
            ZNetView view = HiveView(__instance);
            if (view != null && view.GetZDO() != null)
            {
                Hives.Add(__instance);
                _hiveVersion++;
            }
        }

        /// <summary>
        /// Lets BetrValheim's bee boxes speed up growth as well, when that mod is
        /// loaded.
        /// </summary>
        public static void PatchBeeBoxes(Harmony harmony)
        {
            // The bee box type is looked up by name, so nothing happens when it is not loaded.
            Type boxType = AccessTools.TypeByName("BetrValheim.Bees.BeeBox");
            if (boxType == null)
            {
                return;
            }

            MethodInfo awake = AccessTools.Method(boxType, "Awake");
            _boxGroup = AccessTools.Method(boxType, "Group");
            _boxQueens = AccessTools.Method(boxType, "Queens");
            _boxWarm = AccessTools.Method(boxType, "Warm");
            // All four methods are needed; if any is missing the three stored ones are cleared so
            // BoxWorking answers false, and Awake is not patched.
            if (awake == null || _boxGroup == null || _boxQueens == null || _boxWarm == null)
            {
                _boxWarm = null;
                _boxQueens = null;
                _boxGroup = null;
                Log.Warning("BetrValheim's bee boxes could not be read; they do not speed up growth.");
                return;
            }

            // Patched by hand because the type is only known at run time; boxes that woke before
            // this call are not tracked.
            harmony.Patch(awake, postfix: new HarmonyMethod(typeof(Growth), nameof(BoxBuilt)));
        }

        private static void BoxBuilt(MonoBehaviour __instance)
        {
            // Same rule as HiveBuilt, but the view is read as a component because the box type is
            // not known here.
            ZNetView view = __instance.GetComponent<ZNetView>();
            if (view != null && view.GetZDO() != null)
            {
                Hives.Add(__instance);
                _hiveVersion++;
            }
        }

        [HarmonyPatch(typeof(Plant), "GetGrowTime")]
        [HarmonyPostfix]
        private static void Bees(Plant __instance, ref float __result)
        {
            // BeesAt refuses speeds of 1 or less, so the division only shortens: a 4000 s grow
            // time at speed 2 becomes 2000 s.
            if (BeesAt(__instance))
            {
                __result /= Settings.BeeGrowthSpeed.Value;
            }
        }

        /// <summary>
        /// Whether a working hive is within reach of the plant.
        /// </summary>
        public static bool BeesAt(Plant plant)
        {
            if (!Settings.BeeGrowth.Value || Settings.BeeGrowthSpeed.Value <= 1f || Hives.Count == 0)
            {
                return false;
            }

            Spot spot = Spots.GetOrCreateValue(plant);
            // The per-plant hive list is rebuilt when any hive was added or found gone, or when
            // the settings changed.
            if (spot.HiveVersion != _hiveVersion || spot.SettingsVersion != Settings.Version)
            {
                FindHives(plant, spot);
            }

            List<Component> hives = spot.Hives;
            if (hives == null)
            {
                return false;
            }

            for (int i = 0; i < hives.Count; i++)
            {
                Component hive = hives[i];
                // A destroyed hive bumps the global version so the next call rebuilds this list;
                // the loop goes on with the other hives.
                if (hive == null)
                {
                    _hiveVersion++;
                }
                else if (Working(hive))
                {
                    return true;
                }
            }

            return false;
        }

        private static void FindHives(Plant plant, Spot spot)
        {
            // Prunes destroyed hives from the global list; the version stored on the spot below
            // already includes this bump.
            if (Hives.RemoveAll(Gone) > 0)
            {
                _hiveVersion++;
            }

            // The list is created only when a hive is in range, so it may stay null; BeesAt treats
            // null as no bees.
            spot.Hives?.Clear();
            float range = Settings.BeeRange.Value;
            float rangeSquared = range * range;
            Vector3 position = plant.transform.position;
            foreach (Component hive in Hives)
            {
                // Compares squared distances, so no square root is taken.
                if ((hive.transform.position - position).sqrMagnitude <= rangeSquared)
                {
                    (spot.Hives ?? (spot.Hives = new List<Component>(1))).Add(hive);
                }
            }

            spot.HiveVersion = _hiveVersion;
            spot.SettingsVersion = Settings.Version;
        }

        private static bool Working(Component hive)
        {
            HiveState state = HiveStates.GetOrCreateValue(hive);
            float time = Time.time;
            // Each hive is asked at most once every Recheck seconds; in between the last answer is
            // reused.
            if (time - state.CheckedAt >= Recheck)
            {
                state.CheckedAt = time;
                Beehive beehive = hive as Beehive;
                // Game hives work when their biome check and free-space check both pass; other
                // components go through the reflected bee box methods.
                state.Working = beehive != null
                    ? RightBiome(beehive) && FreeSpace(beehive)
                    : BoxWorking(hive);
            }

            return state.Working;
        }

        private static bool BoxWorking(Component box)
        {
            // A null group method means the bee box type was missing or incomplete.
            if (_boxGroup == null)
            {
                return false;
            }

            try
            {
                object group = _boxGroup.Invoke(box, null);
                return (int)_boxQueens.Invoke(null, new[] { group }) > 0
                       && (bool)_boxWarm.Invoke(box, null);
            }
            catch (Exception e)
            {
                // Only the first failure is logged, for all boxes together; the inner exception is
                // preferred because reflection wraps thrown errors.
                if (!_toldBoxFailed)
                {
                    _toldBoxFailed = true;
                    Log.Warning("BetrValheim's bee box could not be asked whether its bees work: "
                                + (e.InnerException ?? e).Message);
                }

                return false;
            }
        }

        /// <summary>
        /// Per-plant state shared by the rain and bee code; its initial values are set so the first
        /// call of each check always does the full work.
        /// </summary>
        private sealed class Spot
        {
            public bool Placed;
            public readonly List<Area> Areas = new List<Area>(1);

            /// <summary>
            /// The hives in range of this plant, rebuilt when a hive was built or
            /// is gone, or the settings changed.
            /// </summary>
            public List<Component> Hives;
            /// <summary>
            /// The first period not yet summed into WetBefore.
            /// </summary>
            public long NextPeriod;
            /// <summary>
            /// Wet seconds in the periods before NextPeriod, counted from PlantedAt.
            /// </summary>
            public double WetBefore;
            /// <summary>
            /// Wetness of period NowPeriod.
            /// </summary>
            public bool NowWet;
            /// <summary>
            /// Result of the last raycast, taken at RoofCheckedAt.
            /// </summary>
            public bool Roofed;

            /// <summary>
            /// The planting time <see cref="WetBefore"/> was summed from.
            /// </summary>
            public double PlantedAt = double.MinValue;
            /// <summary>
            /// The period NowWet belongs to; long.MinValue means none yet.
            /// </summary>
            public long NowPeriod = long.MinValue;
            public int ForcedVersion = -1;
            public float RoofCheckedAt = float.NegativeInfinity;
            public int HiveVersion = -1;
            public int SettingsVersion = -1;
        }

        /// <summary>
        /// One distinct biome sector and edge combination near a plant, with any forced environment
        /// from an overlay.
        /// </summary>
        private sealed class Area
        {
            public BiomeSector Sector;
            public byte Edges;
            public bool Forced;
            public bool ForcedWet;
        }

        private sealed class HiveState
        {
            public bool Working;
            public float CheckedAt = float.NegativeInfinity;
        }

        /// <summary>
        /// Weather cache key; equality is by sector reference, so the hash uses the identity hash
        /// to stay consistent with it.
        /// </summary>
        private readonly struct Period : IEquatable<Period>
        {
            private readonly BiomeSector _sector;
            private readonly byte _edges;
            private readonly long _index;

            public Period(BiomeSector sector, byte edges, long index)
            {
                _sector = sector;
                _edges = edges;
                _index = index;
            }

            public bool Equals(Period other)
            {
                return ReferenceEquals(_sector, other._sector)
                       && _edges == other._edges
                       && _index == other._index;
            }

            public override bool Equals(object obj)
            {
                return obj is Period other && Equals(other);
            }

            public override int GetHashCode()
            {
                return ((RuntimeHelpers.GetHashCode(_sector) * 397) ^ _edges) * 397 ^ _index.GetHashCode();
            }
        }

        /// <summary>
        /// Private game methods bound as open delegates whose first argument is the instance; they
        /// are resolved once when the class is first used.
        /// </summary>
        private static readonly Func<EnvMan, List<EnvEntry>, EnvSetup> SelectEnvironment =
            AccessTools.MethodDelegate<Func<EnvMan, List<EnvEntry>, EnvSetup>>(
                AccessTools.Method(typeof(EnvMan), "SelectWeightedEnvironment"));
        private static readonly Func<Plant, float> GrowTime =
            AccessTools.MethodDelegate<Func<Plant, float>>(
                AccessTools.Method(typeof(Plant), "GetGrowTime"));

        private static readonly Func<Beehive, bool> RightBiome =
            AccessTools.MethodDelegate<Func<Beehive, bool>>(
                AccessTools.Method(typeof(Beehive), "CheckBiome"));
        private static readonly Func<Beehive, bool> FreeSpace =
            AccessTools.MethodDelegate<Func<Beehive, bool>>(
                AccessTools.Method(typeof(Beehive), "HaveFreeSpace"));

        /// <summary>
        /// The hive's network view.
        /// </summary>
        private static readonly AccessTools.FieldRef<Beehive, ZNetView> HiveView =
            AccessTools.FieldRefAccess<Beehive, ZNetView>("m_nview");
    }

    /// <summary>
    /// "How ripe is it and how long?" when a plant is seen, and how long until a
    /// picked bush grows back.
    /// </summary>
    [HarmonyPatch]
    internal static class GrowthInfo
    {
        /// <summary>
        /// Invoked through reflection, which runs the patched methods, so the values read include
        /// the rain and bee speed-ups.
        /// </summary>
        private static readonly MethodInfo SincePlanted =
            AccessTools.Method(typeof(Plant), "TimeSincePlanted");
        private static readonly MethodInfo GrowTime =
            AccessTools.Method(typeof(Plant), "GetGrowTime");
        private static readonly AccessTools.FieldRef<Pickable, ZNetView> PickableView =
            AccessTools.FieldRefAccess<Pickable, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Plant, ZNetView> PlantView =
            AccessTools.FieldRefAccess<Plant, ZNetView>("m_nview");

        [HarmonyPatch(typeof(Plant), nameof(Plant.GetHoverText))]
        [HarmonyPostfix]
        private static void PlantText(Plant __instance, ref string __result)
        {
            // Only healthy plants with hover text get the growth line.
            if (!Settings.ShowGrowthInfo.Value || string.IsNullOrEmpty(__result)
                || __instance.GetStatus() != Plant.Status.Healthy
                || SincePlanted == null || GrowTime == null)
            {
                return;
            }
            var view = PlantView(__instance);
            if (view == null || !view.IsValid())
            {
                return;
            }

            // since can exceed total once the plant is ripe; the percentage is clamped below.
            double since = (double)SincePlanted.Invoke(__instance, null);
            float total = (float)GrowTime.Invoke(__instance, null);
            if (total <= 0f)
            {
                return;
            }

            double left = Growth.SecondsLeft(__instance, since, total);
            // Example: since 1500 and total 4000 give 37 %.
            int done = Mathf.Clamp((int)(since / total * 100.0), 0, 100);
            string line = left > 0d
                ? $"{done} % {Texts.T("$lb_grown")}, {Texts.T("$lb_ready_in")} {Duration(left)}"
                : $"100 % {Texts.T("$lb_grown")}, {Texts.T("$lb_ready")}";
            __result += "\n<color=#c8c8c8>" + line + "</color>";

            // A plant not yet ready that something is speeding up also says so and
            // by how much.
            string boost = left > 0d
                ? Boost(__instance)
                : null;
            if (boost != null)
            {
                __result += "\n<color=#a8d8a0>" + boost + "</color>";
            }
        }

        /// <summary>
        /// What is currently making this plant grow faster and how much, worded
        /// from the same two predicates that speed it up
        /// (<see cref="Growth.RainingOn"/>, <see cref="Growth.BeesAt"/>).
        /// </summary>
        private static string Boost(Plant plant)
        {
            bool rain = Growth.RainingOn(plant);
            bool bees = Growth.BeesAt(plant);
            if (!rain && !bees)
            {
                return null;
            }

            float rainSpeed = rain ? Settings.RainGrowthSpeed.Value : 1f;
            float beeSpeed = bees ? Settings.BeeGrowthSpeed.Value : 1f;

            string text = Texts.T("$lb_growth") + " ×" + Texts.Number(rainSpeed * beeSpeed) + " (";
            if (rain && bees)
            {
                text += Texts.T("$lb_rain") + " ×" + Texts.Number(rainSpeed) + ", "
                        + Texts.T("$lb_bees") + " ×" + Texts.Number(beeSpeed);
            }
            else
            {
                text += Texts.T(rain ? "$lb_rain" : "$lb_bees");
            }

            return text + ")";
        }

        [HarmonyPatch(typeof(Pickable), nameof(Pickable.GetHoverText))]
        [HarmonyPostfix]
        private static void PickableText(Pickable __instance, ref string __result)
        {
            // Only bushes already picked and with a respawn time are handled.
            if (!Settings.ShowGrowthInfo.Value || !__instance.GetPicked()
                || __instance.m_respawnTimeMinutes <= 0f)
            {
                return;
            }
            var view = PickableView(__instance);
            if (view == null || !view.IsValid())
            {
                return;
            }
            // The picked time is read as DateTime ticks; a value of 1 or less counts as not set.
            long pickedTime = view.GetZDO().GetLong(ZDOVars.s_pickedTime, 0L);
            if (pickedTime <= 1L)
            {
                return;
            }

            TimeSpan elapsed = ZNet.instance.GetTime()
                               - new DateTime(pickedTime);
            // Example: a 300-minute respawn picked an hour ago leaves 14400 seconds, shown as 4 h
            // 00 min.
            double left = __instance.m_respawnTimeMinutes * 60.0
                          - elapsed.TotalSeconds;
            if (left <= 0d)
            {
                return;
            }

            string name = Localization.instance.Localize(__instance.GetHoverName());
            // The whole hover text is replaced by the localized name and the time left.
            __result = name + "\n<color=#c8c8c8>"
                       + Texts.T("$lb_grows_back_in") + " " + Duration(left) + "</color>";
        }

        /// <summary>
        /// Negative values are shown as zero; 3725 s gives 1 h 02 min, 125 s gives 2 min, 45 s
        /// gives 45 s.
        /// </summary>
        private static string Duration(double seconds)
        {
            TimeSpan span = TimeSpan.FromSeconds(Math.Max(0d, seconds));
            // Whole hours are counted past 24, so long times never roll over into days.
            if (span.TotalHours >= 1d)
            {
                return ((int)span.TotalHours).ToString()
                       + " h " + span.Minutes.ToString("00") + " min";
            }

            if (span.TotalMinutes >= 1d)
            {
                return ((int)span.TotalMinutes).ToString() + " min";
            }

            return span.Seconds.ToString() + " s";
        }
    }
}
