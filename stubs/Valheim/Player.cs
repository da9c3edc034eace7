// Stand-in for Player, a type of the game: the local player (id, name, inventory, build mode, known recipes) and the list of players.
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

    public GameObject m_placementGhost;
    public PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    public int m_placeRayMask;
    public int m_removeRayMask;
    public float m_maxPlaceDistance = 5f;
    public GameObject m_hovering;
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

    // Materials picked up become known; a recipe becomes known once it is enabled.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateKnownRecipesList()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems()) m_knownMaterial.Add(item.m_shared.m_name);
        if (ObjectDB.instance == null) return;
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            if (recipe.m_enabled && recipe.m_item != null) m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name);
    }
}
