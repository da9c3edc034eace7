// Stand-in for Hud, a type of the game: the HUD's state (hovered build piece, piece selection open or not).
using UnityEngine;

public partial class Hud : MonoBehaviour
{
    public static Hud instance;

    public Piece m_hoveredPiece;
    public bool m_pieceSelectionVisible;

    public void Awake() => instance = this;

    public static bool IsPieceSelectionVisible() => instance != null && instance.m_pieceSelectionVisible;

    public static void HidePieceSelection()
    {
        if (instance != null)
            instance.m_pieceSelectionVisible = false;
    }
}
