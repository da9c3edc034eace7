// Stand-in for DropOnDestroyed, a type of the game: what an object leaves behind when it is destroyed.
using UnityEngine;

public partial class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
}
