// Stand-in for Valheim's small shared pieces: Interactable, Hoverable, Utils, Localization (English),
// Skills, Game, Terminal and PlayerProfile (their static switches; the host adds the rest).
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

public interface Interactable
{
    bool Interact(Humanoid character, bool repeat, bool alt);
}

public interface Hoverable
{
    string GetHoverText();
}

public static partial class Utils
{
    // The prefab's name of a copy: up to the first space or parenthesis ("Wood(Clone)" is "Wood").
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int end = name.IndexOfAny(new[] { '(', ' ' });
        return end >= 0 ? name.Substring(0, end) : name;
    }

    public static float DistanceXZ(Vector3 a, Vector3 b)
    {
        return new Vector2(a.x - b.x, a.z - b.z).magnitude;
    }
}

public partial class Localization
{
    private static Localization s_instance;

    public static Localization instance => s_instance ?? (s_instance = new Localization());

    public static event System.Action OnLanguageChange;

    private static readonly Regex Token = new Regex(@"\$(\w+)");

    // The game's own English words for the tokens the mod and the game show; others come by AddWord.
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>
    {
        { "msg_missingrequirement", "Missing requirement" },
        { "msg_missingstation", "Required station not in range" },
        { "msg_nobuildzone", "A mysterious power prevents building here" },
        { "msg_privatezone", "This area is protected" },
        { "msg_invalidplacement", "Invalid placement" },
        { "msg_needcultivated", "Needs cultivated ground" },
        { "msg_needdirt", "Needs dirt" },
        { "msg_wrongbiome", "Wrong biome" },
        { "msg_broken", "Broken" },
        { "msg_repaired", "Repaired" },
        { "msg_doesnotneedrepair", "doesn't need repair" },
        { "piece_plant_wrongbiome", "Wrong biome" },
        { "piece_plant_notcultivated", "Needs cultivated ground" },
        { "piece_plant_toohot", "Too hot" },
        { "piece_plant_toocold", "Too cold" },
        { "piece_plant_nosun", "Needs sunlight" },
        { "piece_plant_nospace", "Not enough space" },
        { "piece_plant_nowall", "Needs something to climb" },
        { "KEY_Use", "E" },
        { "inventory_pickup", "Pick" },
        { "piece_beehive_extract", "Extract honey" },
        { "piece_beehive_area", "Bees need a better biome" },
        { "piece_beehive_freespace", "Bees need more space" },
        { "button_lshift", "Shift" },
        { "button_rshift", "Right Shift" },
        { "button_lalt", "Alt" },
        { "button_ralt", "Right Alt" },
        { "button_lctrl", "Ctrl" },
        { "button_rctrl", "Right Ctrl" },
        { "button_space", "Space" },
        { "button_return", "Enter" },
        { "button_mouse0", "Left mouse button" },
        { "button_mouse1", "Right mouse button" },
        { "button_mouse2", "Middle mouse button" },
    };

    // Each known $token becomes its word; unknown ones stay as they are.
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        // An unknown token stays as $token in this stub, while Valheim's Localization shows an
        // untranslated word in square brackets.
        return Token.Replace(text, m => m_words.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
    }

    public void AddWord(string key, string text)
    {
        m_words[key] = text;
    }
}

public partial class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None,
        Farming,
    }
}

public partial class Game : MonoBehaviour
{
    public static float m_durabilityRate = 1f;
}

public partial class Terminal : MonoBehaviour
{
    public static bool m_cheat;
}

public partial class PlayerProfile
{
    public static bool s_bypassCheatChecks;
}
