// Stand-in for Valheim's Player (core): the local player, looking, stamina and eitr, hover and use,
// debug flight and free building with the game's messages, and the character's save and load.
using System.Collections.Generic;
using UnityEngine;

public partial class Player : Humanoid
{
    public static Player m_localPlayer;
    public static bool m_debugMode;

    private static readonly int s_interactMask = LayerMask.GetMask("item", "piece", "piece_nonsolid", "Default",
        "static_solid", "Default_small", "terrain", "vehicle");

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public float m_stamina = 100f;
    public float m_maxStamina = 100f;
    public float m_staminaRegen = 6f;
    public float m_staminaRegenDelay = 1f;
    public float m_eitr;
    public float m_maxInteractDistance = 5f;
    public bool m_noPlacementCost;
    public GameObject m_hovering;
    public float m_lookYaw;
    public float m_lookPitch;
    private float m_staminaRegenTimer;
    private float m_lastHoverInteractTime;

    protected override bool TakeInput() => true;

    // The player's own id (its ZDO's), never 0, that pieces record as creator.
    public long GetPlayerID() => ZNetView.ZdoOf(this)?.m_uid.ID ?? 0L;

    private void Update()
    {
        float dt = Time.deltaTime;
        if (m_staminaRegenTimer > 0f)
        {
            m_staminaRegenTimer -= dt;
        }
        else
        {
            m_stamina = Mathf.Min(m_maxStamina, m_stamina + m_staminaRegen * dt);
        }

        bool takeInput = TakeInput() && !IsDead();
        UpdateHover();
        if (takeInput && m_hovering != null && ZInput.GetButton("Use"))
        {
            Interact(m_hovering, !ZInput.GetButtonDown("Use"), ZInput.GetButton("AltPlace"));
        }

        UpdatePlacement(takeInput);
    }

    // What the camera looks at within reach of the eyes.
    private void UpdateHover()
    {
        m_hovering = null;
        Transform view = GameCamera.instance.transform;
        if (Physics.Raycast(view.position, view.forward, out RaycastHit hit, 50f, s_interactMask, QueryTriggerInteraction.Collide)
            && Vector3.Distance(m_eye.position, hit.point) < m_maxInteractDistance)
        {
            Rigidbody body = hit.collider.attachedRigidbody;
            m_hovering = body != null ? body.gameObject : hit.collider.gameObject;
        }
    }

    // A press interacts; held, it repeats every 0.2 s.
    private void Interact(GameObject go, bool hold, bool alt)
    {
        if (hold && Time.time - m_lastHoverInteractTime < 0.2f)
        {
            return;
        }

        Interactable interactable = go.GetComponentInParent<Interactable>();
        if (interactable != null)
        {
            m_lastHoverInteractTime = Time.time;
            interactable.Interact(this, hold, alt);
        }
    }

    // Turns the body by x and the eyes by -y (degrees), as the mouse does.
    public void SetMouseLook(Vector2 mouseLook)
    {
        m_lookYaw += mouseLook.x;
        m_lookPitch = Mathf.Clamp(m_lookPitch - mouseLook.y, -89f, 89f);
        transform.rotation = Quaternion.Euler(0f, m_lookYaw, 0f);
        m_eye.rotation = Quaternion.Euler(m_lookPitch, m_lookYaw, 0f);
    }

    public bool HaveStamina(float amount = 0f) => m_stamina > amount;

    public void UseStamina(float v)
    {
        if (v > 0f)
        {
            m_stamina = Mathf.Max(0f, m_stamina - v);
            m_staminaRegenTimer = m_staminaRegenDelay;
        }
    }

    public bool HaveEitr(float amount = 0f) => amount <= 0f || m_eitr >= amount;

    public void UseEitr(float v)
    {
        m_eitr = Mathf.Max(0f, m_eitr - v);
    }

    /// <summary>
    /// Empty in this stub, so no skill ever rises; Valheim's Player raises the skill through the
    /// player's Skills.
    /// </summary>
    public void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
    }

    public void ToggleDebugFly()
    {
        m_debugFly = !m_debugFly;
        Message(MessageHud.MessageType.TopLeft, "Debugfly:" + m_debugFly);
    }

    public bool NoCostCheat() => m_noPlacementCost;

    public void SetNoPlacementCost(bool value)
    {
        if (value != m_noPlacementCost)
        {
            m_noPlacementCost = value;
            Message(MessageHud.MessageType.TopLeft, "No placement cost:" + m_noPlacementCost);
        }
    }

    // Every message to the player goes this way.
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        // Only the text reaches the hud here, and type, amount and icon are ignored; Valheim's
        // Player passes all four to MessageHud.ShowMessage.
        if (MessageHud.instance != null && ReferenceEquals(this, m_localPlayer))
        {
            MessageHud.instance.ShowMessage(msg);
        }
    }

    // The inventory (prefab name, stack, durability) and the custom data.
    public void Save(ZPackage pkg)
    {
        // Only the inventory and custom data are written here; Valheim's Player.Save also stores
        // stats, skills, known recipes and more, so this layout does not match the game's save
        // format.
        List<ItemDrop.ItemData> items = m_inventory.GetAllItems();
        pkg.Write(items.Count);
        foreach (ItemDrop.ItemData item in items)
        {
            pkg.Write(Commands.ItemName(item));
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
        }

        pkg.Write(m_customData.Count);
        foreach (KeyValuePair<string, string> pair in m_customData)
        {
            pkg.Write(pair.Key);
            pkg.Write(pair.Value);
        }
    }

    // Items whose prefab the game does not know are dropped; the custom data stays.
    public void Load(ZPackage pkg)
    {
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            string name = pkg.ReadString();
            int stack = pkg.ReadInt();
            float durability = pkg.ReadSingle();
            GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
            if (prefab != null && m_inventory.AddItem(prefab, stack))
            {
                List<ItemDrop.ItemData> items = m_inventory.GetAllItems();
                items[items.Count - 1].m_durability = durability;
            }
        }

        m_customData.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            m_customData[pkg.ReadString()] = pkg.ReadString();
        }
    }

    private void OnDestroy()
    {
        if (m_placementGhost != null)
        {
            Object.Destroy(m_placementGhost);
        }

        if (ReferenceEquals(this, m_localPlayer))
        {
            m_localPlayer = null;
        }
    }
}
