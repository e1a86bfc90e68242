/*
 * Draws a progress bar over each nearby animal being tamed, from the HUD's post-update hook.
 * AfterEnemyHud rescans characters every half second to add bars. Every frame it then positions
 * each bar, fills it from TameProgress.Progress, and rewrites its label on scan frames or when the
 * bar is new. Bars for destroyed, finished or distant animals are collected in Gone and destroyed
 * after the loop. Bars are keyed by Tameable and persist across frames, and Clear drops them all
 * when the player, camera or base HUD is missing.
 */
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BondedCompanion.Taming;

/// <summary>
/// Taming bar above animals being tamed, copied after the boss health bar: while the player is near one being
/// tamed this gives it its own bar above the creature.
/// </summary>
internal static class TamingBars
{
    /// <summary>
    /// Warm amber colour given to the fill of every new bar.
    /// </summary>
    private static readonly Color Tint = new(0.95f, 0.75f, 0.35f);

    /// <summary>
    /// Used both by Scan when adding bars and by the per-frame check when dropping them, so a bar
    /// appears and disappears at the same 40 metres.
    /// </summary>
    private const float ShowDistance = 40f;
    private const float ScreenOffset = 42f;
    /// <summary>
    /// Seconds between scans and label rewrites; fill and position still update every frame.
    /// </summary>
    private const float RescanInterval = 0.5f;

    private static readonly Dictionary<Tameable, Bar> Bars = new();
    /// <summary>
    /// Reused across frames to hold keys found stale during enumeration, and emptied once they are
    /// removed.
    /// </summary>
    private static readonly List<Tameable> Gone = [];
    private static float _nextScan;

    /// <summary>Draws the bars and finds tameables being tamed, after the vanilla HUD has done its update.</summary>
    public static void AfterEnemyHud(EnemyHud hud)
    {
        var player = Player.m_localPlayer;
        var camera = Utils.GetMainCamera();
        if (player == null || camera == null || hud.m_baseHud == null)
        {
            // Without these nothing can be drawn, and bars built from a HUD that may have been
            // rebuilt must not be kept.
            Clear();
            return;
        }

        // Computed once, so the label refresh below runs on the same frames as the scan.
        var scan = Time.time >= _nextScan;
        if (scan)
        {
            _nextScan = Time.time + RescanInterval;
            Scan(hud, player);
        }

        foreach (var pair in Bars)
        {
            var tameable = pair.Key;
            var bar = pair.Value;
            // A destroyed tameable compares equal to null in Unity, but it is still added to Gone
            // so that Remove can find and destroy its bar under the same key.
            if (tameable == null || TameProgress.StateOf(tameable) == TameProgress.State.None ||
                Vector3.Distance(tameable.transform.position, player.transform.position) > ShowDistance)
            {
                Gone.Add(tameable);
                continue;
            }

            Place(camera, tameable, bar);
            bar.Fill?.SetValue(TameProgress.Progress(tameable));
            // A new bar gets its label on its first frame instead of waiting up to half a second.
            if (scan || bar.Fresh)
            {
                bar.Fresh = false;
                Refresh(tameable, bar);
            }
        }

        // Removal waits until after the loop, because changing Bars during enumeration would
        // throw.
        foreach (var tameable in Gone) Remove(tameable);
        Gone.Clear();
    }

    /// <summary>Creatures close enough to the player and still being tamed get a bar.</summary>
    private static void Scan(EnemyHud hud, Player player)
    {
        foreach (var character in Character.GetAllCharacters())
        {
            // Players, tamed creatures and creatures with a hidden HUD never get a bar, and
            // ContainsKey keeps one animal from getting two.
            if (character.IsPlayer() || character.IsTamed() || character.m_hideHud) continue;
            if (!character.TryGetComponent(out Tameable tameable) || Bars.ContainsKey(tameable)) continue;
            if (Vector3.Distance(character.transform.position, player.transform.position) > ShowDistance) continue;
            if (TameProgress.StateOf(tameable) == TameProgress.State.None) continue;
            Bars[tameable] = Create(hud);
        }
    }

    /// <summary>A boss-style taming bar: the vanilla GUI object with the other levels and health bars hidden.</summary>
    private static Bar Create(EnemyHud hud)
    {
        // The base HUD prefab is cloned under the HUD root, so the bar takes on the vanilla layout
        // and scaling.
        var gui = Object.Instantiate(hud.m_baseHud, hud.m_hudRoot.transform);
        gui.name = "BondedCompanion_TamingBar";
        // A path that is not found is simply skipped.
        foreach (var path in new[] { "level_2", "level_3", "Alerted", "Aware", "Health/health_fast", "Health/health_slow" })
        {
            var child = gui.transform.Find(path);
            if (child != null) child.gameObject.SetActive(false);
        }

        // Prefers the friendly health bar. It falls back to health_fast even though that one was
        // just hidden, which is why Fill is switched back on below.
        var fill = gui.transform.Find("Health/health_fast_friendly") ?? gui.transform.Find("Health/health_fast");
        var bar = new Bar
        {
            Gui = gui,
            Fill = fill != null ? fill.GetComponent<GuiBar>() : null,
            Label = gui.transform.Find("Name")?.GetComponent<TextMeshProUGUI>(),
        };
        if (bar.Label != null)
        {
            // No wrapping and free overflow keep the label and its notes on one line.
            bar.Label.textWrappingMode = TextWrappingModes.NoWrap;
            bar.Label.overflowMode = TextOverflowModes.Overflow;
        }

        if (bar.Fill != null)
        {
            bar.Fill.gameObject.SetActive(true);
            bar.Fill.SetColor(Tint);
        }

        gui.SetActive(true);
        return bar;
    }

    /// <summary>The bar above the animal, hidden while it's off the screen.</summary>
    private static void Place(Camera camera, Tameable tameable, Bar bar)
    {
        // Anchors to the character's top point when there is a character, otherwise to the
        // tameable's own position.
        var point = Utils.WorldToScreenPointScaled(camera, tameable.m_character != null ? tameable.m_character.GetTopPoint() : tameable.transform.position);
        // A z above zero means the point is in front of the camera; a point behind the camera or
        // outside the screen rectangle hides the bar.
        var onScreen = point.z > 0 && point.x >= 0 && point.x <= Screen.width && point.y >= 0 && point.y <= Screen.height;
        bar.Gui.SetActive(onScreen);
        // Shifted 42 units up on screen so the bar sits above the head.
        if (onScreen) bar.Gui.transform.position = point + Vector3.up * ScreenOffset;
    }

    /// <summary>The bar's name line: what it is, the percentage, and what's slowing it down.</summary>
    private static void Refresh(Tameable tameable, Bar bar)
    {
        var progress = TameProgress.Progress(tameable);
        if (bar.Label == null) return;
        var state = TameProgress.StateOf(tameable);
        // Floored, so a progress of 0.999 shows 99%, and 100% only appears when fully tame.
        // Invariant culture keeps the digits the same in every locale.
        var percent = Mathf.FloorToInt(progress * 100f).ToString(CultureInfo.InvariantCulture);
        var note = state switch
        {
            TameProgress.State.Hungry => " · <color=#ffb060>$bondedcompanion_taming_hungry</color>",
            TameProgress.State.Frightened => " · <color=#ff8080>$bondedcompanion_taming_frightened</color>",
            _ => "",
        };
        // The helper note is left out while frightened, since the speed is zero then anyway.
        if (state != TameProgress.State.Frightened && TameProgress.PetHelps(tameable))
        {
            note += " · <color=#a0e0ff>$bondedcompanion_taming_pet_helps</color>";
        }

        // The $ tokens are resolved by the game's localization, so the label reads in the player's
        // language.
        bar.Label.text = Localization.instance.Localize($"$bondedcompanion_taming {percent}%{note}");
    }

    private static void Remove(Tameable tameable)
    {
        // A key that has already been removed is ignored.
        if (!Bars.TryGetValue(tameable, out var bar)) return;
        if (bar.Gui != null) Object.Destroy(bar.Gui);
        Bars.Remove(tameable);
    }

    /// <summary>The HUD can be rebuilt (respawn, teleport), and a destroyed bar must not be looked at again.</summary>
    private static void Clear()
    {
        foreach (var bar in Bars.Values)
            if (bar.Gui != null)
                Object.Destroy(bar.Gui);
        Bars.Clear();
    }

    /// <summary>
    /// Per-animal HUD state. Fill and Label stay null when the cloned prefab lacks those children,
    /// and every use checks for that.
    /// </summary>
    private sealed class Bar
    {
        public GameObject Gui = null!;
        public GuiBar? Fill;
        public TextMeshProUGUI? Label;
        /// <summary>
        /// Stays true until the bar's first label refresh.
        /// </summary>
        public bool Fresh = true;
    }
}
