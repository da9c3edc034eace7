// Stand-in pieces of the game that another helper's branch is still writing (temporary; removed at its merge).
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
