/* Stand-in for the game's TextInput (the naming box) and its TextReceiver interface. RequestText opens the box for a
 * receiver with a topic, its current text and a character limit; each frame (Update) Enter hands the typed text
 * (m_inputText, cut to the limit) to the receiver and closes the box, Escape closes it without a change. */
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

public partial class TextInput : MonoBehaviour
{
    public static TextInput instance;

    public GameObject m_panel;
    public TextMeshProUGUI m_topic;
    /// <summary>The text typed in the box (what the player types goes here).</summary>
    public string m_inputText = "";
    public TextReceiver m_queuedSign;
    public int m_charLimit;
    /// <summary>Time.frameCount of the last close, so the game's other Escape handlers leave that key press alone.</summary>
    public int m_hiddenFrame = -1;

    private void Awake()
    {
        instance = this;
        if (m_panel == null) m_panel = ScreenBuild.Rect("panel", transform, 500f, 120f, false).gameObject;
        if (m_topic == null) m_topic = ScreenBuild.Text("topic", m_panel.transform, "", 400f, 30f);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_panel != null && instance.m_panel.activeSelf;

    public void RequestText(TextReceiver sender, string topic, int charLimit)
    {
        m_queuedSign = sender;
        m_charLimit = charLimit;
        m_topic.text = Localization.instance.Localize(topic);
        m_inputText = sender?.GetText() ?? "";
        m_panel.SetActive(true);
    }

    /// <summary>Enter: the typed text, cut to the limit, goes to the receiver.</summary>
    public void OnEnter()
    {
        var text = m_inputText ?? "";
        if (m_charLimit > 0 && text.Length > m_charLimit) text = text.Substring(0, m_charLimit);
        var receiver = m_queuedSign;
        Hide();
        receiver?.SetText(text);
    }

    public void OnCancel() => Hide();

    public void Hide()
    {
        if (!IsVisible()) return;
        m_panel.SetActive(false);
        m_queuedSign = null;
        m_hiddenFrame = Time.frameCount;
    }

    private void Update()
    {
        if (!IsVisible()) return;
        if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) OnEnter();
        else if (Input.GetKeyDown(KeyCode.Escape)) OnCancel();
    }
}
