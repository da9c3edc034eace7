// Stand-in for DropTable, a type of the game: what an object drops, item by item with amounts and weights.
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public partial class DropTable
{
    [System.Serializable]
    public struct DropData
    {
        public GameObject m_item;
    }

    public List<DropData> m_drops = new List<DropData>();
}
