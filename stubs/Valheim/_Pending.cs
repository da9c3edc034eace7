// Stand-in pieces of the game that another helper's branch is still writing (temporary; removed at its merge).
public partial class Piece
{
    public enum PieceCategory { Misc, Crafting, BuildingWorkbench, BuildingStonecutter, Furniture, Max }
    public string m_name = "";
    public string m_description = "";
    public UnityEngine.Sprite m_icon;
    public PieceCategory m_category;
    public Requirement[] m_resources = new Requirement[0];

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }
}

public partial class Container
{
    public Inventory m_inventory;
    public Inventory GetInventory() => m_inventory;
}

public partial class PieceTable : UnityEngine.MonoBehaviour
{
    public System.Collections.Generic.List<UnityEngine.GameObject> m_pieces = new System.Collections.Generic.List<UnityEngine.GameObject>();
}

public partial class Recipe
{
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public partial class ItemDrop
{
    public partial class ItemData
    {
        public partial class SharedData
        {
            public PieceTable m_buildPieces;
        }
    }
}
