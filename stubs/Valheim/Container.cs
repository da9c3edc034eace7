// Stand-in for Container, a type of the game: a chest whose inventory is kept in its ZDO and opened by players.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Container : MonoBehaviour, Hoverable, Interactable
{
    public enum PrivacySetting
    {
        Private,
        Group,
        Public
    }

    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone;
    public bool m_autoDestroyEmpty;
    public EffectList m_openEffects = new EffectList();
    public EffectList m_closeEffects = new EffectList();
    public GameObject m_destroyedLootPrefab;
    public Vagon m_wagon;
    public ZNetView m_nview;
    public Piece m_piece;
    public Inventory m_inventory;
    public uint m_lastRevision = uint.MaxValue;
    public string m_lastDataString = "";
    public bool m_loading;
    public bool m_inUse;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = m_wagon != null ? m_wagon.GetComponent<ZNetView>() : GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        m_inventory.m_onChanged += OnContainerChanged;
        if (m_nview == null || m_nview.GetZDO() == null)
            return;
        m_nview.Register<long>("RPC_RequestOpen", RPC_RequestOpen);
        m_nview.Register<bool>("RPC_OpenResponse", RPC_OpenResponse);
        m_nview.Register<long>("RPC_RequestStack", RPC_RequestStack);
        m_nview.Register<bool>("RPC_StackResponse", RPC_StackResponse);
        m_nview.Register<long>("RPC_RequestTakeAll", RPC_RequestTakeAll);
        m_nview.Register<bool>("RPC_TakeAllResponse", RPC_TakeAllResponse);
        Load();
        InvokeRepeating("CheckForChanges", 0f, 1f);
    }

    // Picks up inventory written to the ZDO from elsewhere, and lets go of the chest once its panel is closed.
    public void CheckForChanges()
    {
        if (m_nview == null || !m_nview.IsValid())
            return;
        Load();
        // m_autoDestroyEmpty is never checked, so an emptied chest stays; the game removes such a
        // container once it is empty and not in use.
        if (m_inUse && (InventoryGui.instance == null || InventoryGui.instance.m_currentContainer != this))
            SetInUse(false);
    }

    public Inventory GetInventory() => m_inventory;

    public bool IsInUse() => m_inUse || (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_inUse));

    public void SetInUse(bool inUse)
    {
        if (m_inUse == inUse)
            return;
        m_inUse = inUse;
        if (m_nview != null && m_nview.IsValid())
            m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse);
        (inUse ? m_openEffects : m_closeEffects)?.Create(transform.position, transform.rotation);
    }

    public bool CheckAccess(long playerID)
    {
        if (m_privacy != PrivacySetting.Private)
            return true;
        return m_piece == null || m_piece.GetCreator() == playerID;
    }

    public string GetHoverName() => m_name;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string text = m_name + (m_inventory != null && m_inventory.NrOfItems() == 0 ? " ( $piece_container_empty )" : "");
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }

    // Asks the chest's owner to open it; the answer opens the panel.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid())
            return false;
        long playerID = character is Player player ? player.GetPlayerID() : 0L;
        // m_checkGuardStone is not consulted, so a ward never stops the opening; the game refuses
        // to open a guarded chest inside a ward the player has no access to.
        if (!CheckAccess(playerID))
        {
            character.Message(MessageHud.MessageType.Center, "$msg_cantopen");
            return true;
        }
        m_nview.InvokeRPC("RPC_RequestOpen", playerID);
        return true;
    }

    // The owner grants a request when no other peer has the chest open and the player may use it, and hands the
    // chest over.
    private bool Grant(long uid, long playerID)
    {
        if ((IsInUse() && !m_inUse) || !CheckAccess(playerID))
            return false;
        m_nview.GetZDO().SetOwner(uid);
        return true;
    }

    public void RPC_RequestOpen(long uid, long playerID)
    {
        if (m_nview.IsOwner())
            m_nview.InvokeRPC(uid, "RPC_OpenResponse", Grant(uid, playerID));
    }

    public void RPC_OpenResponse(long uid, bool granted)
    {
        if (Player.m_localPlayer == null)
            return;
        if (!granted)
        {
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_inuse");
            return;
        }
        SetInUse(true);
        if (InventoryGui.instance != null)
            InventoryGui.instance.Show(this);
    }

    public void RPC_RequestStack(long uid, long playerID)
    {
        if (m_nview.IsOwner())
            m_nview.InvokeRPC(uid, "RPC_StackResponse", Grant(uid, playerID));
    }

    // Puts into the chest every carried item of a kind the chest already holds.
    public void RPC_StackResponse(long uid, bool granted)
    {
        if (Player.m_localPlayer == null || !granted)
            return;
        Inventory carried = Player.m_localPlayer.GetInventory();
        foreach (ItemDrop.ItemData item in carried.GetAllItems().ToArray())
            if (!item.m_equipped && m_inventory.CountItems(item.m_shared.m_name) > 0)
                m_inventory.MoveItemToThis(carried, item);
    }

    public void RPC_RequestTakeAll(long uid, long playerID)
    {
        if (m_nview.IsOwner())
            m_nview.InvokeRPC(uid, "RPC_TakeAllResponse", Grant(uid, playerID));
    }

    public void RPC_TakeAllResponse(long uid, bool granted)
    {
        if (Player.m_localPlayer != null && granted)
            Player.m_localPlayer.GetInventory().MoveAll(m_inventory);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public void OnContainerChanged()
    {
        if (m_loading || m_nview == null || !m_nview.IsOwner())
            return;
        Save();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save()
    {
        ZPackage pkg = new ZPackage();
        m_inventory.Save(pkg);
        // Kept as bytes, as the mod reads and writes the items of chests that are not loaded.
        byte[] bytes = pkg.GetArray();
        string data = Convert.ToBase64String(bytes);
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_items, bytes);
        m_lastRevision = zdo.DataRevision;
        m_lastDataString = data;
    }

    // Reads the inventory from the ZDO when the ZDO changed since the last read; false when nothing changed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Load()
    {
        ZDO zdo = m_nview.GetZDO();
        if (zdo.DataRevision == m_lastRevision)
            return false;
        m_lastRevision = zdo.DataRevision;
        byte[] bytes = zdo.GetByteArray(ZDOVars.s_items, null);
        string data = bytes != null ? Convert.ToBase64String(bytes) : "";
        if (data == m_lastDataString)
            return true;
        m_loading = true;
        if (string.IsNullOrEmpty(data))
            m_inventory.RemoveAll();
        else
            m_inventory.Load(new ZPackage(bytes));
        m_loading = false;
        m_lastDataString = data;
        return true;
    }

    public void DropAllItems()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToArray())
            ItemDrop.DropItem(item, 0, transform.position + Vector3.up * 0.5f, Quaternion.identity);
        m_inventory.RemoveAll();
    }

    // The chest is gone: its items fall out where it stood.
    public void OnDestroyed()
    {
        if (m_nview != null && m_nview.IsOwner())
            DropAllItems();
    }
}
