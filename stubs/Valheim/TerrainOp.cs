// Stand-in for TerrainOp, a type of the game: a terrain tool's stroke (raise, level, paint) placed as a piece.
using System;
using UnityEngine;

public partial class TerrainOp : MonoBehaviour
{
    [Serializable]
    public class Settings
    {
        public bool m_raise;
        public bool m_square = true;
        public TerrainModifier.PaintType m_paintType;
    }

    public Settings m_settings = new Settings();
}
