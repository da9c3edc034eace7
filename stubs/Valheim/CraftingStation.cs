// Stand-in for CraftingStation, a type of the game: a workbench with a build range, a level raised by extensions,
// and a fire or roof it may need.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class CraftingStation : MonoBehaviour
{
    public static List<CraftingStation> m_allStations = new List<CraftingStation>();

    public string m_name = "";
    public float m_rangeBuild = 10f;
    public bool m_craftRequireRoof = true;
    public bool m_craftRequireFire;
    public Transform m_roofCheckPoint;
    public float m_fireCheckRadius = 1f;
    public bool m_upgrader;
    public bool m_haveFire;
    public EffectList m_craftItemEffects = new EffectList();
    public EffectList m_craftItemDoneEffects = new EffectList();
    public EffectList m_repairItemDoneEffects = new EffectList();

    private void Awake() => m_allStations.Add(this);

    private void OnDestroy() => m_allStations.Remove(this);

    private void Update()
    {
        if (m_craftRequireFire)
            m_haveFire = EffectArea.IsPointInsideArea(transform.position, EffectArea.Type.Burning, m_fireCheckRadius) != null;
    }

    // One, plus one for every extension of this station standing within its reach.
    public int GetLevel(bool checkExtensions = true)
    {
        // Every matching extension in reach adds one, duplicates included. In the game, two of the
        // same extension raise the level only once, so two identical extensions give level 3 here
        // but 2 there.
        int level = 1;
        if (checkExtensions)
            foreach (StationExtension extension in StationExtension.m_allExtensions)
                if (extension != null && extension.m_craftingStation != null && extension.m_craftingStation.m_name == m_name
                    && Vector3.Distance(extension.transform.position, transform.position) <= extension.m_maxStationDistance)
                    level++;
        return level;
    }

    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        foreach (CraftingStation station in m_allStations)
            if (station != null && station.m_name == name && Vector3.Distance(station.transform.position, point) <= station.m_rangeBuild)
                return station;
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string text = m_name + " ( $msg_stationlevel " + GetLevel() + " )";
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }
}
