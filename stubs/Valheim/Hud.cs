// Stand-in for Valheim's HUD: Hud (the build cost panel, and the `hud` report), KeyHints with its build-hint
// bar, UIInputHint, InventoryGui.SetupRequirement and Localize. UI objects keep what is set; nothing is drawn.
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class Hud : MonoBehaviour
{
    public static Hud instance;

    public GameObject m_buildHud;
    public GameObject[] m_requirementItems;

    /// <summary>
    /// Always false here; the game's reports whether the build piece selection window is open.
    /// </summary>
    public static bool IsPieceSelectionVisible() => false;

    /// <summary>
    /// Always false here, as if no radial menu were ever open.
    /// </summary>
    public static bool InRadial() => false;

    // The requirement slots: an icon, a name and an amount each.
    private void Awake()
    {
        instance = this;
        m_buildHud = Ui("BuildHud", transform, 400f, 100f).gameObject;
        m_requirementItems = new GameObject[5];
        for (int i = 0; i < m_requirementItems.Length; i++)
        {
            Transform slot = Ui("res" + i, m_buildHud.transform, 70f, 90f);
            Ui("res_icon", slot, 40f, 40f).gameObject.AddComponent<Image>();
            Text(slot, "res_name", "", false);
            Text(slot, "res_amount", "", false);
            slot.gameObject.SetActive(false);
            m_requirementItems[i] = slot.gameObject;
        }
    }

    private void OnDestroy()
    {
        if (ReferenceEquals(instance, this))
        {
            instance = null;
        }
    }

    // After the player's Update, so the panel shows this frame's selection.
    private void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        SetupPieceInfo(player != null && player.InPlaceMode() ? player.GetSelectedPiece() : null);
    }

    /// <summary>
    /// Empty here; in the game it flashes the stamina bar.
    /// </summary>
    public void StaminaBarEmptyFlash()
    {
    }

    public void SetupPieceInfo(Piece piece)
    {
        for (int i = 0; i < m_requirementItems.Length; i++)
        {
            if (piece != null && i < piece.m_resources.Length)
            {
                InventoryGui.SetupRequirement(m_requirementItems[i].transform, piece.m_resources[i], Player.m_localPlayer, false, 0);
            }
            else
            {
                m_requirementItems[i].SetActive(false);
            }
        }
    }

    // Lines under the canvas beside the game's own bar and cost panel (a label, then key parts), then the cost.
    public void Report(TextWriter output)
    {
        GameObject hints = GetComponent<KeyHints>().m_buildHints;
        foreach (Transform panel in Active(transform))
        {
            if (panel.gameObject != m_buildHud && panel.gameObject != hints)
            {
                foreach (Transform row in Active(panel))
                {
                    ReportLine(row, output);
                }
            }
        }

        foreach (GameObject slot in m_requirementItems)
        {
            if (slot.activeSelf)
            {
                output.WriteLine("cost: " + slot.transform.Find("res_name").GetComponent<TMP_Text>().text + " " +
                    slot.transform.Find("res_amount").GetComponent<TMP_Text>().text);
            }
        }
    }

    private static void ReportLine(Transform row, TextWriter output)
    {
        string line = null;
        foreach (Transform part in Active(row))
        {
            TMP_Text own = part.GetComponent<TMP_Text>();
            if (line == null)
            {
                line = own != null ? "hint: " + Plain(own.text) : null;
            }
            else if (own == null)
            {
                foreach (TMP_Text key in part.GetComponentsInChildren<TMP_Text>())
                {
                    line += " [" + Plain(key.text) + "]";
                }
            }
        }

        if (line != null)
        {
            output.WriteLine(line);
        }
    }

    private static IEnumerable<Transform> Active(Transform parent)
    {
        for (int i = 0; i < parent.childCount; i++)
        {
            if (parent.GetChild(i).gameObject.activeSelf)
            {
                yield return parent.GetChild(i);
            }
        }
    }

    private static string Plain(string text) => Regex.Replace(text ?? "", "<[^>]*>", "");

    // A UI object of that size, centred in its parent or x to the right of the centre.
    internal static RectTransform Ui(string name, Transform parent, float width, float height, float x = 0f)
    {
        RectTransform rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rect.SetParent(parent, false);
        rect.sizeDelta = new Vector2(width, height);
        rect.anchoredPosition = new Vector2(x, 0f);
        return rect;
    }

    internal static TMP_Text Text(Transform parent, string name, string text, bool localize, float x = 0f)
    {
        TMP_Text label = Ui(name, parent, 100f, 30f, x).gameObject.AddComponent<TextMeshProUGUI>();
        label.text = text;
        if (localize)
        {
            label.gameObject.AddComponent<Localize>();
        }

        return label;
    }
}

// The game's build-hint bar, shown while the local player is in build mode.
public partial class KeyHints : MonoBehaviour
{
    public GameObject m_buildHints;

    private void Awake()
    {
        RectTransform root = gameObject.AddComponent<RectTransform>();
        root.sizeDelta = new Vector2(Screen.width, Screen.height);
        RectTransform bar = Hud.Ui("BuildHints", root, 520f, 50f);
        bar.anchorMin = bar.anchorMax = bar.pivot = new Vector2(1f, 0f);
        bar.anchoredPosition = Vector2.zero;
        Transform keyboard = Hud.Ui("Keyboard", bar, 520f, 50f);
        bar.gameObject.AddComponent<UIInputHint>().m_mouseKeyboardHint = keyboard.gameObject;
        Entry(keyboard, "Place", "Mouse0", -170f);
        Entry(keyboard, "Remove", "Mouse2", 0f);
        Image mouse = Hud.Ui("mouse", Entry(keyboard, "Rotate", null, 170f), 40f, 40f, 55f).gameObject.AddComponent<Image>();
        mouse.sprite = Sprite.Create(new Texture2D(32, 48), new Rect(0f, 0f, 32f, 48f), new Vector2(0.5f, 0.5f));
        mouse.preserveAspect = true;
        m_buildHints = bar.gameObject;
        m_buildHints.SetActive(false);
    }

    // A hint in the bar: its label, then its key on a background.
    private static Transform Entry(Transform keyboard, string label, string key, float x)
    {
        Transform entry = Hud.Ui(label, keyboard, 160f, 40f, x);
        Hud.Text(entry, "Text", label, true, -30f);
        if (key != null)
        {
            Transform background = Hud.Ui("key_bkg", entry, 40f, 40f, 55f);
            background.gameObject.AddComponent<Image>();
            Hud.Text(background, "Key", key, false);
        }

        return entry;
    }

    public void Start()
    {
        Update();
    }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        bool show = player != null && player.InPlaceMode();
        if (m_buildHints.activeSelf != show)
        {
            m_buildHints.SetActive(show);
        }
    }
}

public partial class UIInputHint : MonoBehaviour
{
    public GameObject m_mouseKeyboardHint;
}

public partial class InventoryGui : MonoBehaviour
{
    // Fills a requirement slot (res_icon, res_name, res_amount); a slot with nothing to pay stays hidden.
    public static bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality,
        int craftMultiplier = 1)
    {
        // player, craft and quality are ignored: the amount is m_amount times craftMultiplier, and
        // unlike the game the amount is never coloured for a player who lacks the item.
        int amount = req.m_resItem != null ? req.m_amount * craftMultiplier : 0;
        elementRoot.gameObject.SetActive(amount > 0);
        if (amount <= 0)
        {
            return false;
        }

        ItemDrop.ItemData item = req.m_resItem.m_itemData;
        elementRoot.Find("res_icon").GetComponent<Image>().sprite = item.GetIcon();
        elementRoot.Find("res_name").GetComponent<TMP_Text>().text = Localization.instance.Localize(item.m_shared.m_name);
        elementRoot.Find("res_amount").GetComponent<TMP_Text>().text = amount.ToString();
        return true;
    }
}

// Localizes the text of its TMP_Text once, when it wakes.
public partial class Localize : MonoBehaviour
{
    private void Awake()
    {
        TMP_Text text = GetComponent<TMP_Text>();
        text.text = Localization.instance.Localize(text.text);
    }
}
