// Stand-in for MineRock, a type of the game: a rock mined for what it drops, from a least tool tier up.
using UnityEngine;

public partial class MineRock : MonoBehaviour
{
    public int m_minToolTier;
    public DropTable m_dropItems = new DropTable();
}
