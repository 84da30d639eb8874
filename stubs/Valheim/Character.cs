// Stand-in for Valheim's Character and Humanoid: a body that falls, lands (with fall damage), flies in
// debug mode and dies at no health; hands that hold one item from an 8 x 4 inventory.
using UnityEngine;

public partial class Character : MonoBehaviour
{
    public static readonly int s_groundMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece");

    public Transform m_eye;
    public Rigidbody m_body;
    public float m_health = 25f;
    public float m_maxAirAltitude = -10000f;
    public float m_flySpeed = 20f;
    public bool m_debugFly;
    public bool m_groundContact;

    protected virtual void Awake()
    {
        m_body = GetComponent<Rigidbody>();
        m_maxAirAltitude = transform.position.y;
    }

    public float GetHealth() => m_health;

    public bool IsDead() => m_health <= 0f;

    public bool IsOnGround() => m_groundContact;

    public bool InDebugFlyMode() => m_debugFly;

    protected virtual bool TakeInput() => true;

    // The height of the solid ground under a point (a ray down from it), or -10000 over nothing.
    public static float GroundY(Vector3 from)
    {
        return Physics.Raycast(from, Vector3.down, out RaycastHit hit, 20000f, s_groundMask, QueryTriggerInteraction.Ignore)
            ? hit.point.y
            : -10000f;
    }

    // Gravity and landing; a landing from more than 4 m takes health, all of a player's from 20 m.
    private void FixedUpdate()
    {
        float dt = Time.deltaTime;
        if (InDebugFlyMode())
        {
            UpdateDebugFly(dt);
            return;
        }

        Vector3 p = transform.position;
        Vector3 v = m_body.linearVelocity;
        float ground = GroundY(p + Vector3.up);
        if (v.y <= 0f && p.y <= ground + 0.05f)
        {
            float fall = m_maxAirAltitude - ground;
            if (!m_groundContact && fall > 4f)
            {
                m_health = Mathf.Max(0f, m_health - Mathf.Clamp01((fall - 4f) / 16f) * 100f);
            }

            p.y = ground;
            v = Vector3.zero;
            m_maxAirAltitude = ground;
            m_groundContact = true;
        }
        else
        {
            v.y -= 20f * dt;
            p.y = Mathf.Max(ground, p.y + v.y * dt);
            m_maxAirAltitude = Mathf.Max(m_maxAirAltitude, p.y);
            m_groundContact = false;
        }

        Move(p, v);
    }

    // Debug flight keeps the body up; the move buttons, Jump and Crouch fly it while the game takes input.
    private void UpdateDebugFly(float dt)
    {
        Vector3 v = Vector3.zero;
        if (TakeInput())
        {
            Vector3 f = transform.forward, r = transform.right;
            v = (ZInput.GetButton("Forward") ? f : Vector3.zero) - (ZInput.GetButton("Backward") ? f : Vector3.zero)
                + (ZInput.GetButton("Right") ? r : Vector3.zero) - (ZInput.GetButton("Left") ? r : Vector3.zero);
            v.y = ZInput.GetButton("Jump") ? 1f : ZInput.GetButton("Crouch") ? -1f : 0f;
            v *= m_flySpeed;
        }

        Vector3 p = transform.position + v * dt;
        float ground = GroundY(transform.position + Vector3.up);
        p.y = Mathf.Max(p.y, ground);
        m_groundContact = p.y <= ground + 0.05f;
        m_maxAirAltitude = p.y;
        Move(p, v);
    }

    private void Move(Vector3 position, Vector3 velocity)
    {
        transform.position = position;
        m_body.linearVelocity = velocity;
    }
}

public partial class Humanoid : Character
{
    public Inventory m_inventory;
    public ItemDrop.ItemData m_rightItem;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory(8, 4);
    }

    public Inventory GetInventory() => m_inventory;

    private ItemDrop.ItemData GetRightItem() => m_rightItem;

    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && item == m_rightItem;

    // A tool goes to the right hand; one with build pieces puts a player into build mode.
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || IsItemEquiped(item) || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Tool
            || !m_inventory.GetAllItems().Contains(item))
        {
            return false;
        }

        UnequipItem(m_rightItem, triggerEquipEffects);
        m_rightItem = item;
        SetupEquipment();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item != null && item == m_rightItem)
        {
            m_rightItem = null;
            SetupEquipment();
        }
    }

    private void SetupEquipment()
    {
        if (this is Player player)
        {
            player.SetPlaceMode(m_rightItem?.m_shared.m_buildPieces);
        }
    }
}
