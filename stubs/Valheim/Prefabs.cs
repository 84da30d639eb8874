// Stand-in for the game's prefabs (what ZNetScene and ObjectDB hold): items and tools, the hammer's and the
// cultivator's pieces, plants and what they grow into, wild pickables, decorations, trees, hive and bee box.
using System.Collections.Generic;
using UnityEngine;

public static class Prefabs
{
    // Items as "prefab:token:English word" (tokens without '$').
    private static readonly string[] Items =
    {
        "Wood:item_wood:Wood", "Stone:item_stone:Stone", "Flint:item_flint:Flint", "Resin:item_resin:Resin",
        "Honey:item_honey:Honey", "QueenBee:item_queenbee:Queen bee", "CarrotSeeds:item_carrotseeds:Carrot seeds",
        "Carrot:item_carrot:Carrot", "TurnipSeeds:item_turnipseeds:Turnip seeds", "Turnip:item_turnip:Turnip",
        "BeechSeeds:item_beechseeds:Beech seeds", "BirchSeeds:item_birchseeds:Birch seeds",
        "AncientSeed:item_ancientseed:Ancient seed", "Sap:item_sap:Sap", "SulfurStone:item_sulfurstone:Sulfur",
        "YggdrasilWood:item_yggdrasilwood:Yggdrasil wood", "VineberrySeeds:item_vineberryseeds:Vineberry seeds",
        "Raspberry:item_raspberries:Raspberries", "Blueberries:item_blueberries:Blueberries",
        "Cloudberry:item_cloudberries:Cloudberries", "Lingonberry:item_lingonberries:Lingonberries",
        "Mushroom:item_mushroomcommon:Mushroom", "MushroomYellow:item_mushroomyellow:Yellow mushroom",
        "MushroomBlue:item_mushroomblue:Blue mushroom", "Thistle:item_thistle:Thistle", "Dandelion:item_dandelion:Dandelion",
        "SmokePuff:item_smokepuff:Smoke puff", "Fiddleheadfern:item_fiddlehead:Fiddlehead",
    };

    // Wild pickables: prefab, item, respawn minutes (0: gone when picked), size (1: a bush).
    private static readonly (string, string, float, float)[] Wild =
    {
        ("RaspberryBush", "Raspberry", 300f, 1f), ("BlueberryBush", "Blueberries", 300f, 1f),
        ("CloudberryBush", "Cloudberry", 300f, 1f), ("LingonberryBush", "Lingonberry", 300f, 1f),
        ("Pickable_Mushroom", "Mushroom", 240f, 0.3f), ("Pickable_Mushroom_yellow", "MushroomYellow", 240f, 0.3f),
        ("Pickable_Mushroom_blue", "MushroomBlue", 240f, 0.3f), ("Pickable_Thistle", "Thistle", 240f, 0.4f),
        ("Pickable_Dandelion", "Dandelion", 240f, 0.4f), ("Pickable_SmokePuff", "SmokePuff", 240f, 0.4f),
        ("Pickable_Fiddlehead", "Fiddleheadfern", 240f, 0.4f), ("Pickable_Branch", "Wood", 0f, 0.3f),
        ("Pickable_Flint", "Flint", 0f, 0.3f), ("Pickable_Stone", "Stone", 0f, 0.3f),
    };

    // Decorations: prefab, most picks of their drop table, most Wood a pick gives.
    private static readonly (string, int, int)[] Decorations =
    {
        ("Bush01", 2, 1), ("Bush01_heath", 2, 1), ("Bush02_en", 2, 2), ("shrub_2", 1, 2), ("shrub_2_heath", 1, 2),
        ("FirTree_small", 1, 3), ("FirTree_small_dead", 1, 2), ("Beech_small1", 2, 2), ("Beech_small2", 2, 2),
        ("YggaShoot_small1", 1, 3), ("FernAshlands", 1, 1),
    };

    private static readonly string[] Trees =
    {
        "Beech1", "SwampTree1", "YggaShoot1", "YggaShoot2", "YggaShoot3", "Birch1_aut", "Birch2_aut",
        "AshlandsTree3", "AshlandsTree4", "AshlandsTree5", "AshlandsTree6_big", "VineAsh",
    };

    private static readonly Heightmap.Biome Temperate =
        Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains;

    private static Transform s_root;
    private static List<GameObject> s_made;
    private static Dictionary<string, GameObject> s_byName;
    private static Texture2D s_texture;
    private static Mesh s_mesh;
    private static CraftingStation s_workbench;

    public static List<GameObject> Build()
    {
        GameObject root = new GameObject("_Prefabs");
        root.SetActive(false);
        s_root = root.transform;
        s_made = new List<GameObject>();
        s_byName = new Dictionary<string, GameObject>();
        s_texture = new Texture2D(64, 64);
        s_mesh = BoxMesh(0.15f, 0.5f);

        foreach (string item in Items)
        {
            string[] part = item.Split(':');
            Item(part[0], part[1], part[2], 50);
        }

        PieceTable hammer = Tool("Hammer", "item_hammer", "Hammer", "_HammerPieceTable", Skills.SkillType.None);
        PieceTable cultivator = Tool("Cultivator", "item_cultivator", "Cultivator", "_CultivatorPieceTable", Skills.SkillType.Farming);

        foreach ((string name, string item, float respawn, float size) in Wild)
        {
            Pickable(name, item, respawn, size, size >= 1f ? "Default_small" : "item");
        }

        Pickable("Pickable_Carrot", "Carrot", 0f, 0.3f, "piece_nonsolid");
        Pickable("Pickable_Turnip", "Turnip", 0f, 0.3f, "piece_nonsolid");
        foreach (string name in Trees)
        {
            // Trees are only a trunk collider on the static_solid layer, with no TreeBase, so
            // unlike the game's trees they cannot be chopped down.
            CapsuleCollider trunk = Make(name, "static_solid").AddComponent<CapsuleCollider>();
            trunk.center = new Vector3(0f, 4f, 0f);
            trunk.height = 8f;
            trunk.radius = 0.4f;
        }

        foreach ((string name, int picks, int stack) in Decorations)
        {
            GameObject decoration = Box(Make(name, "Default_small"), new Vector3(0.8f, 1f, 0.8f));
            DropTable drops = decoration.AddComponent<DropOnDestroyed>().m_dropWhenDestroyed;
            drops.m_dropMax = picks;
            drops.m_drops.Add(new DropTable.DropData { m_stackMax = stack });
        }

        GameObject box = Box(Make("BeeBox", "piece"), new Vector3(0.8f, 1f, 0.8f));
        BetrValheim.Bees.BeeBox bees = box.AddComponent<BetrValheim.Bees.BeeBox>();
        bees.m_group = "BeeBox";
        bees.m_queen = true;

        Piece repair = Piece(hammer, "piece_repair", "piece_repair", "Repair", "", Vector3.zero, null);
        repair.m_repairPiece = true;
        Piece bench = Piece(hammer, "piece_workbench", "piece_workbench", "Workbench", "Wood:10", new Vector3(1.5f, 1f, 0.8f));
        bench.gameObject.AddComponent<WearNTear>().m_health = 1000f;
        s_workbench = bench.gameObject.AddComponent<CraftingStation>();
        s_workbench.m_name = bench.m_name;
        bench.m_category = global::Piece.PieceCategory.Crafting;
        bench.m_noInWater = true;

        Snaps(Building(hammer, "wood_floor", "piece_woodfloor", "Wood floor", "Wood:2", new Vector3(2f, 0.2f, 2f)),
            new Vector3(0f, 0.2f, 0f), new Vector3(1f, 0f, 1f));
        Snaps(Building(hammer, "wood_wall", "piece_woodwall", "Wood wall", "Wood:2", new Vector3(2f, 2f, 0.2f)),
            new Vector3(0f, 1f, 0f), new Vector3(1f, 1f, 0f));
        Snaps(Building(hammer, "wood_roof", "piece_woodroof", "Wood roof", "Wood:2", new Vector3(2f, 0.2f, 2f), true),
            Vector3.zero, new Vector3(1f, 0f, 1f));
        Beehive hive = Building(hammer, "Beehive", "piece_beehive", "Beehive", "Wood:10,QueenBee:1", new Vector3(1f, 1.2f, 1f))
            .gameObject.AddComponent<Beehive>();
        hive.m_honeyItem = s_byName["Honey"].GetComponent<ItemDrop>();
        hive.m_biome = Temperate;
        Building(hammer, "guard_stone", "piece_guardstone", "Ward", "Wood:5,Stone:5", new Vector3(0.6f, 1.5f, 0.6f))
            .gameObject.AddComponent<PrivateArea>();
        Building(hammer, "piece_shieldgenerator", "piece_shieldgenerator", "Shield generator", "Wood:10,Stone:10",
            new Vector3(1.5f, 2f, 1.5f)).gameObject.AddComponent<ShieldGenerator>();

        Heightmap.Biome crops = Temperate | Heightmap.Biome.Swamp;
        Plant(cultivator, "sapling_carrot", "piece_sapling_carrot", "Carrot sapling", "CarrotSeeds:1", crops, 4000f, 0.5f, "Pickable_Carrot");
        Plant(cultivator, "sapling_turnip", "piece_sapling_turnip", "Turnip sapling", "TurnipSeeds:1", crops, 4000f, 0.5f, "Pickable_Turnip");
        Plant(cultivator, "Beech_Sapling", "piece_sapling_beech", "Beech sapling", "BeechSeeds:1", Temperate, 3000f, 2f, "Beech1");
        Plant vine = Plant(cultivator, "VineAsh_sapling", "piece_sapling_vineash", "Ashvine sapling", "VineberrySeeds:1",
            Temperate | Heightmap.Biome.AshLands, 3000f, 0.5f, "VineAsh");
        vine.m_attachDistance = 1.8f;
        vine.m_tolerateHeat = true;
        return s_made;
    }

    // A prefab under the root, with a ZNetView unless it is only a selection (layer null).
    private static GameObject Make(string name, string layer)
    {
        GameObject go = Child(s_root, name);
        s_made.Add(go);
        s_byName[name] = go;
        if (layer != null)
        {
            go.layer = LayerMask.NameToLayer(layer);
            go.AddComponent<ZNetView>();
        }

        return go;
    }

    // A box collider standing on the pivot, or centred on it.
    private static GameObject Box(GameObject go, Vector3 size, bool centred = false)
    {
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = size;
        box.center = new Vector3(0f, centred ? 0f : size.y * 0.5f, 0f);
        return go;
    }

    private static Sprite Icon(string name)
    {
        Sprite icon = Sprite.Create(s_texture, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
        icon.name = name;
        return icon;
    }

    private static string Word(string token, string english)
    {
        Localization.instance.AddWord(token, english);
        return "$" + token;
    }

    private static ItemDrop.ItemData.SharedData Item(string name, string token, string english, int stack)
    {
        ItemDrop.ItemData.SharedData shared = Make(name, "item").AddComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_name = Word(token, english);
        shared.m_maxStackSize = stack;
        shared.m_icons = new[] { Icon(name) };
        return shared;
    }

    // A tool that wears (100, 1 a use) and builds from its own piece table.
    private static PieceTable Tool(string name, string token, string english, string tableName, Skills.SkillType skill)
    {
        PieceTable table = Child(s_root, tableName).AddComponent<PieceTable>();
        table.m_skill = skill;
        ItemDrop.ItemData.SharedData shared = Item(name, token, english, 1);
        shared.m_itemType = ItemDrop.ItemData.ItemType.Tool;
        shared.m_buildPieces = table;
        shared.m_useDurability = true;
        shared.m_attack.m_attackStamina = 5f;
        return table;
    }

    // A piece of a table with its name, icon and cost ("Item:amount,..."); a collider of the size, if any.
    private static Piece Piece(PieceTable table, string name, string token, string english, string cost, Vector3 size,
        string layer = "piece", bool centred = false)
    {
        GameObject go = Make(name, layer);
        if (layer != null)
        {
            Box(go, size, centred);
        }

        Piece piece = go.AddComponent<Piece>();
        piece.m_name = Word(token, english);
        piece.m_icon = Icon(name);
        var resources = new List<Piece.Requirement>();
        foreach (string entry in cost.Split(',', System.StringSplitOptions.RemoveEmptyEntries))
        {
            string[] part = entry.Split(':');
            resources.Add(new Piece.Requirement { m_resItem = s_byName[part[0]].GetComponent<ItemDrop>(), m_amount = int.Parse(part[1]) });
        }

        piece.m_resources = resources.ToArray();
        table.m_pieces.Add(go);
        return piece;
    }

    // A piece built at the workbench, with health.
    private static Piece Building(PieceTable table, string name, string token, string english, string cost, Vector3 size,
        bool centred = false)
    {
        Piece piece = Piece(table, name, token, english, cost, size, "piece", centred);
        piece.m_category = global::Piece.PieceCategory.BuildingWorkbench;
        piece.m_craftingStation = s_workbench;
        piece.gameObject.AddComponent<WearNTear>().m_health = 400f;
        return piece;
    }

    // Snap points, tagged "snappoint", at the corners of the box of half size around centre (flat where half is 0).
    private static void Snaps(Piece piece, Vector3 centre, Vector3 half)
    {
        for (int i = 0; i < 8; i++)
        {
            if ((i & 1) != 0 && half.x == 0f || (i & 2) != 0 && half.y == 0f || (i & 4) != 0 && half.z == 0f)
            {
                continue;
            }

            GameObject snap = Child(piece.transform, "_snappoint");
            snap.tag = "snappoint";
            snap.transform.localPosition = centre + new Vector3((i & 1) == 0 ? -half.x : half.x,
                (i & 2) == 0 ? -half.y : half.y, (i & 4) == 0 ? -half.z : half.z);
        }
    }

    // A cultivator plant: a crop (grows into a pickable) needs cultivated ground; a sapling grows into a tree.
    // It is grown between growTime and 5000 s.
    private static Plant Plant(PieceTable table, string name, string token, string english, string cost,
        Heightmap.Biome biome, float growTime, float radius, string grows)
    {
        Piece piece = Piece(table, name, token, english, cost, new Vector3(0.3f, 0.5f, 0.3f), "piece_nonsolid");
        bool crop = s_byName[grows].GetComponent<Pickable>() != null;
        piece.m_groundOnly = true;
        piece.m_cultivatedGroundOnly = crop;
        piece.m_randomInitBuildRotation = true;
        piece.gameObject.AddComponent<Destructible>().m_health = 5f;
        Plant plant = piece.gameObject.AddComponent<Plant>();
        plant.m_name = piece.m_name;
        plant.m_biome = biome;
        plant.m_needCultivatedGround = crop;
        plant.m_growTime = growTime;
        plant.m_growTimeMax = 5000f;
        plant.m_growRadius = radius;
        plant.m_grownPrefabs = new[] { s_byName[grows] };
        plant.m_minScale = crop ? 1f : 0.8f;
        plant.m_maxScale = crop ? 1f : 1.2f;
        plant.m_healthy = Child(piece.transform, "healthy");
        plant.m_unhealthy = Child(piece.transform, "unhealthy");
        plant.m_unhealthy.SetActive(false);
        return plant;
    }

    private static GameObject Child(Transform parent, string name)
    {
        GameObject child = new GameObject(name);
        child.transform.SetParent(parent, false);
        return child;
    }

    // A pickable with a collider, and a part hidden while picked that carries a readable mesh.
    private static void Pickable(string name, string item, float respawn, float size, string layer)
    {
        GameObject go = Box(Make(name, layer), new Vector3(size, size, size));
        Pickable pickable = go.AddComponent<Pickable>();
        pickable.m_itemPrefab = s_byName[item];
        pickable.m_respawnTimeMinutes = respawn;
        pickable.m_hideWhenPicked = Child(go.transform, "visual");
        pickable.m_hideWhenPicked.AddComponent<MeshFilter>().sharedMesh = s_mesh;
        pickable.m_hideWhenPicked.AddComponent<MeshRenderer>();
    }

    // A closed box mesh, w either side of the middle, from y = 0 to y = h.
    private static Mesh BoxMesh(float w, float h)
    {
        var corners = new Vector3[8];
        for (int i = 0; i < 8; i++)
        {
            corners[i] = new Vector3((i & 1) == 0 ? -w : w, (i & 2) == 0 ? 0f : h, (i & 4) == 0 ? -w : w);
        }

        Mesh mesh = new Mesh();
        mesh.name = "pickable_part";
        mesh.vertices = corners;
        mesh.triangles = new[]
        {
            0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5,
        };
        mesh.RecalculateNormals();
        return mesh;
    }
}
