// Stand-in for Recipe, a type of the game: how an item is crafted (what it makes, where, from what).
public partial class Recipe : UnityEngine.ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public bool m_requireOnlyOneIngredient;
    public float m_qualityResultAmountMultiplier = 1f;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}
