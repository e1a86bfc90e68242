/* Stand-in for the game's DamageText: the floating texts shown at a world point (damage numbers, bonus notes). It keeps
 * each text it is asked to show (m_worldTexts) for m_textDuration seconds of game time, then drops it (Update). */
using System.Collections.Generic;
using UnityEngine;

public partial class DamageText : MonoBehaviour
{
    public static DamageText instance;

    public enum TextType { Normal, Resistant, Weak, Immune, Heal, TooHard, Blocked, Bonus }

    public class WorldTextInstance
    {
        public TextType m_type;
        public Vector3 m_worldPos;
        public string m_text;
        public bool m_mySelf;
        public float m_timer;
    }

    public float m_textDuration = 1.5f;
    public List<WorldTextInstance> m_worldTexts = new List<WorldTextInstance>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void ShowText(TextType type, Vector3 pos, string text, bool player = false)
    {
        m_worldTexts.Add(new WorldTextInstance { m_type = type, m_worldPos = pos, m_text = text, m_mySelf = player });
    }

    private void Update()
    {
        for (int i = m_worldTexts.Count - 1; i >= 0; i--)
        {
            var text = m_worldTexts[i];
            text.m_timer += Time.deltaTime;
            if (text.m_timer > m_textDuration) m_worldTexts.RemoveAt(i);
        }
    }
}
