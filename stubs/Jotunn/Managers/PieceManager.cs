// Stand-in for Jotunn.Managers.PieceManager: keeps the mods' pieces and build tables and puts each piece on its table.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PieceManager
    {
        private static PieceManager _instance;
        private readonly List<CustomPiece> _pieces = new List<CustomPiece>();
        private readonly List<CustomPieceTable> _tables = new List<CustomPieceTable>();
        private bool _registered;

        public static PieceManager Instance => _instance ?? (_instance = new PieceManager());

        // The host raises this through RegisterInPieceTables once the game's items exist.
        public static event Action OnPiecesRegistered;

        public bool AddPiece(CustomPiece customPiece)
        {
            if (customPiece?.PiecePrefab == null || _pieces.Contains(customPiece))
            {
                return false;
            }
            _pieces.Add(customPiece);
            PrefabManager.Instance.AddPrefab(customPiece.PiecePrefab);
            if (_registered)
            {
                Register(customPiece);
            }
            return true;
        }

        public void AddPieceTable(CustomPieceTable customPieceTable)
        {
            if (!_tables.Contains(customPieceTable))
            {
                _tables.Add(customPieceTable);
            }
        }

        // A table by the name of its own object, or by the tool item that carries it.
        public PieceTable GetPieceTable(string name)
        {
            CustomPieceTable custom = _tables.FirstOrDefault(table => table.PieceTablePrefab != null && table.PieceTablePrefab.name == name);
            if (custom != null)
            {
                return custom.PieceTable;
            }
            GameObject prefab = PrefabManager.Instance.GetPrefab(name);
            if (prefab == null)
            {
                return null;
            }
            PieceTable carried = prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces;
            return carried != null ? carried : prefab.GetComponent<PieceTable>();
        }

        // The mods' tables and every table a game item carries.
        public List<PieceTable> GetPieceTables()
        {
            var tables = _tables.Select(table => table.PieceTable).Where(table => table != null).ToList();
            if (ObjectDB.instance != null)
            {
                foreach (GameObject item in ObjectDB.instance.m_items)
                {
                    PieceTable table = item != null ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces : null;
                    if (table != null && !tables.Contains(table))
                    {
                        tables.Add(table);
                    }
                }
            }
            return tables;
        }

        public void RegisterPieceInPieceTable(GameObject prefab, string pieceTable, string category = null)
        {
            PieceTable table = GetPieceTable(pieceTable);
            if (prefab == null || table == null)
            {
                Logger.LogWarning($"Could not put {(prefab != null ? prefab.name : "nothing")} on the build table {pieceTable}");
                return;
            }
            Piece piece = prefab.GetComponent<Piece>();
            // A category name that is not a member of Piece.PieceCategory is silently dropped in
            // this stub, and the piece keeps the category already on its prefab; Jotunn instead
            // creates a new build category by that name.
            if (piece != null && category != null && Enum.TryParse(category, out Piece.PieceCategory parsed))
            {
                piece.m_category = parsed;
            }
            if (!table.m_pieces.Contains(prefab))
            {
                table.m_pieces.Add(prefab);
            }
        }

        // Puts every kept piece (and every later one) on its table, then tells the mods.
        public void RegisterInPieceTables()
        {
            _registered = true;
            foreach (CustomPiece piece in _pieces)
            {
                Register(piece);
            }
            OnPiecesRegistered?.Invoke();
        }

        private void Register(CustomPiece piece)
        {
            RegisterPieceInPieceTable(piece.PiecePrefab, piece.PieceTable, piece.Category);
        }
    }
}
