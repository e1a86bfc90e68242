/* Stand-in for the game's Menu: the in-game (Escape) menu. Each frame (Update) Escape opens it when no other screen
 * holds that key press (inventory, text box) and closes it when it is open. */
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Menu : MonoBehaviour
{
    public static Menu instance;

    public GameObject m_root;

    private void Awake()
    {
        instance = this;
        if (m_root == null) m_root = ScreenBuild.Rect("MenuRoot", transform, 400f, 600f, false).gameObject;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_root != null && instance.m_root.activeSelf;

    public void Show() => m_root.SetActive(true);

    public void Hide() => m_root.SetActive(false);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (!Input.GetKeyDown(KeyCode.Escape)) return;
        if (IsVisible())
        {
            Hide();
            return;
        }
        var inventory = InventoryGui.instance;
        var text = TextInput.instance;
        if (InventoryGui.IsVisible() || TextInput.IsVisible() ||
            (inventory != null && inventory.m_hiddenFrame == Time.frameCount) || (text != null && text.m_hiddenFrame == Time.frameCount))
            return;
        Show();
    }
}
