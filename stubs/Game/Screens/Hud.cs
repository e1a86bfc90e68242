/* Stand-in for the game's Hud: the in-game HUD's root, its hover-name text (whose font other UI copies) and the
 * radial menu, which is Active while its object is shown. */
using TMPro;
using UnityEngine;

public partial class Hud : MonoBehaviour
{
    public static Hud instance;

    public GameObject m_rootObject;
    public TextMeshProUGUI m_hoverName;
    public RadialMenu m_radialMenu;

    private void Awake()
    {
        instance = this;
        if (m_rootObject == null) m_rootObject = ScreenBuild.Rect("hudroot", transform, 1920f, 1080f).gameObject;
        if (m_hoverName == null) m_hoverName = ScreenBuild.Text("HoverName", m_rootObject.transform, "", 400f, 30f);
        if (m_radialMenu == null)
        {
            var radial = ScreenBuild.Rect("RadialMenu", m_rootObject.transform, 600f, 600f, false);
            m_radialMenu = radial.gameObject.AddComponent<RadialMenu>();
        }
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

/// <summary>The HUD's radial (quick-select) menu: Active while its object is shown.</summary>
public partial class RadialMenu : MonoBehaviour
{
    public bool Active => gameObject.activeInHierarchy;
}
