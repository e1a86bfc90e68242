/* Stand-in for the game's Minimap: keeps the pins it is given (m_pins). Each frame (Update) every pin without a marker
 * gets one (an image of its icon, twice the size for double-size pins) under the small map's pin root, and every
 * marker is placed at its pin's offset from the local player (m_pixelsPerMeter); DestroyPinMarker drops a pin's marker
 * so the next frame draws it again, RemovePin drops the pin. */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public partial class Minimap : MonoBehaviour
{
    public static Minimap instance;

    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }

    public class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
        public bool m_save;
        public long m_ownerID;
        public bool m_checked;
        public bool m_doubleSize;
        public RectTransform m_uiElement;
        public Image m_iconElement;
    }

    [System.Serializable]
    public class SpriteData
    {
        public PinType m_name;
        public Sprite m_icon;
    }

    public List<PinData> m_pins = new List<PinData>();
    public List<SpriteData> m_icons = new List<SpriteData>();
    public RectTransform m_pinRootSmall;
    public float m_pinSizeSmall = 32f;
    public float m_pixelsPerMeter = 0.5f;

    private void Awake()
    {
        instance = this;
        if (m_pinRootSmall == null) m_pinRootSmall = ScreenBuild.Rect("pin_root", transform, 256f, 256f);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L)
    {
        var pin = new PinData
        {
            m_type = type,
            m_name = name ?? "",
            m_pos = pos,
            m_icon = GetSprite(type),
            m_save = save,
            m_checked = isChecked,
            m_ownerID = ownerID,
        };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        if (pin == null) return;
        DestroyPinMarker(pin);
        m_pins.Remove(pin);
    }

    public void DestroyPinMarker(PinData pin)
    {
        if (pin.m_uiElement != null) Destroy(pin.m_uiElement.gameObject);
        pin.m_uiElement = null;
        pin.m_iconElement = null;
    }

    public Sprite GetSprite(PinType type)
    {
        foreach (var data in m_icons)
            if (data.m_name == type) return data.m_icon;
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        var player = Player.m_localPlayer;
        var centre = player != null ? player.transform.position : Vector3.zero;
        foreach (var pin in m_pins)
        {
            if (pin.m_uiElement == null)
            {
                float size = pin.m_doubleSize ? m_pinSizeSmall * 2f : m_pinSizeSmall;
                pin.m_iconElement = ScreenBuild.Image("pin", m_pinRootSmall, Color.white, size, size);
                pin.m_iconElement.sprite = pin.m_icon;
                pin.m_uiElement = pin.m_iconElement.GetComponent<RectTransform>();
            }
            pin.m_uiElement.anchoredPosition = new Vector2(pin.m_pos.x - centre.x, pin.m_pos.z - centre.z) * m_pixelsPerMeter;
        }
    }
}
