// Stand-in for Jotunn.Entities.CustomPiece: a buildable prefab, the table it goes on and its build menu category.
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        // Clones the game's prefab baseName under the new name and applies the config to its Piece.
        public CustomPiece(string name, string baseName, PieceConfig pieceConfig)
        {
            PiecePrefab = PrefabManager.Instance.CreateClonedPrefab(name, baseName);
            Piece = PiecePrefab != null ? PiecePrefab.GetComponent<Piece>() : null;
            PieceTable = pieceConfig.PieceTable;
            Category = pieceConfig.Category;
            if (Piece == null)
            {
                return;
            }
            if (pieceConfig.Name != null)
            {
                Piece.m_name = pieceConfig.Name;
            }
            if (pieceConfig.Description != null)
            {
                Piece.m_description = pieceConfig.Description;
            }
            if (pieceConfig.Icon != null)
            {
                Piece.m_icon = pieceConfig.Icon;
            }
            Piece.m_resources = RequirementConfig.GetRequirements(pieceConfig.Requirements);
        }

        public CustomPiece(GameObject piecePrefab, string pieceTable, bool fixReference)
        {
            PiecePrefab = piecePrefab;
            Piece = piecePrefab != null ? piecePrefab.GetComponent<Piece>() : null;
            PieceTable = pieceTable;
        }

        public GameObject PiecePrefab { get; }

        public Piece Piece { get; }

        public string PieceTable { get; set; }

        public string Category { get; set; }
    }
}
