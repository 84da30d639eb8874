using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace LetsBuild
{
    /// <summary>
    ///     Turns the loose growing things — bushes, mushrooms, weeds, twigs, stones — into
    ///     pieces you plant as you like, and adds saplings of trees from other biomes.
    /// </summary>
    [HarmonyPatch]
    internal static class Plantables
    {
        private enum Kind
        {
            Bush,
            Mushroom,
            Flower,
            Debris,
        }

        private static readonly Dictionary<string, Kind> Wild = new()
        {
            { "RaspberryBush",            Kind.Bush },
            { "BlueberryBush",            Kind.Bush },
            { "CloudberryBush",           Kind.Bush },
            { "LingonberryBush",          Kind.Bush },
            { "Pickable_Mushroom",        Kind.Mushroom },
            { "Pickable_Mushroom_yellow", Kind.Mushroom },
            { "Pickable_Mushroom_blue",   Kind.Mushroom },
            { "Pickable_Thistle",         Kind.Flower },
            { "Pickable_Dandelion",       Kind.Flower },
            { "Pickable_SmokePuff",       Kind.Flower },
            { "Pickable_Fiddlehead",      Kind.Flower },
            { "Pickable_Branch",          Kind.Debris },
            { "Pickable_Flint",           Kind.Debris },
            { "Pickable_Stone",           Kind.Debris },
        };

        private static readonly HashSet<string> OurWildPieces = new();

        /// <summary>
        /// Debris is plantable but does not count as a wild plant.
        /// </summary>
        public static bool IsWildPlant(string prefabName) => Wild.TryGetValue(prefabName, out var kind) && kind != Kind.Debris;

        public static bool IsOurs(Piece piece) => piece != null && OurWildPieces.Contains(Utils.GetPrefabName(piece.gameObject));

        public static void Register()
        {
            // This runs once, after the game's prefabs exist; the saplings are cloned from them.
            PrefabManager.OnVanillaPrefabsAvailable += CreateSaplings;
            // The wild plants are applied each time pieces are registered, and again on any
            // server-rule change or config sync.
            PieceManager.OnPiecesRegistered += ApplyWildPlants;
            // Only server rules reapply everything; other settings changes are ignored here.
            Settings.File.SettingChanged += (_, e) => { if (Settings.IsServerRule(e.ChangedSetting)) ApplyAll(); };
            SynchronizationManager.OnConfigurationSynchronized += (_, __) => ApplyAll();
            Settings.ShowPickedPlants.SettingChanged += (_, __) => ShowAllSprouts();
        }

        private static void ApplyAll() { ApplyWildPlants(); ApplySaplings(); }

        // ── Picking something up, and putting it down again ───────────────────────────────

        // We don't write a pickable's pieces from scratch; we copy a plant's, and change what is different.
        private static void ApplyWildPlants()
        {
            var cultivator = CultivatorTable();
            if (cultivator == null) return;

            var template = PieceOf("sapling_carrot");

            foreach (var pair in Wild)
            {
                var prefab  = PrefabManager.Instance.GetPrefab(pair.Key);
                var pickable = prefab != null ? prefab.GetComponent<Pickable>() : null;
                var item    = pickable != null && pickable.m_itemPrefab != null ? pickable.m_itemPrefab.GetComponent<ItemDrop>() : null;
                if (item == null) { Log.Warning($"Cannot make {pair.Key} plantable; the game has no such pickable."); continue; }

                var piece = prefab.GetComponent<Piece>();
                var had = piece != null;
                if (piece == null) piece = prefab.AddComponent<Piece>();

                // Add is true only the first time a name is seen, so this logs once however often
                // the rules are reapplied.
                if (OurWildPieces.Add(pair.Key))
                    Log.Info($"Plantable: {pair.Key}{(had ? " (had a piece already)" : "")}, " +
                             $"grows back after {pickable.m_respawnTimeMinutes} min.");

                // Only flowers and mushrooms get a hit point; bushes and debris keep whatever they
                // already have.
                if (pair.Value == Kind.Flower || pair.Value == Kind.Mushroom) Breakable(prefab, template);

                var itemName = item.m_itemData.m_shared.m_name;
                // Bushes get a marker after the berry's name, so they differ from the berry item.
                piece.m_name        = pair.Value == Kind.Bush ? $"{itemName} ($lb_bush)" : itemName;
                piece.m_description = pair.Value == Kind.Debris ? "$lb_debris_desc" : "$lb_wild_plant_desc";
                piece.m_icon        = item.m_itemData.GetIcon();
                SetUpPiece(piece, template);
                piece.m_resources = new[]
                {
                    new Piece.Requirement { m_resItem = item, m_amount = Cost(pair.Value), m_recover = false },
                };

                List(cultivator, prefab, pair.Value == Kind.Debris ? Settings.PlantDebris.Value : Settings.PlantWildPlants.Value);
            }

            // Decorations go into the same cultivator table and borrow the same template.
            ApplyDecorations(cultivator, template);
        }

        private static void SetUpPiece(Piece piece, Piece template)
        {
            piece.m_category              = Piece.PieceCategory.Misc;
            piece.m_groundOnly            = true;
            piece.m_clipEverything        = true;
            piece.m_randomInitBuildRotation = true;
            piece.m_canBeRemoved          = true;
            piece.m_targetNonPlayerBuilt  = false;
            piece.m_noVines               = true;
            // Without a template, the place effect the piece already had is kept.
            if (template != null) piece.m_placeEffect = template.m_placeEffect;
        }

        // One toggle puts a piece into a tool's table or takes it away.
        private static void List(PieceTable table, GameObject prefab, bool on)
        {
            // Checking first keeps repeated passes from listing a prefab twice.
            var here = table.m_pieces.Contains(prefab);
            if (on && !here) table.m_pieces.Add(prefab);
            else if (!on && here) table.m_pieces.Remove(prefab);
        }

        /// <summary>
        /// Any kind not named here, flowers included, costs the flower amount.
        /// </summary>
        private static int Cost(Kind kind) => kind switch
        {
            Kind.Bush     => Settings.BushCost.Value,
            Kind.Mushroom => Settings.MushroomCost.Value,
            Kind.Debris   => Settings.DebrisCost.Value,
            _             => Settings.FlowerCost.Value,
        };

        /// <summary>
        ///     Pickables have no hit points at all: this gives them one, so one hit with anything breaks them.
        /// </summary>
        private static void Breakable(GameObject prefab, Piece template)
        {
            var destructible = prefab.GetComponent<Destructible>();
            // The prefab name is remembered so a later pass still knows this destructible is ours
            // and sets it up again.
            if (destructible == null) { destructible = prefab.AddComponent<Destructible>(); OurDestructibles.Add(prefab.name); }
            else if (!OurDestructibles.Contains(prefab.name)) return; // one that is not ours

            destructible.m_destructibleType = DestructibleType.Default;
            destructible.m_health           = 1f;
            destructible.m_minToolTier      = 0;

            // Borrow the plant's sounds and effects, so that smashing them sounds like smashing, not picking.
            var plant = template != null ? template.GetComponent<Destructible>() : null;
            if (plant != null)
            {
                // These arrays and effect lists are shared with the carrot sapling's template, not
                // copied.
                destructible.m_damages         = plant.m_damages;
                destructible.m_hitNoise        = plant.m_hitNoise;
                destructible.m_destroyNoise    = plant.m_destroyNoise;
                destructible.m_hitEffect       = plant.m_hitEffect;
                destructible.m_destroyedEffect = plant.m_destroyedEffect;
            }
        }

        private const string SproutName = "LetsBuild_Sprout";
        private const string HitName   = "LetsBuild_StumpHit";

        private static int _hitboxLayer = -1;

        private static readonly HashSet<string> OurDestructibles = new();

        /// <summary>
        ///     A picked plant shows a stump of itself while <b>Show picked plants</b> is on.
        /// </summary>
        private static void ShowSprout(Pickable pickable)
        {
            // The sprout shows only while all three hold; otherwise an existing sprout is hidden,
            // not destroyed.
            var on = Settings.ShowPickedPlants.Value && pickable.GetPicked() && pickable.GetEnabled == 1;

            var sprout = pickable.transform.Find(SproutName);
            if (sprout == null)
            {
                // No sprout is built just to be hidden, and none for pickables that cannot sprout.
                if (!on || !Sprouts(pickable)) return; // nothing here to be shown
                sprout = MakeSprout(pickable);
            }
            sprout.gameObject.SetActive(on);
        }

        // Only flowers and mushrooms that hide a part of themselves when picked get one, and none without a graphics device.
        private static bool Sprouts(Pickable pickable)
        {
            var hidden = pickable.m_hideWhenPicked;
            // Copying the pickable's whole object would put a second one, with all its components,
            // under itself.
            if (hidden == null || hidden == pickable.gameObject || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return false;

            return Wild.TryGetValue(Utils.GetPrefabName(pickable.gameObject), out var kind) && (kind == Kind.Flower || kind == Kind.Mushroom);
        }

        // A copy of the part the game hides when the plant is picked.
        private static Transform MakeSprout(Pickable pickable)
        {
            var sprout = Object.Instantiate(pickable.m_hideWhenPicked, pickable.transform, false);
            sprout.name = SproutName;

            // Meshes only: no lights, no other renderers, and no colliders.
            var unwanted = new List<GameObject>();
            foreach (var l in sprout.GetComponentsInChildren<Light>(true)) unwanted.Add(l.gameObject);
            foreach (var r in sprout.GetComponentsInChildren<Renderer>(true))
                if (r is not MeshRenderer and not SkinnedMeshRenderer) unwanted.Add(r.gameObject);
            // A child destroyed along with its parent earlier in this loop now compares equal to
            // null, and the sprout's root must stay.
            foreach (var g in unwanted) if (g != null && g != sprout) Object.DestroyImmediate(g);
            // The copied colliders go; each stump gets a new box of its own size below.
            foreach (var collider in sprout.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(collider);

            // A sprout of a piece the player planted also gets a box on the hitbox layer for each cut mesh,
            // so it can be hit just like the piece under it.
            var piece = pickable.GetComponent<Piece>();
            var ownPiece = piece != null && piece.IsPlacedByPlayer();
            // NameToLayer gives -1 when there is no such layer; then the lookup repeats on each
            // sprout and no hit box is made.
            if (_hitboxLayer < 0) _hitboxLayer = LayerMask.NameToLayer("hitbox");

            foreach (var filter in sprout.GetComponentsInChildren<MeshFilter>(true))
            {
                // The stump mesh is cached and shared by every sprout of the same source mesh.
                var stump = Stump(filter.sharedMesh);
                // A null stump clears the mesh, so that part of the sprout is not drawn.
                filter.sharedMesh = stump;
                if (stump == null) continue; // cut away entirely, or no stump to be had: nothing of it shows

                // A collider the size of the stump.
                var collider = filter.gameObject.AddComponent<BoxCollider>();
                // Mesh bounds are in the filter's local space, so a box on the same object lines
                // up with the stump.
                collider.center = stump.bounds.center;
                collider.size   = stump.bounds.size;

                if (ownPiece && _hitboxLayer >= 0)
                {
                    var hit = new GameObject(HitName) { layer = _hitboxLayer };
                    // With worldPositionStays false the hit object sits at the filter's origin, so
                    // the copied centre and size still match.
                    hit.transform.SetParent(filter.transform, false);
                    var box = hit.AddComponent<BoxCollider>();
                    box.center = collider.center;
                    box.size   = collider.size;
                }
            }
            return sprout.transform;
        }

        // Each mesh is cut once.
        private static readonly Dictionary<Mesh, Mesh> Stumps = new();

        /// <summary>
        /// This is a fraction of the mesh's height: for bounds from y = 0.2 to y = 2.2 the cut is
        /// at 0.2 + 2.0 × 0.5 = 1.2.
        /// </summary>
        private const float StumpHeight = 0.5f;

        /// <summary>  The lower part of the mesh, or nothing at all. </summary>
        private static Mesh Stump(Mesh source)
        {
            if (source == null) return null;
            // Null results are cached too, so a mesh that gave no stump is neither cut nor warned
            // about again.
            if (Stumps.TryGetValue(source, out var made)) return made;

            Mesh stump = null;
            try { stump = source.isReadable ? MeshCut.Below(source, source.bounds.min.y + source.bounds.size.y * StumpHeight) : null; }
            catch (System.Exception e) { Log.Warning($"No stump for {source.name}: {e.Message}"); }
            // A readable mesh whose cut came back null is not logged; an exception is logged in
            // the catch above.
            if (stump == null && !source.isReadable) Log.Warning($"No stump for {source.name}: its mesh cannot be read.");

            Stumps[source] = stump;
            return stump;
        }

        // A freshly loaded pickable that is already picked shows its sprout
        // without the player having to pick everything over again.
        [HarmonyPatch(typeof(Pickable), "Awake"), HarmonyPostfix]
        private static void SproutOnLoad(Pickable __instance)
        {
            // The same check runs inside ShowSprout; testing it here first avoids the work for
            // every unpicked pickable that wakes.
            if (Settings.ShowPickedPlants.Value && __instance.GetPicked()) ShowSprout(__instance);
        }

        [HarmonyPatch(typeof(Pickable), "SetPicked"), HarmonyPostfix]
        private static void SproutOnPick(Pickable __instance) => ShowSprout(__instance);

        // Regrowing enables the plant again, and the sprout goes away.
        [HarmonyPatch(typeof(Pickable), "SetEnabled", typeof(int)), HarmonyPostfix]
        private static void SproutOnEnable(Pickable __instance) => ShowSprout(__instance);

        private static void ShowAllSprouts()
        {
            // Only loaded, active pickables are found; others get their sprout from the Awake and
            // SetPicked patches.
            foreach (var pickable in Object.FindObjectsByType<Pickable>(FindObjectsSortMode.None)) ShowSprout(pickable);
        }

        /// <summary>
        ///     Bushes, shrubs, small trees and ferns the cultivator can plant, for the looks.
        /// </summary>
        private static readonly (string Name, string Token, string Back)[] Decorations =
        {
            ("Bush01",      "lb_decor_bush",      null),
            ("Bush01_heath","lb_decor_bush_heath",null),
            ("Bush02_en",   "lb_decor_bush_plains",null),
            ("shrub_2",     "lb_decor_shrub",     null),
            ("shrub_2_heath","lb_decor_shrub_heath",null),
            ("FirTree_small",      "lb_decor_fir",       null),
            ("FirTree_small_dead", "lb_decor_fir_dead",  null),
            ("Beech_small1", "lb_decor_beech",     null),
            ("Beech_small2", "lb_decor_beech2",    null),
            ("YggaShoot_small1", "lb_decor_ygga", "YggdrasilWood"),
            ("FernAshlands", "lb_decor_fern",      null),
        };

        private static readonly HashSet<string> Missing = new();

        private static void ApplyDecorations(PieceTable table, Piece template)
        {
            var wood = ItemOf("Wood");
            if (wood == null) return;

            foreach (var (name, token, back) in Decorations)
            {
                var prefab = PrefabManager.Instance.GetPrefab(name);
                // Prefabs without a ZNetView are refused, and each is warned about only once.
                if (prefab == null || prefab.GetComponent<ZNetView>() == null)
                { if (Missing.Add(name)) Log.Warning($"Cannot make {name} plantable; the game has no such object."); continue; }

                var piece = prefab.GetComponent<Piece>();
                if (piece == null) piece = prefab.AddComponent<Piece>();
                else if (!OurWildPieces.Contains(name)) continue; // carries one already, and it is not ours

                // The first log line shows the wood cost as it was worked out on that pass.
                var give = WoodBack(prefab);
                if (OurWildPieces.Add(name))
                    Log.Info($"Plantable: {name} for {give} wood{(back != null ? $" and 1 {back}" : "")}.");

                piece.m_name        = $"${token}";
                piece.m_description = "$lb_decor_desc";
                piece.m_icon        = Icon(prefab, wood);
                SetUpPiece(piece, template);

                var cost = new List<Piece.Requirement>
                {
                    new Piece.Requirement { m_resItem = wood, m_amount = give, m_recover = false },
                };
                var more = back != null ? ItemOf(back) : null;
                // When the second item cannot be found, the decoration costs wood alone.
                if (more != null) cost.Add(new Piece.Requirement { m_resItem = more, m_amount = 1, m_recover = false });
                piece.m_resources = cost.ToArray();

                List(table, prefab, Settings.PlantDecorations.Value);
            }
        }

        // What the thing gives back when struck down is what it is worth in wood, so that
        // planting it costs what smashing it yields.
        // What is dropped sits in the drop table, in chances and amounts of each kind.
        private static int WoodBack(GameObject prefab)
        {
            var destroyed = prefab.GetComponent<DropOnDestroyed>();
            var table = destroyed != null ? destroyed.m_dropWhenDestroyed : null;
            // With no drop table at all the decoration costs 1 wood.
            if (table == null || table.m_drops == null || table.m_drops.Count == 0) return 1;

            // dropMax is how many picks are made from the whole table, and any one pick can be
            // a stack of each kind: planting it should cost no less than smashing it gives back.
            var most = 1;
            foreach (var drop in table.m_drops) most = Mathf.Max(most, drop.m_stackMax);
            // The largest stack of any kind in the table counts: dropMax 2 and stacks of up to 3
            // give 2 × 3 = 6 wood. Never less than 1.
            return Mathf.Max(1, table.m_dropMax * most);
        }

        // ── Its face in the build menus ────────────────────────────────────────────────────
        //   Each is rendered once and kept; a render that failed falls back to the item's icon.

        private static readonly Dictionary<string, Sprite> Icons = new();

        private static Sprite Icon(GameObject prefab, ItemDrop fallback)
        {
            if (!Icons.TryGetValue(prefab.name, out var sprite))
            {
                try
                {
                    sprite = RenderManager.Instance.Render(new RenderManager.RenderRequest(prefab)
                    {
                        Rotation = RenderManager.IsometricRotation,
                        UseCache = true,
                        TargetPlugin = new BepInPlugin(Plugin.Guid, Plugin.Name, Plugin.Version),
                    });
                }
                catch (System.Exception e) { Log.Warning($"No icon for {prefab.name}: {e.Message}"); }
                // A null sprite is stored as well, so a failed render is not retried and the
                // item's icon is used from then on.
                Icons[prefab.name] = sprite; // once: a render that came to nothing is not tried again
            }
            // For decorations the fallback is the wood icon.
            return sprite != null ? sprite : fallback.m_itemData.GetIcon();
        }

        // Only what a player planted can be taken away again; wild ones stay.
        [HarmonyPatch(typeof(Player), "CheckCanRemovePiece"), HarmonyPostfix]
        private static void OnlyPlanted(Piece piece, ref bool __result)
        {
            // This only ever takes permission away, never grants it, and only for our wild pieces
            // that no player placed.
            if (__result && piece != null && OurWildPieces.Contains(Utils.GetPrefabName(piece.gameObject)) && !piece.IsPlacedByPlayer())
                __result = false;
        }

        // ── Saplings of other biomes ──────────────────────────────────────────────────────

        // A sapling the cultivator plants, the trees it may grow into, and what it costs.
        private sealed class SaplingDef
        {
            public string Name, Token;
            public Heightmap.Biome Home;
            public string[] Grows;
            public (string Item, int Amount)[] Cost;
            public bool TolerateHeat;
        }

        private static readonly SaplingDef[] Saplings =
        {
            new()
            {
                Name  = "LetsBuild_Sapling_Ancient",
                Token = "lb_sapling_ancient",
                Home  = Heightmap.Biome.Swamp,
                Grows = new[] { "SwampTree1" },
                Cost  = new[] { ("AncientSeed", 1) },
            },
            new()
            {
                Name  = "LetsBuild_Sapling_Ygga",
                Token = "lb_sapling_ygga",
                Home  = Heightmap.Biome.Mistlands,
                Grows = new[] { "YggaShoot1", "YggaShoot2", "YggaShoot3" },
                Cost  = new[] { ("Sap", 1) },
            },
            new()
            {
                Name  = "LetsBuild_Sapling_AutumnBirch",
                Token = "lb_sapling_autumnbirch",
                Home  = Heightmap.Biome.None,
                Grows = new[] { "Birch1_aut", "Birch2_aut" },
                Cost  = new[] { ("BirchSeeds", 1) },
            },
            new()
            {
                Name  = "LetsBuild_Sapling_Ashwood",
                Token = "lb_sapling_ashwood",
                Home  = Heightmap.Biome.AshLands,
                Grows = new[] { "AshlandsTree3", "AshlandsTree4", "AshlandsTree5", "AshlandsTree6_big" },
                Cost  = new[] { ("BeechSeeds", 1), ("SulfurStone", 1) },
                TolerateHeat = true,
            },
        };

        /// <summary>
        /// Every extra sapling also grows here; the autumn birch's home is None, so it grows only
        /// in these three.
        /// </summary>
        private const Heightmap.Biome Temperate = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains;

        private static readonly List<Piece> OurSaplings = new();

        // Each is a copy of the beech sapling that grows other trees, added to the cultivator.
        private static void CreateSaplings()
        {
            // Unsubscribing keeps the saplings from being cloned again if the event fires more
            // than once.
            PrefabManager.OnVanillaPrefabsAvailable -= CreateSaplings;

            foreach (var def in Saplings)
            {
                var grows = new List<GameObject>();
                foreach (var name in def.Grows)
                {
                    var tree = PrefabManager.Instance.GetPrefab(name);
                    if (tree != null) grows.Add(tree); else Log.Warning($"{def.Name}: the game has no {name}.");
                }

                // Only the first cost item must exist; its icon becomes the sapling's icon.
                var seed = ItemOf(def.Cost[0].Item);
                if (grows.Count == 0 || seed == null) { Log.Warning($"{def.Name} not created; its tree or seed is missing."); continue; }

                // The clone keeps the beech sapling's other Plant values, such as its grow time
                // and radius.
                var prefab = PrefabManager.Instance.CreateClonedPrefab(def.Name, "Beech_Sapling");
                var plant  = prefab != null ? prefab.GetComponent<Plant>() : null;
                if (plant == null) { Log.Warning($"{def.Name} not created; the beech sapling could not be copied."); continue; }

                plant.m_name         = $"${def.Token}";
                plant.m_grownPrefabs = grows.ToArray();
                // Flags are OR-ed, so the sapling grows at home and in the temperate biomes.
                plant.m_biome        = def.Home | Temperate; // and the temperate ones
                plant.m_tolerateHeat = def.TolerateHeat;

                var cost = new List<Jotunn.Configs.RequirementConfig>();
                // Unlike the wild pieces, these saplings give their cost back when removed.
                foreach (var (item, amount) in def.Cost) cost.Add(new() { Item = item, Amount = amount, Recover = true });

                var custom = new Jotunn.Entities.CustomPiece(prefab, false, new Jotunn.Configs.PieceConfig
                {
                    Name        = $"${def.Token}",
                    Description = $"${def.Token}_desc",
                    PieceTable  = Jotunn.Configs.PieceTables.Cultivator,
                    Category    = Jotunn.Configs.PieceCategories.Misc,
                    Icon        = seed.m_itemData.GetIcon(),
                    Requirements = cost.ToArray(),
                });

                // A sapling the manager refuses is not tracked, so the setting never toggles it.
                if (PieceManager.Instance.AddPiece(custom)) OurSaplings.Add(custom.Piece);
            }

            ApplySaplings();
            Log.Info($"{OurSaplings.Count} new saplings registered.");
        }

        private static void ApplySaplings()
        {
            // Saplings stay in the cultivator's table; the setting turns them on and off through
            // m_enabled.
            foreach (var piece in OurSaplings)
                if (piece != null) piece.m_enabled = Settings.ExtraSaplings.Value;
        }

        // ── The growing rules ────────────────────────────────────────────────────────────

        /// <summary>  What a plant's own prefab says of itself. </summary>
        private sealed class Facts
        {
            public bool Crop;
            public Heightmap.Biome Biome;
            public bool NeedsCultivation;
        }

        /// <summary>  Every plant asked about, cached, because nothing changes once placed. </summary>
        private static readonly ConditionalWeakTable<Plant, Facts> PlantFacts = new();

        public static Heightmap.Biome Biome(Plant plant)
        {
            var facts = FactsOf(plant);
            // && binds tighter than ||: a crop follows the crop setting, anything else the sapling
            // setting.
            return facts.Crop && Settings.CropsAnyBiome.Value || !facts.Crop && Settings.SaplingsAnyBiome.Value
                ? Heightmap.Biome.Meadows | Heightmap.Biome.Swamp | Heightmap.Biome.Mountain | Heightmap.Biome.BlackForest
                  | Heightmap.Biome.Plains | Heightmap.Biome.AshLands | Heightmap.Biome.DeepNorth | Heightmap.Biome.Ocean
                  | Heightmap.Biome.Mistlands
                : facts.Biome;
        }

        public static bool NeedsCultivation(Plant plant) => Settings.NeedCultivatedGround.Value && FactsOf(plant).NeedsCultivation;

        // The game's own prefab holds the values before any rule changed them.
        private static Facts FactsOf(Plant plant)
        {
            // Entries go away with their plant, and TryGetValue first keeps Add from meeting a
            // duplicate key.
            if (PlantFacts.TryGetValue(plant, out var facts)) return facts;

            // Without a ZNetScene or a matching prefab, the plant's own values are used, which the
            // rules may have changed already.
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(plant.gameObject)) : null;
            var original = prefab != null ? prefab.GetComponent<Plant>() : null;

            facts = new Facts
            {
                // A crop grows into something that can be picked; a sapling grows into a tree.
                Crop = plant.m_grownPrefabs is { Length: > 0 } grown && grown[0] != null && grown[0].GetComponent<Pickable>() != null,

                // The rules may have changed the plant's own values already; the game's own prefab
                // knows the unchanged truth.
                Biome            = original != null ? original.m_biome               : plant.m_biome,
                NeedsCultivation = original != null ? original.m_needCultivatedGround : plant.m_needCultivatedGround,
            };
            // Facts are cached only when the prefab was found, so a later call can still reach the
            // unchanged values.
            if (original != null) PlantFacts.Add(plant, facts);
            return facts;
        }

        // The rules are set before the plant checks how it is doing.
        [HarmonyPatch(typeof(Plant), "UpdateHealth"), HarmonyPrefix]
        private static void Rules(Plant __instance)
        {
            // These writes go into the live plant on every health update, which is why FactsOf
            // reads the prefab instead.
            __instance.m_biome = Biome(__instance);
            __instance.m_needCultivatedGround = NeedsCultivation(__instance);
        }

        // Without the open-sky rule, no plant has a roof over it.
        [HarmonyPatch(typeof(Plant), "HaveRoof"), HarmonyPrefix]
        private static bool Roof(ref bool __result)
        {
            // Returning true runs the game's own roof check; returning false skips it and keeps
            // the forced result.
            if (Settings.NeedOpenSky.Value) return true;
            __result = false;
            return false;
        }

        [HarmonyPatch(typeof(Plant), "HaveGrowSpace"), HarmonyPrefix]
        private static bool Space(ref bool __result)
        {
            // Skipping the game's check here reports room to grow whatever is nearby.
            if (Settings.NeedGrowSpace.Value) return true;
            __result = true;
            return false;
        }

        private static bool IsCrop(Plant plant) => FactsOf(plant).Crop;

        [HarmonyPatch(typeof(Plant), "GetGrowTime"), HarmonyPostfix]
        private static void GrowTime(Plant __instance, ref float __result) =>
            __result *= IsCrop(__instance) ? Settings.CropGrowTime.Value : Settings.SaplingGrowTime.Value;

        // ── The cultivated-ground flag of a selected plant ────────────────────────────────
        // The flag each selected plant piece came with is remembered, and the piece and the
        // placement ghost's copy both get it only while the cultivated-ground rule is on.
        private static readonly Dictionary<Piece, bool> CultivatedOnly = new();

        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost"), HarmonyPrefix]
        private static void GroundRule(Player __instance)
        {
            // Only the local player's placement ghost is handled.
            if (__instance != Player.m_localPlayer) return;
            var selected = PlayerAccess.SelectedPiece(__instance);
            if (selected == null || selected.GetComponent<Plant>() == null) return;

            // The first value seen is kept, because the line below overwrites the piece's own
            // flag.
            if (!CultivatedOnly.TryGetValue(selected, out var asMade))
            {
                asMade = selected.m_cultivatedGroundOnly; // remember it before it is taken off
                CultivatedOnly[selected] = asMade;
            }
            // With the rule off no plant piece needs cultivated ground; with it on, each keeps its
            // first-seen flag.
            var need = asMade && Settings.NeedCultivatedGround.Value;
            selected.m_cultivatedGroundOnly = need;

            // The placement ghost carries its own copy of the flag.
            var ghost = PlayerAccess.Ghost(__instance);
            var placed = ghost != null ? ghost.GetComponent<Piece>() : null;
            if (placed != null) placed.m_cultivatedGroundOnly = need;
        }

        // ── Shared ─────────────────────────────────────────────────────────────────────────

        private static PieceTable CultivatorTable()
        {
            var cultivator = ItemOf("Cultivator");
            // Null when there is no cultivator item; then no wild plant or decoration is listed.
            return cultivator != null ? cultivator.m_itemData.m_shared.m_buildPieces : null;
        }

        private static ItemDrop ItemOf(string name)
        {
            // ObjectDB is asked first; PrefabManager is the fallback when ObjectDB is absent or
            // lacks the item.
            if (ObjectDB.instance != null)
            {
                var prefab = ObjectDB.instance.GetItemPrefab(name);
                if (prefab != null) return prefab.GetComponent<ItemDrop>();
            }
            var any = PrefabManager.Instance.GetPrefab(name);
            return any != null ? any.GetComponent<ItemDrop>() : null;
        }

        private static Piece PieceOf(string name)
        {
            var prefab = PrefabManager.Instance.GetPrefab(name);
            return prefab != null ? prefab.GetComponent<Piece>() : null;
        }
    }
}
