// Stand-in for Jotunn.Entities.CustomPieceTable: a new build table (the list of pieces a tool offers).
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomPieceTable
    {
        public CustomPieceTable(string name, PieceTableConfig config)
        {
            PieceTablePrefab = PrefabManager.Instance.CreateEmptyPrefab(name, false);
            PieceTable = PieceTablePrefab.AddComponent<PieceTable>();
            Config = config;
        }

        public GameObject PieceTablePrefab { get; }

        public PieceTable PieceTable { get; }

        public PieceTableConfig Config { get; }
    }
}
