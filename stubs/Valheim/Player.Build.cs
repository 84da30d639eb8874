// Stand-in for Valheim's Player building: build mode, the placement ghost and its status, placing, repairing
// and removing pieces with the held tool, paying resources, stamina and wear as the game does.
using System.Collections.Generic;
using UnityEngine;

public partial class Player
{
    public enum PlacementStatus
    {
        Valid,
        Invalid,
        NoBuildZone,
        PrivateZone,
        NeedCultivated,
        NeedDirt,
        WrongBiome,
        NoRayHits
    }

    public enum RequirementMode
    {
        CanBuild
    }

    public PieceTable m_buildPieces;
    public GameObject m_placementGhost;
    public PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    public int m_placeRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid",
        "terrain", "vehicle");
    public int m_placeWaterRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid",
        "terrain", "vehicle", "Water");
    public int m_placeRotation;
    public float m_placeRotationDegrees = 22.5f;
    public float m_maxPlaceDistance = 8f;
    public Piece m_hoveringPiece;
    private Piece m_ghostOf;
    private readonly List<Piece> m_tempPieces = new List<Piece>();
    private readonly Dictionary<PieceTable, GameObject> m_selectedPieces = new Dictionary<PieceTable, GameObject>();

    // Equipping a tool with build pieces (null: none) enters or leaves build mode.
    public void SetPlaceMode(PieceTable buildPieces)
    {
        m_buildPieces = buildPieces;
        SetupPlacementGhost();
    }

    public bool InPlaceMode() => m_buildPieces != null;

    // The chosen piece while the table still offers it, else the table's first.
    public Piece GetSelectedPiece()
    {
        if (m_buildPieces == null)
        {
            return null;
        }

        m_selectedPieces.TryGetValue(m_buildPieces, out GameObject chosen);
        if (!Offered(chosen))
        {
            chosen = m_buildPieces.m_pieces.Find(Offered);
        }

        return chosen != null ? chosen.GetComponent<Piece>() : null;
    }

    public bool SelectPiece(string prefabName)
    {
        GameObject prefab = m_buildPieces != null ? m_buildPieces.m_pieces.Find(p => p != null && p.name == prefabName) : null;
        if (!Offered(prefab))
        {
            return false;
        }

        m_selectedPieces[m_buildPieces] = prefab;
        return true;
    }

    private bool Offered(GameObject prefab)
    {
        Piece piece = prefab != null && m_buildPieces.m_pieces.Contains(prefab) ? prefab.GetComponent<Piece>() : null;
        return piece != null && piece.m_enabled;
    }

    // Each frame in build mode: the wheel turns, the ghost follows the aim, Attack places or repairs, Remove removes.
    private void UpdatePlacement(bool takeInput)
    {
        if (!InPlaceMode() || IsDead())
        {
            return;
        }

        float scroll = takeInput ? ZInput.GetMouseScrollWheel() : 0f;
        if (scroll != 0f)
        {
            m_placeRotation += scroll > 0f ? 1 : -1;
        }

        UpdatePlacementGhost(false);
        ItemDrop.ItemData tool = m_rightItem;
        if (!takeInput || tool == null)
        {
            return;
        }

        Piece selected = GetSelectedPiece();
        if (ZInput.GetButtonDown("Attack") && selected != null)
        {
            if (!HaveStamina(GetBuildStamina()))
            {
                Hud.instance.StaminaBarEmptyFlash();
            }
            else if (selected.m_repairPiece)
            {
                Repair(tool, selected);
            }
            else if (m_placementGhost != null)
            {
                TryPlacePiece(selected);
            }
        }

        if (ZInput.GetButtonDown("Remove"))
        {
            if (!HaveStamina(GetBuildStamina()))
            {
                Hud.instance.StaminaBarEmptyFlash();
            }
            else if (RemovePiece())
            {
                UseStamina(GetBuildStamina());
                Wear(tool, tool.m_shared.m_useDurabilityDrain);
            }
        }
    }

    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (GetSelectedPiece() != m_ghostOf)
        {
            SetupPlacementGhost();
        }

        bool hit = PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap,
            out Collider waterSurface, m_placementGhost != null && m_placementGhost.GetComponent<Piece>().m_noInWater);
        m_hoveringPiece = hit ? piece : null;
        if (m_placementGhost == null)
        {
            return;
        }

        Piece ghostPiece = m_placementGhost.GetComponent<Piece>();
        m_placementGhost.SetActive(hit);
        m_placementStatus = PlacementStatus.NoRayHits;
        if (hit)
        {
            Transform ghost = m_placementGhost.transform;
            ghost.SetPositionAndRotation(point, Quaternion.Euler(0f, m_placeRotationDegrees * m_placeRotation, 0f));
            if (!ZInput.GetButton("AltPlace") && FindClosestSnapPoints(ghost, 0.5f, out Transform a, out Transform b, m_tempPieces))
            {
                ghost.position = b.position - (a.position - ghost.position);
            }

            m_placementStatus = ghostPiece.m_noInWater && waterSurface != null ? PlacementStatus.Invalid
                : Judge(ghostPiece, ghost.position, heightmap, flashGuardStone);
        }

        ghostPiece.SetInvalidPlacementHeightlight(m_placementStatus != PlacementStatus.Valid);
    }

    // The rules the game checks where the ghost stands.
    private static PlacementStatus Judge(Piece piece, Vector3 at, Heightmap heightmap, bool flash)
    {
        // Only no-build locations, wards, ground and cultivated ground are checked here, so
        // NeedDirt and WrongBiome never come out, while Valheim's placement also checks
        // m_onlyInBiome, m_vegetationGroundOnly and more.
        PrivateArea ward = piece.GetComponent<PrivateArea>();
        if (Location.IsInsideNoBuildLocation(at))
        {
            return PlacementStatus.NoBuildZone;
        }

        if (!PrivateArea.CheckAccess(at, ward != null ? ward.m_radius : 0f, flash, ward != null))
        {
            return PlacementStatus.PrivateZone;
        }

        if (piece.m_groundOnly && heightmap == null)
        {
            return PlacementStatus.Invalid;
        }

        if (piece.m_cultivatedGroundOnly && (heightmap == null || !heightmap.IsCultivated(at)))
        {
            return PlacementStatus.NeedCultivated;
        }

        return PlacementStatus.Valid;
    }

    // A copy of the selected piece with no ZDO, on the ghost layer, without colliders or behaviours but its Piece.
    public void SetupPlacementGhost()
    {
        if (m_placementGhost != null)
        {
            m_placementGhost.SetActive(false);
            Destroy(m_placementGhost);
            m_placementGhost = null;
        }

        Piece selected = GetSelectedPiece();
        m_ghostOf = selected;
        if (selected == null || selected.m_repairPiece)
        {
            return;
        }

        if (selected.m_randomInitBuildRotation)
        {
            m_placeRotation = Random.Range(0, 16);
        }

        ZNetView.m_forceDisableInit = true;
        m_placementGhost = Instantiate(selected.gameObject);
        ZNetView.m_forceDisableInit = false;
        m_placementGhost.name = selected.gameObject.name;
        foreach (MonoBehaviour behaviour in m_placementGhost.GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (!(behaviour is Piece))
            {
                DestroyImmediate(behaviour);
            }
        }

        foreach (Collider collider in m_placementGhost.GetComponentsInChildren<Collider>(true))
        {
            collider.enabled = false;
        }

        int layer = LayerMask.NameToLayer("ghost");
        foreach (Transform t in m_placementGhost.GetComponentsInChildren<Transform>(true))
        {
            t.gameObject.layer = layer;
        }
    }

    public bool PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap,
        out Collider waterSurface, bool water)
    {
        Transform view = GameCamera.instance.transform;
        if (Physics.Raycast(view.position, view.forward, out RaycastHit hit, 50f, water ? m_placeWaterRayMask : m_placeRayMask)
            && hit.collider.attachedRigidbody == null && Vector3.Distance(m_eye.position, hit.point) < m_maxPlaceDistance)
        {
            point = hit.point;
            normal = hit.normal;
            piece = hit.collider.GetComponentInParent<Piece>();
            heightmap = hit.collider.GetComponent<Heightmap>();
            waterSurface = hit.collider.gameObject.layer == LayerMask.NameToLayer("Water") ? hit.collider : null;
            return true;
        }

        point = normal = Vector3.zero;
        piece = null;
        heightmap = null;
        waterSurface = null;
        return false;
    }

    // The pair of snap points, one of the ghost's and one of a piece within 10 m, closest to each other.
    private bool FindClosestSnapPoints(Transform ghost, float maxSnapDistance, out Transform a, out Transform b, List<Piece> pieces)
    {
        a = b = null;
        pieces.Clear();
        foreach (Collider collider in Physics.OverlapSphere(ghost.position, 10f, m_placeRayMask))
        {
            Piece piece = collider.GetComponentInParent<Piece>();
            if (piece != null && !pieces.Contains(piece))
            {
                pieces.Add(piece);
            }
        }

        float best = maxSnapDistance;
        foreach (Transform mine in SnapPoints(ghost))
        {
            foreach (Piece piece in pieces)
            {
                foreach (Transform theirs in SnapPoints(piece.transform))
                {
                    float distance = Vector3.Distance(mine.position, theirs.position);
                    if (distance < best)
                    {
                        (best, a, b) = (distance, mine, theirs);
                    }
                }
            }
        }

        return a != null;
    }

    private static IEnumerable<Transform> SnapPoints(Transform piece)
    {
        for (int i = 0; i < piece.childCount; i++)
        {
            if (piece.GetChild(i).CompareTag("snappoint"))
            {
                yield return piece.GetChild(i);
            }
        }
    }

    public bool TryPlacePiece(Piece piece)
    {
        if (m_placementGhost == null)
        {
            return false;
        }

        string refused = m_placementStatus switch
        {
            PlacementStatus.Valid => null,
            PlacementStatus.NoBuildZone => "$msg_nobuildzone",
            PlacementStatus.PrivateZone => "$msg_privatezone",
            PlacementStatus.NeedCultivated => "$msg_needcultivated",
            PlacementStatus.NeedDirt => "$msg_needdirt",
            PlacementStatus.WrongBiome => "$msg_wrongbiome",
            _ => "$msg_invalidplacement",
        };
        ItemDrop.ItemData tool = m_rightItem;
        bool cheat = NoCostCheat();
        if (refused == null && !cheat && !HaveRequirements(piece, RequirementMode.CanBuild))
        {
            refused = "$msg_missingrequirement";
        }

        if (refused == null && tool != null && tool.m_shared.m_useDurability && tool.m_durability <= 0f)
        {
            refused = "$msg_broken";
        }

        if (refused != null)
        {
            Message(MessageHud.MessageType.Center, refused);
            return false;
        }

        float stamina = GetBuildStamina();
        if (!HaveStamina(stamina))
        {
            Hud.instance.StaminaBarEmptyFlash();
            return false;
        }

        if (!cheat)
        {
            ConsumeResources(piece.m_resources, 0);
        }

        Transform ghost = m_placementGhost.transform;
        PlacePiece(piece, ghost.position, ghost.rotation, true, cheat);
        if (piece.m_randomInitBuildRotation)
        {
            m_placeRotation = Random.Range(0, 16);
        }

        UseStamina(stamina);
        if (tool != null)
        {
            Wear(tool, GetPlaceDurability(tool));
        }

        if (m_buildPieces.m_skill != Skills.SkillType.None)
        {
            RaiseSkill(m_buildPieces.m_skill, 1f);
        }

        return true;
    }

    // The piece comes into the world from its prefab, its creator recorded.
    public void PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack, bool itemCheated = false)
    {
        // doAttack and itemCheated are ignored and m_placeEffect never plays here, unlike
        // Valheim's PlacePiece; only the creator is recorded.
        GameObject placed = Instantiate(piece.gameObject, pos, rot);
        Piece made = placed.GetComponent<Piece>();
        if (made != null)
        {
            made.SetCreator(GetPlayerID());
        }
    }

    private void Repair(ItemDrop.ItemData toolItem, Piece repairPiece)
    {
        Piece piece = GetHoveringPiece();
        if (piece == null || !CheckCanRemovePiece(piece) || !PrivateArea.CheckAccess(piece.transform.position))
        {
            return;
        }

        WearNTear wear = piece.GetComponent<WearNTear>();
        if (wear == null || !wear.Repair())
        {
            Message(MessageHud.MessageType.TopLeft, piece.m_name + " $msg_doesnotneedrepair");
            return;
        }

        Message(MessageHud.MessageType.TopLeft, "$msg_repaired");
        UseStamina(GetBuildStamina());
        UseEitr(toolItem.m_shared.m_attack.m_attackEitr);
        Wear(toolItem, toolItem.m_shared.m_useDurabilityDrain);
    }

    private Piece GetHoveringPiece() => InPlaceMode() ? m_hoveringPiece : null;

    private bool CheckCanRemovePiece(Piece piece)
    {
        if (!m_noPlacementCost && piece.m_craftingStation != null &&
            !CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingstation");
            return false;
        }

        return true;
    }

    // Takes the aimed-at piece away where the game allows it; its recoverable resources come back.
    private bool RemovePiece()
    {
        Piece piece = GetHoveringPiece();
        ZNetView view = piece != null && piece.m_canBeRemoved ? piece.GetComponent<ZNetView>() : null;
        if (view == null)
        {
            return false;
        }

        Vector3 at = piece.transform.position;
        string refused = Location.IsInsideNoBuildLocation(at) ? "$msg_nobuildzone"
            : !PrivateArea.CheckAccess(at) ? "$msg_privatezone" : null;
        if (refused != null)
        {
            Message(MessageHud.MessageType.Center, refused);
            return false;
        }

        if (!CheckCanRemovePiece(piece))
        {
            return false;
        }

        foreach (Piece.Requirement requirement in piece.m_resources)
        {
            if (requirement.m_resItem != null && requirement.m_recover && requirement.m_amount > 0)
            {
                // Recovered resources go straight into the inventory here, while Valheim drops a
                // removed piece's resources into the world.
                m_inventory.AddItem(requirement.m_resItem.gameObject, requirement.m_amount);
            }
        }

        view.Destroy();
        return true;
    }

    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        // The mode argument is ignored in this stub.
        if (piece.m_craftingStation != null &&
            !CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position))
        {
            return false;
        }

        foreach (Piece.Requirement requirement in piece.m_resources)
        {
            if (requirement.m_resItem != null &&
                m_inventory.CountItems(requirement.m_resItem.m_itemData.m_shared.m_name) < requirement.m_amount)
            {
                return false;
            }
        }

        return true;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1)
    {
        // qualityLevel and itemQuality are ignored, so each requirement's m_amount is taken, while
        // Valheim scales the amount by quality level.
        foreach (Piece.Requirement requirement in requirements)
        {
            if (requirement.m_resItem != null)
            {
                m_inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, requirement.m_amount);
            }
        }
    }

    private float GetBuildStamina() => m_rightItem != null ? m_rightItem.m_shared.m_attack.m_attackStamina : 0f;

    private float GetPlaceDurability(ItemDrop.ItemData tool) => tool.m_shared.m_useDurabilityDrain;

    private static void Wear(ItemDrop.ItemData tool, float drain)
    {
        if (tool.m_shared.m_useDurability)
        {
            tool.m_durability = Mathf.Max(0f, tool.m_durability - drain * Game.m_durabilityRate);
        }
    }
}
