/* Stand-in for the game's KeyHints: the on-screen key hints. Laid out as the game's prefab has them (m_buildHints with
 * its "Keyboard" row, whose "Copy" template holds the "Text" label, the "Text (1)" separator and the "key_bkg" key cap;
 * m_combatHints; m_fishingHints). UpdateHints (each frame, from Update) shows the combat hints while hints are enabled
 * and the local player is alive with no inventory, menu or text box open; build and fishing hints stay hidden (the
 * stand-in player neither builds nor fishes). */
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class KeyHints : MonoBehaviour
{
    public static KeyHints instance;

    public bool m_keyHintsEnabled = true;
    public GameObject m_buildHints;
    public GameObject m_combatHints;
    public GameObject m_fishingHints;

    private void Awake()
    {
        instance = this;
        if (m_buildHints == null) m_buildHints = BuildBuildHints(transform);
        if (m_combatHints == null) m_combatHints = ScreenBuild.Rect("CombatHints", transform, 600f, 40f, false).gameObject;
        if (m_fishingHints == null) m_fishingHints = ScreenBuild.Rect("FishingHints", transform, 600f, 40f, false).gameObject;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private static GameObject BuildBuildHints(Transform parent)
    {
        var hints = ScreenBuild.Rect("BuildHints", parent, 600f, 80f, false);
        var keyboard = ScreenBuild.Rect("Keyboard", hints, 600f, 40f);
        keyboard.gameObject.AddComponent<HorizontalLayoutGroup>();
        var copy = ScreenBuild.Rect("Copy", keyboard, 120f, 32f);
        copy.gameObject.AddComponent<HorizontalLayoutGroup>();
        var label = ScreenBuild.Text("Text", copy, "$hud_place", 80f, 32f);
        label.gameObject.AddComponent<LayoutElement>();
        ScreenBuild.Text("Text (1)", copy, "+", 12f, 32f);
        var key = ScreenBuild.Image("key_bkg", copy, Color.white, 32f, 32f);
        ScreenBuild.Text("Key", key.transform, "", 32f, 32f);
        return hints.gameObject;
    }

    private void Update() => UpdateHints();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateHints()
    {
        var player = Player.m_localPlayer;
        bool show = m_keyHintsEnabled && player != null && !player.IsDead() && !InventoryGui.IsVisible() &&
                    !Menu.IsVisible() && !TextInput.IsVisible();
        m_buildHints.SetActive(false);
        m_fishingHints.SetActive(false);
        m_combatHints.SetActive(show);
    }
}
