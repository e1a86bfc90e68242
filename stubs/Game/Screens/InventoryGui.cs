/* Stand-in for the game's InventoryGui: the inventory screen, shown with or without an open container. Each frame
 * (Update) it opens on the inventory key (Tab), closes on Tab or Escape or when the local player is gone or dead, and
 * closes the container once the player is further from it than m_autoCloseDistance. */
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public GameObject m_inventoryRoot;
    public GameObject m_container;
    public Container m_currentContainer;
    public float m_autoCloseDistance = 4f;
    /// <summary>Time.frameCount of the last Hide, so the game's other Escape handlers leave that key press alone.</summary>
    public int m_hiddenFrame = -1;

    private void Awake()
    {
        instance = this;
        if (m_inventoryRoot == null) m_inventoryRoot = ScreenBuild.Rect("root", transform, 1200f, 800f, false).gameObject;
        if (m_container == null) m_container = ScreenBuild.Rect("Container", m_inventoryRoot.transform, 600f, 400f, false).gameObject;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_inventoryRoot != null && instance.m_inventoryRoot.activeSelf;

    /// <summary>Shows the inventory, with <paramref name="container"/> opened beside it when one is given.</summary>
    public void Show(Container container, int activeGroup = 1)
    {
        m_inventoryRoot.SetActive(true);
        if (container != null) SetupContainer(container);
    }

    public void Hide()
    {
        if (!IsVisible()) return;
        CloseContainer();
        m_inventoryRoot.SetActive(false);
        m_hiddenFrame = Time.frameCount;
    }

    public void SetupContainer(Container container)
    {
        if (m_currentContainer != null && m_currentContainer != container) m_currentContainer.SetInUse(false);
        m_currentContainer = container;
        container.SetInUse(true);
        m_container.SetActive(true);
    }

    public void CloseContainer()
    {
        if (m_currentContainer != null) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        m_container.SetActive(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        var player = Player.m_localPlayer;
        if (!IsVisible())
        {
            if (player != null && !player.IsDead() && Input.GetKeyDown(KeyCode.Tab) && !Menu.IsVisible() && !TextInput.IsVisible())
                Show(null);
            return;
        }

        if (player == null || player.IsDead() || Input.GetKeyDown(KeyCode.Tab) || Input.GetKeyDown(KeyCode.Escape))
        {
            Hide();
            return;
        }

        if (!ReferenceEquals(m_currentContainer, null) && (m_currentContainer == null ||
            Vector3.Distance(m_currentContainer.transform.position, player.transform.position) > m_autoCloseDistance))
        {
            CloseContainer();
        }
    }
}
