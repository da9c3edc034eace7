// Stand-in for Tutorial, a type of the game: the tutorial texts by name.
using System.Collections.Generic;
using UnityEngine;

public partial class Tutorial : MonoBehaviour
{
    public class TutorialText
    {
        public string m_name;
        public string m_topic;
        public string m_label;
        public string m_text;
    }

    public static Tutorial instance;
    public List<TutorialText> m_texts = new List<TutorialText>();

    public void Awake() => instance = this;
}
