// Stand-in for Piece, a type of the game: a placed building piece, what it costs, its category and who built it.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Piece : MonoBehaviour
{
    public enum PieceCategory
    {
        Misc,
        Crafting,
        Building,
        Furniture
    }

    [Flags]
    public enum UsageTagFlags
    {
        None = 0,
        Misc = 1
    }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
        public bool m_upgraderResource;

        // Level 1 (crafting) costs m_amount; each higher quality level costs m_amountPerLevel per level.
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    public static List<Piece> s_allPieces = new List<Piece>();

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public UsageTagFlags m_usage = UsageTagFlags.Misc;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    public bool m_enabled = true;
    public bool m_clipEverything;
    public bool m_groundOnly;
    public bool m_cultivatedGroundOnly;
    public bool m_notOnFloor;
    public bool m_notOnWood;
    public bool m_notOnTiltingSurface;
    public bool m_inCeilingOnly;
    public bool m_onlyInTeleportArea;
    public bool m_noInWater;
    public bool m_allowedInDungeons;
    public float m_spaceRequirement;
    public bool m_repairPiece;
    public bool m_canBeRemoved = true;
    public int m_comfort;
    public EffectList m_placeEffect = new EffectList();
    public ZNetView m_nview;
    public long m_creator;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        s_allPieces.Add(this);
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null)
            m_creator = m_nview.GetZDO().GetLong(ZDOVars.s_creator, 0L);
    }

    private void OnDestroy() => s_allPieces.Remove(this);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCreator(long uid, Splatform.PlatformUserID platformUserID)
    {
        // platformUserID is not stored; only the numeric creator id reaches the ZDO.
        m_creator = uid;
        if (m_nview != null && m_nview.IsValid())
            m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
    }

    public long GetCreator() =>
        m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_creator, m_creator) : m_creator;

    public bool IsPlacedByPlayer() => GetCreator() != 0L;

    // Drops the recoverable resources of the piece where it stands.
    public void DropResources(HitData hitData)
    {
        foreach (Requirement requirement in m_resources)
        {
            if (requirement?.m_resItem == null || !requirement.m_recover || requirement.m_amount <= 0)
                continue;
            ItemDrop.DropItem(requirement.m_resItem.m_itemData, requirement.m_amount, transform.position + Vector3.up * 0.5f, Quaternion.identity);
        }
    }
}
