/* Stand-in for the game's GuiBar: a fill bar whose child rect (m_bar) is m_width wide at full value and shrinks with
 * the value; SetColor tints the bar's image. */
using UnityEngine;
using UnityEngine.UI;

public partial class GuiBar : MonoBehaviour
{
    public RectTransform m_bar;
    /// <summary>Width of the bar at full value; read from m_bar on Awake unless already set.</summary>
    public float m_width;
    public float m_value = 1f;
    public float m_maxValue = 1f;
    public Color m_color = Color.white;

    private void Awake()
    {
        if (m_bar == null) return;
        if (m_width <= 0f) m_width = m_bar.sizeDelta.x;
        var image = m_bar.GetComponent<Image>();
        if (image != null) m_color = image.color;
    }

    public void SetWidth(float width)
    {
        m_width = width;
        Apply();
    }

    /// <summary>Value as a share of m_maxValue (1 by default); the bar fills that share of its width.</summary>
    public void SetValue(float value)
    {
        m_value = value;
        Apply();
    }

    public void SetMaxValue(float value)
    {
        m_maxValue = value;
        Apply();
    }

    public void SetColor(Color color)
    {
        m_color = color;
        if (m_bar == null) return;
        var image = m_bar.GetComponent<Image>();
        if (image != null) image.color = color;
    }

    private void Apply()
    {
        if (m_bar == null) return;
        float share = m_maxValue > 0f ? Mathf.Clamp01(m_value / m_maxValue) : 0f;
        m_bar.sizeDelta = new Vector2(m_width * share, m_bar.sizeDelta.y);
    }
}
