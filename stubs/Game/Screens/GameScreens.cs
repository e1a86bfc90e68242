/* Stand-in only (no game class of this name): opens and closes the game's screens for the stand-in host. The main
 * menu (FejdStartup) lives in the start scene, the in-game screens (Hud, EnemyHud, KeyHints, InventoryGui, Minimap,
 * Menu, TextInput, DamageText, MaterialMan) under one "GUI" canvas in the game scene. GameHost calls OpenMainMenu after boot and logout,
 * OpenGame when a world starts and CloseGame on logout. Also holds the small builders the screens use to lay out
 * their parts as the game's prefabs have them. */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public static class GameScreens
{
    public static GameObject s_menuRoot;
    public static GameObject s_gameRoot;

    static GameScreens()
    {
        EngineLoop.OnReset += () => { s_menuRoot = null; s_gameRoot = null; };
    }

    /// <summary>Builds the start scene with its FejdStartup (character select and world list) and returns it.</summary>
    public static FejdStartup OpenMainMenu()
    {
        CloseMainMenu();
        s_menuRoot = new GameObject("StartGui");
        return s_menuRoot.AddComponent<FejdStartup>();
    }

    public static void CloseMainMenu()
    {
        if (s_menuRoot != null) Object.DestroyImmediate(s_menuRoot);
        s_menuRoot = null;
    }

    /// <summary>Leaves the main menu and builds the in-game screens, one object each under the GUI canvas.</summary>
    public static void OpenGame()
    {
        CloseMainMenu();
        CloseGame();
        s_gameRoot = new GameObject("GUI", typeof(RectTransform));
        s_gameRoot.AddComponent<Canvas>();
        Add<Hud>("hud");
        Add<EnemyHud>("EnemyHud");
        Add<KeyHints>("KeyHints");
        Add<InventoryGui>("Inventory_screen");
        Add<Minimap>("Minimap");
        Add<Menu>("Menu");
        Add<TextInput>("TextInput");
        Add<DamageText>("DamageText");
        Add<MaterialMan>("MaterialMan");
    }

    public static void CloseGame()
    {
        if (s_gameRoot != null) Object.DestroyImmediate(s_gameRoot);
        s_gameRoot = null;
    }

    private static void Add<T>(string name) where T : MonoBehaviour
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(s_gameRoot.transform, false);
        go.AddComponent<T>();
    }
}

/// <summary>Builders for the parts of the stand-in screens (rects, texts, images and bars).</summary>
internal static class ScreenBuild
{
    public static RectTransform Rect(string name, Transform parent, float width = 100f, float height = 20f, bool active = true, params Type[] components)
    {
        var types = new Type[components.Length + 1];
        types[0] = typeof(RectTransform);
        Array.Copy(components, 0, types, 1, components.Length);
        var go = new GameObject(name, types);
        var rect = go.GetComponent<RectTransform>();
        if (parent != null) rect.SetParent(parent, false);
        rect.sizeDelta = new Vector2(width, height);
        go.SetActive(active);
        return rect;
    }

    public static TextMeshProUGUI Text(string name, Transform parent, string text = "", float width = 100f, float height = 20f, bool active = true)
    {
        var rect = Rect(name, parent, width, height, active);
        var label = rect.gameObject.AddComponent<TextMeshProUGUI>();
        label.text = text;
        return label;
    }

    public static Image Image(string name, Transform parent, Color color, float width = 20f, float height = 20f, bool active = true)
    {
        var rect = Rect(name, parent, width, height, active);
        var image = rect.gameObject.AddComponent<Image>();
        image.color = color;
        return image;
    }

    /// <summary>A GuiBar object with its "bar" child image, the bar's full width being <paramref name="width"/>.</summary>
    public static GuiBar Bar(string name, Transform parent, float width, float height, Color color, bool active = true)
    {
        var rect = Rect(name, parent, width, height, false);
        var fill = Image("bar", rect, color, width, height);
        var bar = rect.gameObject.AddComponent<GuiBar>();
        bar.m_bar = fill.GetComponent<RectTransform>();
        bar.m_width = width;
        bar.m_color = color;
        rect.gameObject.SetActive(active);
        return bar;
    }
}
