// Stand-in for Skills, a type of the game: a character's skill levels, raised by use.
using System.Collections.Generic;
using UnityEngine;

public partial class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None, Swords, Knives, Clubs, Polearms, Spears, Axes, Bows, Pickaxes, Crossbows
    }

    private readonly Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();

    // Each use adds a little; levels run from 0 to 100.
    public void RaiseSkill(SkillType skill, float factor = 1f)
    {
        if (skill == SkillType.None) return;
        m_levels.TryGetValue(skill, out float level);
        m_levels[skill] = Mathf.Min(100f, level + 0.1f * factor);
    }
}
