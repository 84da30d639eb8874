// Stand-in for Valheim's PlayerController, GameCamera, ZInput and MessageHud: the body walks and turns by
// the typed input, the camera looks from the eyes, and on-screen messages print as `message: TEXT`.
using System.Collections.Generic;
using UnityEngine;

public partial class PlayerController : MonoBehaviour
{
    public static float m_mouseSens = 1f;
    public static bool m_invertMouse;

    public float m_walkSpeed = 4f;
    private Player m_character;

    private void Awake()
    {
        m_character = GetComponent<Player>();
    }

    private bool TakeInput() => m_character != null && !m_character.IsDead();

    private void FixedUpdate()
    {
        if (!TakeInput() || m_character.InDebugFlyMode())
        {
            return;
        }

        Transform t = m_character.transform;
        Vector3 move = (ZInput.GetButton("Forward") ? t.forward : Vector3.zero)
            - (ZInput.GetButton("Backward") ? t.forward : Vector3.zero)
            + (ZInput.GetButton("Right") ? t.right : Vector3.zero) - (ZInput.GetButton("Left") ? t.right : Vector3.zero);
        // Moves the transform directly, with no physics; the game's PlayerController instead
        // passes the input to the player through SetControls.
        t.position += move.normalized * (m_walkSpeed * Time.deltaTime);
    }

    private void Update()
    {
        Vector2 look = ZInput.GetMouseDelta() * m_mouseSens;
        if (m_invertMouse)
        {
            look.y = -look.y;
        }

        if (look != Vector2.zero && TakeInput())
        {
            m_character.SetMouseLook(look);
        }
    }
}

public partial class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (ReferenceEquals(instance, this))
        {
            instance = null;
        }
    }

    private void LateUpdate()
    {
        UpdateCamera(Time.unscaledDeltaTime);
    }

    // Looks from the eyes the way they look.
    private void UpdateCamera(float dt)
    {
        Player player = Player.m_localPlayer;
        if (player != null && player.m_eye != null)
        {
            transform.SetPositionAndRotation(player.m_eye.position, player.m_eye.rotation);
        }
    }
}

// Keys held, pressed and let go in this frame, buttons as the keys bound to them, the mouse's move and
// wheel: the host sets them (Press, Release, SetMouse) and clears the frame's part after it (EndFrame).
public partial class ZInput
{
    private static readonly Dictionary<string, KeyCode> Buttons = new Dictionary<string, KeyCode>(System.StringComparer.OrdinalIgnoreCase)
    {
        { "Forward", KeyCode.W }, { "Backward", KeyCode.S }, { "Left", KeyCode.A }, { "Right", KeyCode.D },
        { "Jump", KeyCode.Space }, { "Crouch", KeyCode.LeftControl }, { "Use", KeyCode.E },
        { "AltPlace", KeyCode.LeftShift }, { "Attack", KeyCode.Mouse0 }, { "Remove", KeyCode.Mouse2 },
    };

    private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
    private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
    private static Vector2 s_mouse;
    private static float s_scroll;

    public static bool GetKey(KeyCode key, bool logWarning = true) => Held.Contains(key);

    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Down.Contains(key);

    public static bool GetButton(string name) => Buttons.TryGetValue(name, out KeyCode key) && Held.Contains(key);

    public static bool GetButtonDown(string name) => Buttons.TryGetValue(name, out KeyCode key) && Down.Contains(key);

    public static Vector2 GetMouseDelta() => s_mouse;

    public static float GetMouseScrollWheel() => s_scroll;

    public static string KeyCodeToDisplayName(KeyCode key)
    {
        string name = key.ToString();
        foreach (string modifier in new[] { "Shift", "Control", "Alt" })
        {
            if (name.EndsWith(modifier))
            {
                return modifier == "Control" ? "Ctrl" : modifier;
            }
        }

        return name.StartsWith("Alpha") ? name.Substring(5) : name;
    }

    // A button's name or a KeyCode's name.
    public static bool TryParse(string name, out KeyCode key)
    {
        return Buttons.TryGetValue(name, out key) || System.Enum.TryParse(name, true, out key);
    }

    public static void Press(KeyCode key)
    {
        if (Held.Add(key))
        {
            Down.Add(key);
        }
    }

    public static void Release(KeyCode key)
    {
        Held.Remove(key);
    }

    public static void SetMouse(Vector2 delta, float scroll)
    {
        s_mouse = delta;
        s_scroll = scroll;
    }

    public static void EndFrame()
    {
        Down.Clear();
        SetMouse(Vector2.zero, 0f);
    }

    public static void Reset()
    {
        Held.Clear();
        EndFrame();
    }
}

public partial class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public static MessageHud instance;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (ReferenceEquals(instance, this))
        {
            instance = null;
        }
    }

    /// <summary>
    /// Takes only the text; the game's ShowMessage takes a MessageType first, with an optional
    /// amount and icon.
    /// </summary>
    public void ShowMessage(string text)
    {
        Game.Output.WriteLine("message: " + Localization.instance.Localize(text));
    }
}
