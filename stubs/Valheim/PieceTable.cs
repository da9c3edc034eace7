// Stand-in for PieceTable, a type of the game: the pieces a building tool offers, and those the player can build now.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public List<List<Piece>> m_availablePieces = new List<List<Piece>>();

    // Sorts the table's enabled pieces that the player knows (or all, with no placement cost) into one row per category.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAvailable(HashSet<string> knownRecipies, Player player, bool hideUnavailable, bool noPlacementCost)
    {
        m_availablePieces.Clear();
        foreach (Piece.PieceCategory category in System.Enum.GetValues(typeof(Piece.PieceCategory)))
            m_availablePieces.Add(new List<Piece>());
        foreach (GameObject prefab in m_pieces)
        {
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece == null || !piece.m_enabled)
                continue;
            if (!noPlacementCost && knownRecipies != null && !knownRecipies.Contains(piece.m_name))
                continue;
            m_availablePieces[(int)piece.m_category].Add(piece);
        }
    }
}
