/*
 * Stand-in for the game's characters: Humanoid with its right hand and equipment visuals, and the
 * local Player with place mode. Player.Update does the game's part while a build tool is held: the
 * debug keys in debug mode, the build menu's input, the ray test for the aim, rotating by scroll,
 * placing on a left click (a hoe piece runs its TerrainOp on the ground) and copying on a middle
 * click. Messages are kept in a list for the host to print. AimAt and SelectPiece are stand-in only:
 * the host and the tests aim and choose through them. GameCamera follows the aim.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Character : MonoBehaviour
{
    public ZSyncAnimation m_zanim;
}

public partial class Humanoid : Character
{
    public ItemDrop.ItemData m_rightItem;
    public Inventory m_inventory = new Inventory();
    public VisEquipment m_visEquipment;

    public ItemDrop.ItemData GetRightItem() => m_rightItem;

    /// <summary>Puts an item from the inventory into the right hand.</summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !m_inventory.ContainsItem(item))
        {
            return false;
        }
        m_rightItem = item;
        SetupEquipment();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || m_rightItem != item)
        {
            return;
        }
        m_rightItem = null;
        SetupEquipment();
    }

    protected virtual void SetupEquipment()
    {
        SetupVisEquipment(m_visEquipment, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupVisEquipment(VisEquipment visEq, bool isRagdoll)
    {
        if (visEq != null)
        {
            visEq.SetRightItem(m_rightItem != null ? m_rightItem.m_dropPrefab.name.GetStableHashCode() : 0,
                m_rightItem != null ? m_rightItem.m_quality : 0);
        }
    }
}

public partial class Player : Humanoid
{
    // The game compares the status by value; 12 is the one for nothing under the aim.
    public enum PlacementStatus { Valid, NoBuildZone, PrivateZone, NoRayHits = 12 }

    public static Player m_localPlayer;
    public static bool m_debugMode;

    public PieceTable m_buildPieces;
    public Transform m_eye;
    public float m_maxPlaceDistance = 8f;
    public int m_placeRayMask;
    public int m_removeRayMask;
    public int m_placeRotation;
    public bool m_noPlacementCost;
    public bool m_debugFly;
    public HashSet<string> m_knownRecipes = new HashSet<string>();

    /// <summary>Stand-in only: the messages shown to the player, localized, oldest first.</summary>
    public readonly List<(MessageHud.MessageType Type, string Text)> Messages = new List<(MessageHud.MessageType Type, string Text)>();

    private PlacementStatus m_placementStatus = PlacementStatus.NoRayHits;
    private Vector3 m_placementPoint;

    public void Message(MessageHud.MessageType type, string msg)
    {
        Messages.Add((type, Localization.instance.Localize(msg)));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (this != m_localPlayer)
        {
            return;
        }
        if (m_debugMode)
        {
            if (Input.GetKeyDown(KeyCode.Z))
            {
                m_debugFly = !m_debugFly;
                Message(MessageHud.MessageType.TopLeft, "Debug fly: " + m_debugFly);
            }
            if (Input.GetKeyDown(KeyCode.B))
            {
                m_noPlacementCost = !m_noPlacementCost;
                Message(MessageHud.MessageType.TopLeft, "No placement cost: " + m_noPlacementCost);
            }
        }
        if (!InPlaceMode())
        {
            return;
        }
        UpdateBuildGuiInput();
        if (Hud.IsPieceSelectionVisible())
        {
            return;
        }
        m_placementStatus = PieceRayTest(out m_placementPoint, out _, out _, out _, out _, false)
            ? Location.IsInsideNoBuildLocation(m_placementPoint) ? PlacementStatus.NoBuildZone
            : !PrivateArea.CheckAccess(m_placementPoint, 0f, false) ? PlacementStatus.PrivateZone
            : PlacementStatus.Valid
            : PlacementStatus.NoRayHits;
        float scroll = ZInput.GetMouseScrollWheel();
        if (scroll != 0f && CanRotatePiece())
        {
            m_placeRotation += scroll > 0f ? 1 : -1;
        }
        if (Input.GetMouseButtonDown(0))
        {
            TryPlacePiece(m_buildPieces.GetSelectedPiece());
        }
        if (Input.GetMouseButtonDown(2))
        {
            CopyPiece();
        }
    }

    /// <summary>Right click opens or closes the build menu.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateBuildGuiInput()
    {
        if (Input.GetMouseButtonDown(1) && Hud.instance != null)
        {
            Hud.instance.TogglePieceSelection();
        }
    }

    /// <summary>What the camera looks at within reach: a point, its normal, and the piece or ground there.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap,
        out Collider waterSurface, bool water)
    {
        waterSurface = null;
        if (RayTest(m_placeRayMask, out RaycastHit hit))
        {
            point = hit.point;
            normal = hit.normal;
            piece = hit.collider.GetComponentInParent<Piece>();
            heightmap = hit.collider.GetComponent<Heightmap>();
            return true;
        }
        point = Vector3.zero;
        normal = Vector3.zero;
        piece = null;
        heightmap = null;
        return false;
    }

    private bool RayTest(int layerMask, out RaycastHit hit)
    {
        hit = default;
        if (GameCamera.instance == null)
        {
            return false;
        }
        Transform camera = GameCamera.instance.transform;
        return Physics.Raycast(camera.position, camera.forward, out hit, 50f, layerMask)
            && Vector3.Distance(hit.point, m_eye.position) < m_maxPlaceDistance;
    }

    /// <summary>Places the piece at the aim: a hoe piece changes the ground, any other is built there.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        if (piece == null || m_placementStatus != PlacementStatus.Valid)
        {
            Message(MessageHud.MessageType.Center,
                m_placementStatus == PlacementStatus.NoBuildZone ? "$msg_nobuildzone"
                : m_placementStatus == PlacementStatus.PrivateZone ? "$msg_privatezone"
                : "$msg_invalidplacement");
            return false;
        }
        if (!m_noPlacementCost)
        {
            if (piece.m_craftingStation != null)
            {
                // The stand-in world has no crafting stations, so one is never near.
                Message(MessageHud.MessageType.Center, "$msg_missingstation");
                return false;
            }
            foreach (Piece.Requirement requirement in piece.m_resources)
            {
                if (m_inventory.CountItems(requirement.m_resItem.m_itemData.m_shared.m_name) < requirement.m_amount)
                {
                    Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
                    return false;
                }
            }
        }
        Quaternion rotation = Quaternion.Euler(0f, 22.5f * m_placeRotation, 0f);
        TerrainOp op = piece.GetComponent<TerrainOp>();
        if (op != null)
        {
            op.Apply(m_placementPoint);
        }
        else
        {
            Instantiate(piece.gameObject, m_placementPoint, rotation);
        }
        m_zanim.SetTrigger(m_rightItem != null ? m_rightItem.m_shared.m_attack.m_attackAnimation : "");
        piece.m_placeEffect.Create(m_placementPoint, rotation);
        return true;
    }

    /// <summary>Selects the aimed piece, when the open build table holds it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CopyPiece()
    {
        if (!InPlaceMode() || !RayTest(m_removeRayMask, out RaycastHit hit))
        {
            return false;
        }
        Piece piece = hit.collider.GetComponentInParent<Piece>();
        int index = piece == null ? -1 : m_buildPieces.m_pieces.FindIndex(prefab => prefab != null && prefab.name == Utils.GetPrefabName(piece.gameObject));
        if (index < 0)
        {
            return false;
        }
        m_buildPieces.m_selectedPiece = index;
        return true;
    }

    public bool InPlaceMode() => m_buildPieces != null;

    /// <summary>The stand-in's tables have no repair piece.</summary>
    public bool InRepairMode() => false;

    public bool CanRotatePiece() => InPlaceMode() && m_buildPieces.GetSelectedPiece() != null;

    public PlacementStatus GetPlacementStatus() => m_placementStatus;

    /// <summary>Turns the body to where the camera looks.</summary>
    public void FaceLookDirection()
    {
        if (GameCamera.instance != null)
        {
            Vector3 look = GameCamera.instance.transform.forward;
            transform.rotation = Quaternion.LookRotation(new Vector3(look.x, 0f, look.z));
        }
    }

    /// <summary>Learns every piece of the build tables the inventory holds.</summary>
    public void UpdateKnownRecipesList()
    {
        var tables = new List<PieceTable>();
        m_inventory.GetAllPieceTables(tables);
        foreach (PieceTable table in tables)
        {
            foreach (GameObject prefab in table.m_pieces)
            {
                Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
                if (piece != null)
                {
                    m_knownRecipes.Add(piece.m_name);
                }
            }
        }
    }

    // A tool with build pieces in the hand puts the player in place mode with its table.
    protected override void SetupEquipment()
    {
        base.SetupEquipment();
        m_buildPieces = m_rightItem?.m_shared.m_buildPieces;
        if (m_buildPieces != null)
        {
            UpdateKnownRecipesList();
        }
    }

    /// <summary>Stand-in only: chooses a known piece of the open table by its prefab name.</summary>
    public bool SelectPiece(string name)
    {
        int index = InPlaceMode() ? m_buildPieces.m_pieces.FindIndex(prefab => prefab != null && prefab.name == name) : -1;
        if (index < 0 || !m_knownRecipes.Contains(m_buildPieces.m_pieces[index].GetComponent<Piece>().m_name))
        {
            return false;
        }
        m_buildPieces.m_selectedPiece = index;
        return true;
    }

    /// <summary>
    /// Stand-in only: looks at a point. A point out of reach makes the player first step up to it,
    /// to half the reach; the camera sits at the eye.
    /// </summary>
    public void AimAt(Vector3 point)
    {
        Vector3 flat = new Vector3(point.x - transform.position.x, 0f, point.z - transform.position.z);
        float reach = m_maxPlaceDistance / 2f;
        if (flat.magnitude > reach)
        {
            Vector3 stand = point - flat.normalized * reach;
            ZoneSystem.instance.GetGroundHeight(stand, out float ground);
            transform.position = new Vector3(stand.x, ground, stand.z);
        }
        if (flat.magnitude > 0.01f)
        {
            transform.rotation = Quaternion.LookRotation(flat);
        }
        Transform camera = GameCamera.instance.transform;
        camera.position = m_eye.position;
        camera.rotation = Quaternion.LookRotation(point - m_eye.position);
    }
}

/// <summary>The models a character shows; only the right hand here.</summary>
public partial class VisEquipment : MonoBehaviour
{
    public Transform m_rightHand;

    private int m_currentRightItemHash;
    private GameObject m_rightItemInstance;

    /// <summary>Shows the item prefab with that name hash in the right hand; 0 empties it.</summary>
    public void SetRightItem(int hash, int variant)
    {
        if (hash == m_currentRightItemHash)
        {
            return;
        }
        m_currentRightItemHash = hash;
        if (m_rightItemInstance != null)
        {
            Destroy(m_rightItemInstance);
        }
        GameObject prefab = hash != 0 && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null;
        if (prefab != null)
        {
            m_rightItemInstance = Instantiate(prefab, m_rightHand, false);
            m_rightItemInstance.name = prefab.name;
        }
    }
}

/// <summary>The character's animations; the stand-in has no animator to trigger.</summary>
public partial class ZSyncAnimation : MonoBehaviour
{
    public void SetTrigger(string name)
    {
    }
}

public partial class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    private void Awake() => instance = this;

    /// <summary>The stand-in camera never flies free of the player.</summary>
    public static bool InFreeFly() => false;
}
