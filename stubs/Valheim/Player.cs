// Stand-in for Player, a type of the game: the local player (id, name, inventory, build mode, known recipes, what it looks at) and the list of players.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Player : Humanoid
{
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }

    public enum PlacementStatus { Valid, Invalid, NoBuildZone, PrivateZone, MoreSpace, NoRayHits }

    public static readonly int s_animatorTagEmote = Animator.StringToHash("emote");

    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();

    public long m_playerID;
    public string m_playerName = "";
    public HashSet<string> m_knownRecipes = new HashSet<string>();
    public HashSet<string> m_knownMaterial = new HashSet<string>();
    public HashSet<string> m_shownTutorials = new HashSet<string>();

    public PieceTable m_buildPieces;
    public GameObject m_placementGhost;
    public PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    public int m_placeRayMask;
    public int m_removeRayMask;
    public float m_maxPlaceDistance = 5f;
    public float m_maxInteractDistance = 5f;
    public GameObject m_hovering;
    public GameObject m_tombstone;
    public CraftingStation m_currentStation;

    public bool m_teleporting;
    public bool m_distantTeleport;
    public Vector3 m_teleportTargetPos;
    public Quaternion m_teleportTargetRot;

    protected override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public override bool IsPlayer() => true;

    public Quaternion GetLookYaw() => Quaternion.LookRotation(GetLookDir());

    public bool IsAttachedToShip() => m_attached && m_attachedToShip;

    public long GetPlayerID() => m_playerID;

    public string GetPlayerName() => m_playerName;

    public static List<Player> GetAllPlayers() => s_players;

    public static Player GetPlayer(long playerID)
    {
        foreach (Player player in s_players)
            if (player.GetPlayerID() == playerID) return player;
        return null;
    }

    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player closest = null;
        float best = maxRange;
        foreach (Player player in s_players)
        {
            float d = Vector3.Distance(player.transform.position, point);
            if (d < best)
            {
                best = d;
                closest = player;
            }
        }
        return closest;
    }

    public static bool IsPlayerInRange(Vector3 point, float range) => GetClosestPlayer(point, range) != null;

    public static void MessageAllInRange(Vector3 point, float range, MessageHud.MessageType type, string msg, Sprite icon = null)
    {
        foreach (Player player in s_players)
            if (Vector3.Distance(player.transform.position, point) < range) player.Message(type, msg, 0, icon);
    }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool arg4 = false)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    public void UseIemBlockkMessage()
    {
        Message(MessageHud.MessageType.Center, "$msg_cantuseitem");
    }

    public GameObject GetHoverObject() => m_hovering;

    public CraftingStation GetCurrentCraftingStation() => m_currentStation;

    public bool IsKnownMaterial(string name) => m_knownMaterial.Contains(name);

    public bool HaveSeenTutorial(string name) => m_shownTutorials.Contains(name);

    // Tells a tutorial text once, found by name among the game's tutorial texts (Hugin speaks as a message).
    public void ShowTutorial(string name, bool force = false)
    {
        if (HaveSeenTutorial(name) && !force || Tutorial.instance == null) return;
        Tutorial.TutorialText text = Tutorial.instance.m_texts.Find(t => t != null && t.m_name == name);
        if (text == null) return;
        m_shownTutorials.Add(name);
        Message(MessageHud.MessageType.Center, text.m_topic + ": " + text.m_text);
    }

    public override bool IsTeleporting() => m_teleporting;

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting()) return false;
        m_teleporting = true;
        m_distantTeleport = distantTeleport;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        return true;
    }

    // With no area to load, a teleport lands on the next update.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTeleport(float dt)
    {
        if (!m_teleporting) return;
        transform.position = m_teleportTargetPos;
        transform.rotation = m_teleportTargetRot;
        m_teleporting = false;
        m_distantTeleport = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) return;
        UpdateTeleport(Time.deltaTime);
        if (this == m_localPlayer) UpdateHover();
        if (InPlaceMode()) UpdatePlacementGhost(false);
    }

    // The layers the player can look at something on.
    private static readonly int s_interactMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid",
        "item", "vehicle");

    // What the player looks at: the first thing the game camera's ray through the middle of the screen meets within reach.
    private void UpdateHover()
    {
        m_hovering = null;
        if (GameCamera.instance == null) return;
        Transform eye = GameCamera.instance.transform;
        if (Physics.Raycast(eye.position, eye.forward, out RaycastHit hit, 50f, s_interactMask)
            && Vector3.Distance(GetEyePoint(), hit.point) <= m_maxInteractDistance)
            m_hovering = hit.collider.gameObject;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput() => this == m_localPlayer && !IsDead();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(GameObject go, bool hold, bool alt)
    {
        if (go == null) return false;
        Interactable interactable = go.GetComponentInParent<Interactable>();
        return interactable != null && interactable.Interact(this, hold, alt);
    }

    // Build mode: a build tool in hand carries the piece table.
    public bool InPlaceMode() => m_buildPieces != null;

    public override bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (!base.EquipItem(item, triggerEquipEffects)) return false;
        if (item.m_shared.m_buildPieces != null)
        {
            m_buildPieces = item.m_shared.m_buildPieces;
            UpdateAvailablePiecesList();
            SetupPlacementGhost();
        }
        return true;
    }

    public override void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        base.UnequipItem(item, triggerEquipEffects);
        if (item != null && item.m_shared.m_buildPieces != null && item.m_shared.m_buildPieces == m_buildPieces)
        {
            m_buildPieces = null;
            SetupPlacementGhost();
        }
    }

    // There is no build menu here to pick with, so the selection stays on the first piece the tool offers.
    public Piece GetSelectedPiece()
    {
        if (m_buildPieces == null) return null;
        foreach (List<Piece> row in m_buildPieces.m_availablePieces)
            if (row.Count > 0) return row[0];
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupPlacementGhost()
    {
        if (m_placementGhost != null)
        {
            Destroy(m_placementGhost);
            m_placementGhost = null;
        }
        Piece piece = GetSelectedPiece();
        if (piece == null) return;
        // The ghost is copied asleep and without network views, so it makes no ZDO; it wakes where it is shown.
        bool active = piece.gameObject.activeSelf;
        piece.gameObject.SetActive(false);
        m_placementGhost = Instantiate(piece.gameObject);
        piece.gameObject.SetActive(active);
        foreach (ZNetView view in m_placementGhost.GetComponentsInChildren<ZNetView>(true)) DestroyImmediate(view);
        m_placementGhost.name = piece.gameObject.name;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack)
    {
        if (piece == null) return false;
        GameObject placed = Instantiate(piece.gameObject, pos, rot);
        Piece built = placed.GetComponent<Piece>();
        // doAttack is not read and the creator gets PlatformUserID.None; resources are taken at
        // quality level 0, which GetAmount charges as m_amount.
        if (built != null) built.SetCreator(GetPlayerID(), Splatform.PlatformUserID.None);
        ConsumeResources(piece.m_resources, 0);
        return true;
    }

    public void AddKnownPiece(Piece piece)
    {
        if (m_knownRecipes.Add(piece.m_name)) UpdateAvailablePiecesList();
    }

    public void UpdateAvailablePiecesList()
    {
        if (m_buildPieces != null) m_buildPieces.UpdateAvailable(m_knownRecipes, this, false, false);
    }

    // The ghost sits where the look ray meets something (there is no ground to meet, only colliders).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (m_placementGhost == null)
        {
            m_placementStatus = PlacementStatus.Invalid;
            return;
        }
        if (Physics.Raycast(GetEyePoint(), GetLookDir(), out RaycastHit hit, m_maxPlaceDistance, m_placeRayMask))
        {
            m_placementGhost.SetActive(true);
            m_placementGhost.transform.position = hit.point;
            m_placementStatus = PlacementStatus.Valid;
        }
        else
        {
            m_placementGhost.SetActive(false);
            m_placementStatus = PlacementStatus.NoRayHits;
        }
    }

    // Takes away the piece the look ray meets.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemovePiece()
    {
        // m_canBeRemoved and the creator are not read and no resources are dropped; the piece is
        // destroyed outright through ZNetScene.
        if (!Physics.Raycast(GetEyePoint(), GetLookDir(), out RaycastHit hit, m_maxPlaceDistance, m_removeRayMask)) return false;
        Piece piece = hit.collider != null ? hit.collider.GetComponentInParent<Piece>() : null;
        if (piece == null) return false;
        ZNetScene.instance.Destroy(piece.gameObject);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        // m_craftingStation is not read in any mode; CanAlmostBuild only asks that each material
        // be known, and CanBuild compares the count with m_amount alone.
        if (mode == RequirementMode.IsKnown) return m_knownRecipes.Contains(piece.m_name);
        foreach (Piece.Requirement req in piece.m_resources)
        {
            if (req.m_resItem == null) continue;
            string name = req.m_resItem.m_itemData.m_shared.m_name;
            if (mode == RequirementMode.CanAlmostBuild ? !m_knownMaterial.Contains(name) : m_inventory.CountItems(name) < req.m_amount)
                return false;
        }
        return true;
    }

    // With discover, knowing every material is enough; otherwise the inventory must hold them.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount = 1)
    {
        // The count needed is GetAmount(qualityLevel) times amount: at quality 3 with
        // m_amountPerLevel 2 and amount 1, four are needed.
        foreach (Piece.Requirement req in piece.m_resources)
        {
            if (req.m_resItem == null) continue;
            string name = req.m_resItem.m_itemData.m_shared.m_name;
            if (discover ? !m_knownMaterial.Contains(name) : m_inventory.CountItems(name) < req.GetAmount(qualityLevel) * amount)
                return false;
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        // itemQuality is not read, so items of any quality are taken.
        foreach (Piece.Requirement req in requirements)
        {
            if (req.m_resItem == null) continue;
            int amount = req.GetAmount(qualityLevel) * multiplier;
            if (amount > 0) m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, amount);
        }
    }

    // Materials picked up become known; a recipe becomes known once it is enabled.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateKnownRecipesList()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems()) m_knownMaterial.Add(item.m_shared.m_name);
        if (ObjectDB.instance == null) return;
        // Every enabled recipe becomes known whether or not its materials were ever seen.
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            if (recipe.m_enabled && recipe.m_item != null) m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name);
    }
}
