// Stand-in for StationExtension, a type of the game: an add-on that raises the level of a crafting station near it.
using System.Collections.Generic;
using UnityEngine;

public partial class StationExtension : MonoBehaviour
{
    public static List<StationExtension> m_allExtensions = new List<StationExtension>();

    public CraftingStation m_craftingStation;
    public float m_maxStationDistance = 5f;

    private void Awake() => m_allExtensions.Add(this);

    private void OnDestroy() => m_allExtensions.Remove(this);
}
