// Stand-in for InventoryGui, a type of the game: the inventory window and the container open beside it.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public partial class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public RectTransform m_container;
    public InventoryGrid m_containerGrid;
    public Text m_containerName;
    public Container m_currentContainer;
    public bool m_visible;

    public void Awake() => instance = this;

    public static bool IsVisible() => instance != null && instance.m_visible;

    public bool IsContainerOpen() => m_currentContainer != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container, int activeGroup = 1)
    {
        m_visible = true;
        m_currentContainer = container;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        m_visible = false;
        CloseContainer();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (m_visible)
            UpdateContainer(Player.m_localPlayer);
    }

    // Shows the open container's inventory in the container grid; a container gone away is closed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateContainer(Player player)
    {
        if (m_currentContainer == null)
        {
            if (m_containerGrid != null)
                m_containerGrid.UpdateInventory(null);
            return;
        }
        if (m_container != null)
            m_container.gameObject.SetActive(true);
        if (m_containerName != null)
            m_containerName.text = Localization.instance.Localize(m_currentContainer.GetHoverName());
        if (m_containerGrid != null)
            m_containerGrid.UpdateInventory(m_currentContainer.GetInventory());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CloseContainer()
    {
        m_currentContainer = null;
        if (m_container != null)
            m_container.gameObject.SetActive(false);
        if (m_containerGrid != null)
            m_containerGrid.UpdateInventory(null);
    }

    // A right click uses the item: here it is only remembered as the grid's selection.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        if (grid != null)
            grid.m_selected = item;
    }

    // Shows one requirement of a recipe; true when the player has enough of it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality)
    {
        bool shown = req != null && req.m_resItem != null;
        elementRoot.gameObject.SetActive(shown);
        return shown && player.GetInventory().CountItems(req.m_resItem.m_itemData.m_shared.m_name) >= req.GetAmount(quality);
    }
}
