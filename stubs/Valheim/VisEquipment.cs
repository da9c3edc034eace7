// Stand-in for VisEquipment, a type of the game: what a character shows it wears and holds (item hashes, model, colours).
using UnityEngine;

public partial class VisEquipment : MonoBehaviour
{
    public int m_rightItem;
    public int m_leftItem;
    public int m_leftItemVariant;
    public int m_rightBackItem;
    public int m_leftBackItem;
    public int m_modelIndex;
    public int m_hairItem;
    public int m_beardItem;
    public Vector3 m_skinColor = Vector3.one;
    public Vector3 m_hairColor = Vector3.one;

    public void SetModel(int index) => m_modelIndex = index;

    public void SetHairItem(int hash) => m_hairItem = hash;

    public void SetBeardItem(int hash) => m_beardItem = hash;

    public void SetSkinColor(Vector3 color) => m_skinColor = color;

    public void SetHairColor(Vector3 color) => m_hairColor = color;
}
