/* Stand-in for the game's MessageHud: shows messages to the player, localized as the game does; each shown message is
   kept (m_shown, oldest first) and handed to the host's GameHost.Shown. */
using System.Collections.Generic;
using UnityEngine;

public partial class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance => s_instance;
    static MessageHud s_instance;

    public struct Shown
    {
        public MessageType m_type;
        public string m_text;
        public int m_amount;
        public float m_time;
        public override string ToString() => m_text;
    }

    public readonly List<Shown> m_shown = new List<Shown>();

    void Awake() => s_instance = this;

    void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool insertFront = false)
    {
        text = Localization.instance.Localize(text);
        m_shown.Add(new Shown { m_type = type, m_text = text, m_amount = amount, m_time = Time.time });
        GameHost.Show(text);
    }

    internal static void ResetStatics() => s_instance = null;
}
