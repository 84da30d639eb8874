// Stand-in for the player at the keyboard: the typed commands of STANDIN.md, one a line, acting through
// the game's input and methods; each acting command runs frames after it acts; one `name: value` line a fact.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

public static class Commands
{
    private static readonly int AimMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece",
        "piece_nonsolid", "terrain", "item", "vehicle");

    private static TextWriter o;

    // Words split at spaces; "double quotes" hold spaces; # starts a comment.
    public static List<string> Parse(string line)
    {
        var words = new List<string>();
        StringBuilder word = null;
        bool quoted = false;
        foreach (char c in line)
        {
            if (c == '"')
            {
                quoted = !quoted;
                word ??= new StringBuilder();
            }
            else if (!quoted && c == '#')
            {
                break;
            }
            else if (!quoted && char.IsWhiteSpace(c))
            {
                if (word != null)
                {
                    words.Add(word.ToString());
                }

                word = null;
            }
            else
            {
                (word ??= new StringBuilder()).Append(c);
            }
        }

        if (word != null)
        {
            words.Add(word.ToString());
        }

        return words;
    }

    // Runs one line; false on `quit`.
    public static bool Execute(string line, TextWriter output)
    {
        List<string> a = Parse(line);
        o = output;
        try
        {
            return a.Count == 0 || a[0] != "quit" && Run(a[0].ToLowerInvariant(), a, Player.m_localPlayer);
        }
        catch (Exception e)
        {
            Say("error", a[0] + ": " + e.Message);
            return true;
        }
    }

    private static bool Run(string command, List<string> a, Player p)
    {
        string Arg(int i) => i < a.Count ? a[i] : throw new ArgumentException("missing argument " + i);
        float Num(int i) => float.Parse(Arg(i), CultureInfo.InvariantCulture);
        Vector3 Vec(int i) => new Vector3(Num(i), Num(i + 1), Num(i + 2));
        Inventory inv = p.GetInventory();
        switch (command)
        {
            case "give":
                GameObject item = ObjectDB.instance.GetItemPrefab(Arg(1));
                if (item == null || !inv.AddItem(item, a.Count > 2 ? (int)Num(2) : 1))
                {
                    Say("give", item == null ? "no item " + a[1] : "no room");
                }

                break;
            case "craft":
                Craft(p, Arg(1));
                break;
            case "spawn":
                GameObject prefab = ZNetScene.instance.GetPrefab(Arg(1));
                if (prefab == null)
                {
                    Say("spawn", "no prefab " + a[1]);
                    break;
                }

                float y = a.Count > 4 ? Num(4) : Mathf.Max(0f, Character.GroundY(new Vector3(Num(2), 1000f, Num(3))));
                GameObject go = Object.Instantiate(prefab, new Vector3(Num(2), y, Num(3)), Quaternion.identity);
                Say("spawned", a[1] + " " + V(go.transform.position));
                break;
            case "pos":
                p.transform.position = Vec(1);
                p.m_body.linearVelocity = Vector3.zero;
                p.m_maxAirAltitude = Num(2);
                Game.Frame();
                break;
            case "look":
                Vector3 d = Vec(1) - p.m_eye.position;
                float yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
                float pitch = -Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg;
                p.SetMouseLook(new Vector2(Mathf.DeltaAngle(p.m_lookYaw, yaw), p.m_lookPitch - pitch));
                Game.Frame();
                break;
            case "equip":
                ItemDrop.ItemData held = inv.GetAllItems().FirstOrDefault(i => ItemName(i) == Arg(1));
                if (held == null || !p.EquipItem(held))
                {
                    Say("equip", held == null ? "no " + a[1] + " in the inventory" : "refused");
                }

                break;
            case "unequip":
                p.UnequipItem(p.m_rightItem);
                break;
            case "build":
                if (!p.SelectPiece(Arg(1)))
                {
                    Say("build", "no " + a[1] + " in the held tool's pieces");
                }

                break;
            case "scroll":
                for (int i = (int)Num(1); i != 0; i -= Math.Sign(i))
                {
                    ZInput.SetMouse(Vector2.zero, Math.Sign(i));
                    Game.Frame();
                }

                break;
            case "click":
            case "remove":
            case "use":
            case "key":
                Press(command == "key" ? Arg(1) : command == "click" ? "Attack" : command, true, true);
                break;
            case "hold":
            case "release":
                Press(Arg(1), command == "hold", command == "release");
                break;
            case "mouse":
                ZInput.SetMouse(new Vector2(Num(1), Num(2)), 0f);
                Game.Frame();
                break;
            case "wait":
                for (int i = Mathf.Max(1, Mathf.RoundToInt(Num(1) / Game.FrameTime)); i > 1; i--)
                {
                    Game.Frame();
                }

                break;
            case "skip":
                ZNet.instance.AddTime(Num(1));
                break;
            case "env":
                EnvMan.instance.m_debugEnv = a.Count > 1 ? a[1] : "";
                break;
            case "damage":
                WearNTear piece = Aim(out RaycastHit hit) ? hit.collider.GetComponentInParent<WearNTear>() : null;
                if (piece == null)
                {
                    Say("damage", "no piece aimed at");
                    break;
                }

                float left = piece.GetHealthPercentage() * 100f - Num(1);
                piece.Damage(Num(1));
                Say("damage", piece.name.Replace("(Clone)", "") + (left > 0f ? " health " + left.ToString("0") + " %" : " destroyed"));
                break;
            case "admin":
                SynchronizationManager.Instance.SetAdmin(Arg(1) == "on");
                break;
            case "sync":
                SynchronizationManager.Instance.Receive(Setting(Arg(1), Arg(2)), Arg(3));
                break;
            case "config":
                Setting(Arg(1), Arg(2)).SetSerializedValue(Arg(3));
                break;
            case "save":
                Say("saved", Game.SaveCharacter());
                return true;
            case "status":
                Status(p);
                return true;
            case "inv":
                foreach (ItemDrop.ItemData i in inv.GetAllItems())
                {
                    Say("item", ItemName(i) + " x" + i.m_stack + (i.m_shared.m_useDurability ? " durability " + F(i.m_durability) : ""));
                }

                return true;
            case "hover":
                Hoverable hoverable = p.m_hovering != null ? p.m_hovering.GetComponentInParent<Hoverable>() : null;
                foreach (string line in hoverable == null ? new[] { "nothing" } : Localization.instance.Localize(hoverable.GetHoverText()).Split('\n'))
                {
                    Say("hover", line.TrimEnd());
                }

                return true;
            case "hud":
                Hud.instance.Report(o);
                return true;
            case "near":
                Near(p, Num(1));
                return true;
            default:
                Say("error", "unknown command " + command);
                return true;
        }

        Game.Frame();
        return true;
    }

    public static string ItemName(ItemDrop.ItemData item) => item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;

    private static void Say(string name, string value) => o.WriteLine(name + ": " + value);

    private static string F(float value) => (Math.Round(value, 2) + 0.0).ToString("0.00", CultureInfo.InvariantCulture);

    private static string Angle(float degrees) => F(Mathf.Repeat((float)Math.Round(degrees, 2), 360f));

    private static string V(Vector3 v) => F(v.x) + " " + F(v.y) + " " + F(v.z);

    // `key`: down and held for a frame, then let go (seen the next frame); `hold` and `release` one each.
    private static void Press(string name, bool down, bool up)
    {
        if (!ZInput.TryParse(name, out KeyCode key))
        {
            throw new ArgumentException("no key or button " + name);
        }

        if (down)
        {
            ZInput.Press(key);
        }

        if (down && up)
        {
            Game.Frame();
        }

        if (up)
        {
            ZInput.Release(key);
        }
    }

    // By its enabled recipe, with its station within reach and the resources, which it uses up.
    private static void Craft(Player p, string name)
    {
        Recipe recipe = ObjectDB.instance.m_recipes.Where(r => r.m_item != null && r.m_item.name == name)
            .OrderBy(r => !r.m_enabled).FirstOrDefault();
        Inventory inv = p.GetInventory();
        string refused = recipe == null ? "no recipe"
            : !recipe.m_enabled ? "recipe disabled"
            : recipe.m_craftingStation != null &&
              CraftingStation.HaveBuildStationInRange(recipe.m_craftingStation.m_name, p.transform.position) == null
                ? "no " + recipe.m_craftingStation.name + " near"
            : recipe.m_resources.Any(q => inv.CountItems(q.m_resItem.m_itemData.m_shared.m_name) < q.m_amount)
                ? "missing resources"
            : null;
        if (refused == null)
        {
            p.ConsumeResources(recipe.m_resources, 0);
            refused = inv.AddItem(recipe.m_item.gameObject, recipe.m_amount) ? null : "no room";
        }

        Say("craft", refused == null ? "crafted " + name : "refused: " + refused);
    }

    private static ConfigEntryBase Setting(string section, string key)
    {
        var definition = new ConfigDefinition(section, key);
        foreach (PluginInfo plugin in Chainloader.PluginInfos.Values)
        {
            if (plugin.Instance != null && plugin.Instance.Config.ContainsKey(definition))
            {
                return plugin.Instance.Config[definition];
            }
        }

        throw new ArgumentException("no setting [" + section + "] " + key);
    }

    private static bool Aim(out RaycastHit hit)
    {
        Transform cam = GameCamera.instance.transform;
        return Physics.Raycast(cam.position, cam.forward, out hit, 100f, AimMask, QueryTriggerInteraction.Ignore);
    }

    private static void Status(Player p)
    {
        Transform cam = GameCamera.instance.transform;
        GameObject ghost = p.m_placementGhost;
        Piece selected = p.InPlaceMode() ? p.GetSelectedPiece() : null;
        ItemDrop.ItemData held = p.m_rightItem;
        Say("position", V(p.transform.position));
        Say("camera", V(cam.position) + " pitch " + F(Mathf.DeltaAngle(0f, cam.eulerAngles.x)) + " yaw " + Angle(cam.eulerAngles.y));
        Say("ground", Bool(p.IsOnGround()));
        Say("fly", Bool(p.InDebugFlyMode()));
        Say("cheat", Bool(Terminal.m_cheat));
        Say("debug", Bool(Player.m_debugMode));
        Say("nocost", Bool(p.NoCostCheat()));
        Say("visible", Bool(p.GetComponentsInChildren<Renderer>().Any(r => r.enabled)));
        Say("health", F(p.GetHealth()));
        Say("stamina", F(p.m_stamina));
        Say("eitr", F(p.m_eitr));
        Say("held", held == null ? "none" : ItemName(held) + (held.m_shared.m_useDurability ? " durability " + F(held.m_durability) : " no wear"));
        Say("piece", selected != null ? selected.name : "none");
        Say("ghost", ghost != null && ghost.activeSelf
            ? V(ghost.transform.position) + " rotation " + Angle(ghost.transform.eulerAngles.y) + " " + p.m_placementStatus
            : "none");
    }

    private static string Bool(bool value) => value ? "true" : "false";

    // The objects around the aim point, nearest first, and the lines drawn there.
    private static void Near(Player p, float range)
    {
        Vector3 aim = Aim(out RaycastHit hit) ? hit.point : GameCamera.instance.transform.position;
        Say("aim", V(aim));
        IEnumerable<Transform> roots = Object.FindObjectsByType<Transform>(FindObjectsSortMode.None)
            .Where(t => t.parent == null && t.gameObject.activeInHierarchy && t != p.transform && t.GetComponent<Heightmap>() == null
                && (t.GetComponentInChildren<Collider>() != null || t.GetComponent<Piece>() != null)
                && Vector3.Distance(t.position, aim) <= range)
            .OrderBy(t => Vector3.Distance(t.position, aim));
        foreach (Transform t in roots)
        {
            var line = new StringBuilder(t.name.Replace("(Clone)", "") + " " + V(t.position));
            Pickable pickable = t.GetComponent<Pickable>();
            WearNTear wear = t.GetComponent<WearNTear>();
            Plant plant = t.GetComponent<Plant>();
            Beehive hive = t.GetComponent<Beehive>();
            Piece piece = t.GetComponent<Piece>();
            ZNetView view = t.GetComponent<ZNetView>();
            if (pickable != null) line.Append(pickable.GetPicked() ? " picked" : " ripe");
            if (wear != null) line.Append(" health " + (wear.GetHealthPercentage() * 100f).ToString("0") + " %");
            if (plant != null) line.Append(" grown " + (Mathf.Clamp01((float)plant.TimeSincePlanted() / plant.GetGrowTime()) * 100f).ToString("0") + " %");
            if (hive != null) line.Append(" honey " + hive.GetHoneyLevel());
            if (piece != null && (view == null || !view.IsValid())) line.Append(piece.m_invalidPlacementHighlight ? " invalid" : " valid");
            string children = string.Join(" ", Enumerable.Range(0, t.childCount).Select(t.GetChild)
                .Where(c => c.gameObject.activeSelf && c.GetComponent<Renderer>() != null).Select(c => c.name));
            Say("object", line + (children.Length > 0 ? " children: " + children : ""));
        }

        foreach (LineRenderer lr in Object.FindObjectsByType<LineRenderer>(FindObjectsSortMode.None))
        {
            Vector3[] points = Enumerable.Range(0, lr.positionCount)
                .Select(i => lr.useWorldSpace ? lr.GetPosition(i) : lr.transform.TransformPoint(lr.GetPosition(i))).ToArray();
            if (lr.enabled && lr.gameObject.activeInHierarchy && points.Any(q => Vector3.Distance(q, aim) <= range))
            {
                float alpha = lr.startColor.a * lr.colorGradient.alphaKeys.Max(k => k.alpha);
                Say("object", lr.name + " line " + V(points[0]) + " " + V(points[points.Length - 1]) + " alpha " + F(alpha));
            }
        }
    }
}
