/*
 * Runs one panel at a time for a companion the local player owns. Open stores only the companion's
 * ZDOID, builds the panel on first use, shows it and blocks game input. Update closes the screen
 * on death, the screen key or Escape, and otherwise redraws it every half second through Refresh.
 * Refresh fetches the ZDO again each time and passes it to ShowStats, the gear cards, ShowCare and
 * ShowDiet. The button handlers also fetch the companion again by ID. Renaming hides the panel and
 * frees input while the game's text box is up, and Update brings both back when it closes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BondedCompanion.Care;
using BondedCompanion.Companion;
using BondedCompanion.Commands;
using BondedCompanion.Gear;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace BondedCompanion.UI;

/// <summary>
/// A screen for one companion. It shows its bond, health, gear, care and diet, and has buttons to
/// rename it, open its pouch, release it and close the screen. It is a woodpanel on the Jotunn GUI
/// canvas. While it is open, <see cref="GUIManager.BlockInput"/> keeps the game from taking the input.
///
/// <see cref="CompanionCommands.ScreenKey"/> or Escape closes it. While the rename box is open the
/// screen is hidden, and it comes back when that box closes.
/// </summary>
internal static class PetScreen
{
    private const float Width = 1140f;
    private const float Height = 730f;
    private const float Gap = 10f;
    /// <summary>
    /// Four gear cards share the panel: 1140 less two Padding of 20 is 1100, less three gaps of 10
    /// is 1070, and 1070 / 4 = 267.5.
    /// </summary>
    private const float Column = 267.5f; // four across, with the gaps between them
    private const int CarePadding = 10;
    /// <summary>
    /// A third of the care row: 1100 less two CarePadding of 10 is 1080, less two gaps of 10 is
    /// 1060, and 1060 / 3 ≈ 353.333.
    /// </summary>
    private const float CareColumn = 353.33334f;
    private const int Padding = 20;
    private const float StatsHeight = 106f;
    private const float CareHeight = 146f;
    private const float FoodSize = 28f;
    /// <summary>
    /// Sets the size of each tier's icon array in CreateCare, and ShowDiet stops filling at this
    /// count, so any further foods for a tier are not shown.
    /// </summary>
    private const int FoodsPerTier = 8; // what fits its column
    private const float RefreshInterval = 0.5f;
    /// <summary>
    /// Filled once in Create with one card per PetGear.Slots entry; Refresh looks cards up by the
    /// same slots.
    /// </summary>
    private static readonly Dictionary<GearSlot, GearCard> Cards = new();
    private static GameObject _panel;
    /// <summary>
    /// Only the ID is kept between frames. None means no companion, and every handler resolves it
    /// to a ZDO again before acting.
    /// </summary>
    private static ZDOID _pet = ZDOID.None;
    /// <summary>
    /// Set to the frame that opened or restored the screen, so the screen key press that opened it
    /// cannot close it again in the same frame.
    /// </summary>
    private static int _openedFrame = -1;
    /// <summary>
    /// Read by HoldsEscape to tell callers that the Escape press in this frame was used to close
    /// the screen.
    /// </summary>
    private static int _closedFrame = -1;
    private static Text _title;
    private static ScreenParts.Bar _bond;
    private static ScreenParts.Bar _health;
    private static Text _bondHint;
    private static Text _numbers;
    private static ScreenParts.Bar _fed;
    private static ScreenParts.Bar _rested;
    private static ScreenParts.Bar _comforted;
    private static readonly FoodGroup[] Foods = new FoodGroup[3];
    private static Button _rename;
    private static Button _pouch;
    private static Text _pouchLabel;
    private static Button _release;
    private static Text _releaseLabel;
    private const float ReleaseConfirmSeconds = 5f;
    /// <summary>
    /// float.MinValue means no release is waiting to be confirmed: Time.time minus it is always far
    /// above ReleaseConfirmSeconds.
    /// </summary>
    private static float _releaseAskedAt = float.MinValue;
    /// <summary>
    /// Mirrors the last value sent to GUIManager.BlockInput, so SetBlocking passes only changes.
    /// </summary>
    private static bool _blocking;
    /// <summary>
    /// True while the panel is hidden behind the game's naming box; the screen still counts as
    /// visible then.
    /// </summary>
    private static bool _renaming;
    private static float _nextRefresh;

    /// <summary>
    /// Counting the rename state as visible keeps Update running so it can bring the panel back,
    /// and lets Close still tidy up.
    /// </summary>
    public static bool Visible => _panel != null && (_panel.activeSelf || _renaming);

    /// <summary>True while the screen is visible, or in the frame in which it was closed.</summary>
    public static bool HoldsEscape => Visible || _closedFrame == Time.frameCount;

    /// <summary>
    /// Does nothing if the ZDO is null or the panel cannot be built; Create is tried again on the
    /// next call because _panel stays null. Calling it while open switches to the new companion.
    /// </summary>
    public static void Open(ZDO zdo)
    {
        if (zdo == null || (_panel == null && !Create()))
        {
            return;
        }

        _pet = zdo.m_uid;
        // Clears any pending release confirmation, so it cannot carry over to another companion or
        // a later opening.
        _releaseAskedAt = float.MinValue;
        _openedFrame = Time.frameCount;
        _panel.SetActive(true);
        SetBlocking(true);
        // Draws at once so no values from an earlier companion show. This may close the screen
        // straight away if the companion is not the player's.
        Refresh();
    }

    /// <summary>
    /// A no-op when hidden. Because Visible includes renaming, it also ends a pending rename, so
    /// Update will not bring the panel back.
    /// </summary>
    public static void Close()
    {
        if (!Visible)
        {
            return;
        }

        // Hides the tooltip first so it does not stay on screen without its panel.
        ScreenParts.HoverTip.Hide();
        _panel.SetActive(false);
        _renaming = false;
        SetBlocking(false);
        _pet = ZDOID.None;
        _closedFrame = Time.frameCount;
    }

    public static void Update(Player player)
    {
        if (!Visible)
        {
            return;
        }

        // The panel comes back only after TextInput reports the box closed, and then with input
        // blocked and fresh values.
        if (_renaming)
        {
            // Valheim's own naming box is open. When it closes, come back to where we were.
            if (TextInput.IsVisible())
            {
                return;
            }

            _renaming = false;
            _panel.SetActive(true);
            SetBlocking(true);
            // The frame is marked as an opening again, so a key press in the frame the box closed
            // does not also close the screen.
            _openedFrame = Time.frameCount;
            Refresh();
            return;
        }

        // Ignores the screen key in the frame the screen opened, so the press that opened it does
        // not toggle it shut.
        bool key = Time.frameCount != _openedFrame && CompanionCommands.ScreenKey.IsDown();
        // Escape is ignored while any text box is visible, so closing a text box with Escape
        // leaves the screen open.
        if (player.IsDead() || key || (ZInput.GetKeyDown(KeyCode.Escape, true) && !TextInput.IsVisible()))
        {
            Close();
            return;
        }

        // Limits the full redraw to once every RefreshInterval, 0.5 s; the tooltip still updates
        // every call.
        if (Time.time >= _nextRefresh)
        {
            Refresh();
        }

        ScreenParts.HoverTip.Update();
    }

    private static void Refresh()
    {
        // Set before the checks, so a refresh that ends by closing still schedules the next one.
        _nextRefresh = Time.time + RefreshInterval;

        ZDO zdo = _pet.IsNone() ? null : ZDOMan.instance.GetZDO(_pet);
        Player player = Player.m_localPlayer;
        // Closes if the companion is gone, no longer a companion, or owned by someone other than
        // the local player.
        if (zdo == null || !zdo.IsValid() || !CompanionZdo.IsCompanion(zdo) || player == null ||
            CompanionZdo.Owner(zdo) != player.GetPlayerID())
        {
            Close();
            return;
        }

        // The prefab gives the species name and diet key even when the companion is not loaded.
        // The live Character and ZNetView exist only while it is loaded nearby.
        GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
        Character definition = prefab != null ? prefab.GetComponent<Character>() : null;
        ZNetView view = ZNetScene.instance.FindInstance(zdo);
        Character character = view != null ? view.GetComponent<Character>() : null;

        string name = CompanionText.Name(zdo, null);
        string kind = definition != null ? Localization.instance.Localize(definition.m_name) : "";
        // With name "Fang" and kind "Wolf" the title is "Fang <size=20>(Wolf)</size>". If the name
        // equals the kind, or the kind is empty, only the name shows.
        _title.text = kind.Length > 0 && kind != name ? name + " <size=20>(" + kind + ")</size>" : name;

        ShowStats(zdo, character);

        foreach (GearSlot slot in PetGear.Slots)
        {
            Cards[slot].Show(zdo);
        }

        ShowCare(zdo);
        ShowDiet(zdo, prefab != null ? prefab.name : "");

        CultureInfo invariant = CultureInfo.InvariantCulture;
        // Renaming and releasing need the loaded instance, so these buttons are greyed out while
        // the companion is out of range.
        _rename.interactable = view != null;
        _pouch.interactable = view != null && Roles.Pouch.CanOpen(zdo);
        // The pouch button reads its label, then items held, then slots, for example "… 3 / 8".
        _pouchLabel.text = Localization.instance.Localize("$bondedcompanion_pouch") + "  " +
                           Roles.Pouch.Items(zdo).Count.ToString(invariant) + " / " +
                           Roles.Pouch.Slots(zdo).ToString(invariant);
        _release.interactable = view != null;
        // Within 5 s of a first release press the label asks for confirmation. The half-second
        // refresh turns it back once that time has passed.
        string releaseKey = Time.time - _releaseAskedAt <= ReleaseConfirmSeconds
            ? "$bondedcompanion_screen_release_confirm"
            : "$bondedcompanion_release";
        // When release would send the companion home, that label replaces both the plain and the
        // confirm label.
        if (Bonding.WouldSendHome(player, zdo, false))
        {
            releaseKey = "$bondedcompanion_send_home";
        }

        _releaseLabel.text = Localization.instance.Localize(releaseKey);
    }

    /// <summary>
    /// The bond level and how far it is to the next one, the health, and the numbers beside them:
    /// damage, protection and armour, with what the companion is doing under them.
    /// </summary>
    private static void ShowStats(ZDO zdo, Character character)
    {
        CultureInfo invariant = CultureInfo.InvariantCulture;

        int bondLevel = Bond.Level(zdo);
        string bond = Localization.instance.Localize("$bondedcompanion_bond_level") + " " + bondLevel.ToString(invariant);
        // For example, level 2 with 37.6 XP and 50 needed for level 3 shows "2 · 37 / 50": XP
        // rounds down and the target rounds up, so the bar never reads as complete too early. At
        // max level the text says so instead.
        bond += Bond.IsMaxLevel(bondLevel)
            ? "  ·  " + Localization.instance.Localize("$bondedcompanion_screen_max_level")
            : "  ·  " + Mathf.FloorToInt(CareZdo.BondXp(zdo)).ToString(invariant) + " / " +
              Mathf.CeilToInt(Bond.XpForLevel(bondLevel + 1)).ToString(invariant);
        _bond.Set(Bond.LevelProgress(zdo), bond);

        // When the companion is not loaded, health comes from the ZDO and the maximum is at least
        // that value or 1, so the bar reads full. A stored 0 gives 0 / 1.
        float health = character != null ? character.GetHealth() : zdo.GetFloat(ZDOVars.s_health, 0f);
        float max = character != null ? character.GetMaxHealth() : Mathf.Max(health, 1f);
        _health.Set(max > 0f ? health / max : 0f,
            Localization.instance.Localize("$bondedcompanion_screen_health") + "  " +
            Mathf.CeilToInt(health).ToString(invariant) + " / " + Mathf.CeilToInt(max).ToString(invariant));
        _bondHint.text = Localization.instance.Localize(Bond.IsMaxLevel(bondLevel)
            ? "$bondedcompanion_screen_bond_max"
            : "$bondedcompanion_screen_bond_hint");

        // Factors become signed percentages: 1.25 gives 25, and a DamageTakenFactor of 0.8 gives
        // -20, before ScreenParts.Signed formats them.
        int damage = Mathf.RoundToInt((CompanionCare.DamageFactor(zdo) - 1f) * 100f);
        int protection = Mathf.RoundToInt((CompanionCare.DamageTakenFactor(zdo) - 1f) * 100f);
        // Injured replaces the whole line. Otherwise the home state or current order is joined to
        // the combat mode with " · ", because + binds tighter than the inner conditional.
        string disposition = CompanionZdo.IsInjured(zdo)
            ? "<color=#ff8080>$bondedcompanion_status_injured</color>"
            : (CompanionZdo.IsHome(zdo)
                ? "$bondedcompanion_hover_home"
                : CompanionText.Order(CompanionZdo.Order(zdo))) + " · " + CompanionText.Combat(CompanionZdo.Combat(zdo));

        // The whole text goes through Localize in one call, so each embedded $ key is translated
        // in place, while the markup and numbers are kept.
        _numbers.text = Localization.instance.Localize(
            "$bondedcompanion_screen_damage  <b>" + ScreenParts.Signed(damage) + "%</b>\n" +
            "$bondedcompanion_screen_protection  <b>" + ScreenParts.Signed(protection) + "%</b>\n" +
            "$bondedcompanion_screen_armour  <b>" + ScreenParts.Whole(PetGear.Armour(zdo)) + "</b>\n" +
            disposition);
    }

    /// <summary>
    /// The well fed, rested and comforted bars, each with the time it has left, or a prompt when it
    /// is not in that state.
    /// </summary>
    private static void ShowCare(ZDO zdo)
    {
        // An opening colour tag; each prompt below closes it with </color>.
        string prompt = "<color=" + ScreenParts.Hex(ScreenParts.Prompt) + ">";

        int fed = CareZdo.WellFedTier(zdo);
        if (fed > 0)
        {
            // The bar shows the time left as a share of the full well-fed time for the current
            // tier. Max(1) guards against dividing by a zero duration.
            float left = CareZdo.SecondsLeftShown(zdo, CareZdo.WellFedUntil(zdo));
            _fed.Set(left / Mathf.Max(1f, Feeding.WellFedSeconds(fed)),
                Localization.instance.Localize("$bondedcompanion_well_fed ($bondedcompanion_tier_" +
                                               fed.ToString() + ")") + " · " + ScreenParts.Duration(left));
        }
        else
        {
            _fed.Set(0f, prompt + Localization.instance.Localize("$bondedcompanion_screen_fed_prompt") + "</color>");
        }

        // "Rested" wins outright: a day off comes before a day off being won back.
        if (CareZdo.IsRested(zdo))
        {
            float left = CareZdo.SecondsLeftShown(zdo, CareZdo.RestedUntil(zdo));
            // Dividing by the larger of left and the base time caps the bar at full. For example
            // 900 s left over a 600 s base still shows 1.
            _rested.Set(left / Mathf.Max(left, Resting.BaseRestedSeconds),
                Localization.instance.Localize("$bondedcompanion_status_rested") + " · " + ScreenParts.Duration(left));
        }
        else if (CareZdo.RestProgress(zdo) > 0f)
        {
            // Shows progress toward being rested. For example 0.456 shows "45%" because it is
            // floored. Scaling the colour by 0.7 also scales its alpha, so the bar is dimmer and
            // fainter than a full rest.
            float progress = CareZdo.RestProgress(zdo) / Mathf.Max(1f, Resting.RestSeconds);
            _rested.Set(progress,
                Localization.instance.Localize("$bondedcompanion_screen_resting") + " " +
                Mathf.FloorToInt(progress * 100f).ToString(CultureInfo.InvariantCulture) + "%",
                ScreenParts.RestedColour * 0.7f);
        }
        else
        {
            _rested.Set(0f, prompt + Localization.instance.Localize("$bondedcompanion_screen_rested_prompt") + "</color>");
        }

        if (CareZdo.IsContent(zdo))
        {
            float left = CareZdo.SecondsLeftShown(zdo, CareZdo.ContentUntil(zdo));
            // The full comfort time depends on bond level, so the same time left fills less of the
            // bar at a level with a longer comfort time.
            _comforted.Set(left / Mathf.Max(1f, Petting.ComfortSeconds(Bond.Level(zdo))),
                Localization.instance.Localize("$bondedcompanion_status_content") + " · " + ScreenParts.Duration(left));
        }
        else
        {
            _comforted.Set(0f, prompt + Localization.instance.Localize("$bondedcompanion_screen_comfort_prompt") + "</color>");
        }
    }

    /// <summary>Three columns, tier one to three, each with its name, how long it keeps the belly
    /// full, its health bonus, and up to eight foods that reach it, each in its own icon. The tier
    /// the belly is in at the moment is the one lit up.</summary>
    private static void ShowDiet(ZDO zdo, string species)
    {
        // The order of the menu decides which foods fill the eight places of each tier.
        List<(GameObject Food, int Tier)> menu = Diet.Menu(species);
        int current = CareZdo.WellFedTier(zdo);
        for (int tier = 1; tier <= 3; tier++)
        {
            FoodGroup row = Foods[tier - 1];
            string name = Localization.instance.Localize("$bondedcompanion_tier_" + tier.ToString());
            // Capitalises only the first letter. An empty translation is left as it is.
            name = name.Length > 0 ? char.ToUpperInvariant(name[0]) + name.Substring(1) : name;
            // Tier 2 is shown as "★★  " followed by its name.
            row.Label.text = new string('★', tier) + "  " + name;
            // Lights only the tier the belly is in now. A current tier of 0 lights none.
            row.Label.color = tier == current ? ScreenParts.FedColour : GUIManager.Instance.ValheimBeige;
            // Passes the tier's full well-fed time and its health bonus as a percentage; a
            // HealthFactor of 1.1 gives 10.
            row.Effect.text = Localization.instance.Localize("$bondedcompanion_screen_tier_effect",
                ScreenParts.Duration(Feeding.WellFedSeconds(tier)),
                ScreenParts.Whole((Feeding.HealthFactor(tier) - 1f) * 100f));

            int shown = 0;
            foreach ((GameObject food, int foodTier) in menu)
            {
                // Uses continue rather than break, so the whole menu is scanned and foods of this
                // tier that come later are still found until eight are shown.
                if (foodTier != tier || shown >= FoodsPerTier)
                {
                    continue;
                }

                ItemDrop item = food.GetComponent<ItemDrop>();
                row.Icons[shown].GameObject.SetActive(true);
                row.Icons[shown].Show(item, ScreenParts.Known(item), false, ItemSources.Describe(item));
                shown++;
            }

            // Hides places left over from a previous companion or an earlier refresh that showed
            // more foods.
            for (int icon = shown; icon < FoodsPerTier; icon++)
            {
                row.Icons[icon].GameObject.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Works only on a loaded companion with a Tameable, which receives the text, limited to 10
    /// characters, from the game's naming box.
    /// </summary>
    private static void Rename()
    {
        ZDO zdo = _pet.IsNone() ? null : ZDOMan.instance.GetZDO(_pet);
        ZNetView view = zdo != null ? ZNetScene.instance.FindInstance(zdo) : null;
        if (view == null || !view.TryGetComponent<Tameable>(out Tameable tameable))
        {
            return;
        }

        TextInput.instance.RequestText(tameable, "$hud_rename", 10);
        // The screen hides and frees input so the naming box gets keyboard focus. Update restores
        // it once the box closes.
        _renaming = true;
        _panel.SetActive(false);
        SetBlocking(false);
    }

    /// <summary>
    /// Needs the loaded Character and the local player.
    /// </summary>
    private static void OpenPouch()
    {
        ZDO zdo = _pet.IsNone() ? null : ZDOMan.instance.GetZDO(_pet);
        ZNetView view = zdo != null ? ZNetScene.instance.FindInstance(zdo) : null;
        Player player = Player.m_localPlayer;
        if (view == null || player == null || !view.TryGetComponent<Character>(out Character character))
        {
            return;
        }

        // Closes first, so input is free and this screen is gone before the pouch opens.
        Close();
        Roles.Pouch.Open(character, player);
    }

    private static void Release()
    {
        ZDO zdo = _pet.IsNone() ? null : ZDOMan.instance.GetZDO(_pet);
        ZNetView view = zdo != null ? ZNetScene.instance.FindInstance(zdo) : null;
        Player player = Player.m_localPlayer;
        if (view == null || player == null)
        {
            return;
        }

        // Letting it go has to be confirmed with a second press; sending it home does not.
        if (!Bonding.WouldSendHome(player, zdo, true) && Time.time - _releaseAskedAt > ReleaseConfirmSeconds)
        {
            // The first press only records the time. Refreshing straight away switches the label
            // to the confirm text.
            _releaseAskedAt = Time.time;
            Refresh();
            return;
        }

        // Clears the pending confirmation before closing, so it cannot arm a later opening.
        _releaseAskedAt = float.MinValue;
        Close();
        Bonding.ReleaseOrSendHome(player, view);
    }

    /// <summary>
    /// Works from the ZDO alone, so gear can be taken off a companion that is not loaded.
    /// </summary>
    private static void Unequip(GearSlot slot)
    {
        ZDO zdo = _pet.IsNone() ? null : ZDOMan.instance.GetZDO(_pet);
        if (zdo != null && Player.m_localPlayer != null)
        {
            PetGear.Unequip(Player.m_localPlayer, zdo, slot);
            Refresh();
        }
    }

    /// <summary>
    /// BlockInput is called only when the state changes, so Open, Update and Close can all request
    /// the state they need freely.
    /// </summary>
    private static void SetBlocking(bool block)
    {
        if (block != _blocking)
        {
            _blocking = block;
            GUIManager.BlockInput(block);
        }
    }

    /// <summary>
    /// Builds the panel: the title, the stats, one card per gear slot, the care block with the diet,
    /// then the rename / pouch / release / close buttons.
    /// </summary>
    private static bool Create()
    {
        GUIManager gui = GUIManager.Instance;
        if (gui == null || gui.AveriaSerifBold == null || GUIManager.CustomGUIFront == null)
        {
            BondedCompanionPlugin._log.LogWarning("Jotunn GUI resources not ready, not showing the pet screen.");
            return false;
        }

        _panel = gui.CreateWoodpanel(GUIManager.CustomGUIFront.transform, new Vector2(0.5f, 0.5f),
            new Vector2(0.5f, 0.5f), Vector2.zero, Width, Height, false);
        _panel.name = "BondedCompanion_PetScreen";
        VerticalLayoutGroup layout = _panel.AddComponent<VerticalLayoutGroup>();
        layout.padding = new RectOffset(Padding, Padding, Padding, Padding);
        layout.spacing = Gap;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;

        // The tooltip is created on the panel before its content.
        ScreenParts.HoverTip.Create(_panel.transform);

        _title = ScreenParts.Label(_panel.transform, "", 30, gui.ValheimOrange, TextAnchor.MiddleCenter, true);
        ScreenParts.Size(_title.gameObject, height: 38f);

        CreateStats(_panel.transform);

        // The gear row: one card per slot.
        GameObject gear = ScreenParts.Group(_panel.transform, "Gear", vertical: false, spacing: Gap, boxed: false);
        gear.GetComponent<HorizontalLayoutGroup>().childForceExpandWidth = true;
        ScreenParts.Size(gear, height: GearCard.CardHeight);
        foreach (GearSlot slot in PetGear.Slots)
        {
            // Each foreach pass has its own slot variable, so each card's callback takes off its
            // own slot.
            Cards[slot] = new GearCard(gear.transform, slot, Column, () => Unequip(slot));
        }

        CreateCare(_panel.transform);

        // Whatever room is left pushes the buttons to the foot of the panel.
        GameObject spacer = new("Spacer", typeof(RectTransform));
        spacer.transform.SetParent(_panel.transform, false);
        ScreenParts.Size(spacer, flexibleHeight: 1f);

        GameObject row = ScreenParts.Group(_panel.transform, "Buttons", vertical: false, spacing: 12f, boxed: false);
        row.GetComponent<HorizontalLayoutGroup>().childForceExpandWidth = true;
        ScreenParts.Size(row, height: 40f);
        _rename = ScreenParts.Button(row.transform, "$hud_rename", Rename, height: 38f);
        _pouch = ScreenParts.Button(row.transform, "$bondedcompanion_pouch", OpenPouch, height: 38f);
        // The pouch and release label texts are kept so Refresh can rewrite them.
        _pouchLabel = _pouch.GetComponentInChildren<Text>();
        _release = ScreenParts.Button(row.transform, "$bondedcompanion_release", Release, height: 38f);
        _releaseLabel = _release.GetComponentInChildren<Text>();
        ScreenParts.Button(row.transform, "$bondedcompanion_screen_close", Close, height: 38f);

        // Built hidden; Open makes it visible.
        _panel.SetActive(false);
        return true;
    }

    /// <summary>
    /// The stats row: the health and bond bars with a hint under them on the left, and a column of
    /// numbers beside them.
    /// </summary>
    private static void CreateStats(Transform parent)
    {
        GameObject row = ScreenParts.Group(parent, "Stats", vertical: false, spacing: Gap, boxed: false);
        ScreenParts.Size(row, height: StatsHeight);
        row.GetComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.UpperLeft;

        // Health, bond, and the hint under them.
        GameObject bars = ScreenParts.Group(row.transform, "Bars", inset: CarePadding, spacing: 8f);
        // Spans three gear columns and two gaps: 3 × 267.5 + 2 × 10 = 822.5, so the numbers column
        // sits over the fourth gear card.
        ScreenParts.Size(bars, 822.5f, StatsHeight); // three columns, and the two gaps between them
        _health = new ScreenParts.Bar(bars.transform, ScreenParts.HealthColour, 26f, 16);
        _bond = new ScreenParts.Bar(bars.transform, ScreenParts.BondColour, 26f, 16);
        _bondHint = ScreenParts.Label(bars.transform, "", 14, ScreenParts.Dim, TextAnchor.MiddleLeft, false);
        ScreenParts.Size(_bondHint.gameObject, height: 18f);

        // Damage, what gets through it, what it wears.
        GameObject column = ScreenParts.Group(row.transform, "Numbers", inset: CarePadding);
        // The same width as a gear card.
        ScreenParts.Size(column, Column, StatsHeight);
        _numbers = ScreenParts.Label(column.transform, "", 16, GUIManager.Instance.ValheimBeige,
            TextAnchor.UpperLeft, false);
        _numbers.lineSpacing = 1.05f;
        ScreenParts.Size(_numbers.gameObject, flexibleHeight: 1f);
    }

    /// <summary>
    /// The care block: a heading, the well fed, rested and comforted bars side by side, and one
    /// column per well-fed tier with its heading and a row of food icons.
    /// </summary>
    private static void CreateCare(Transform parent)
    {
        GUIManager gui = GUIManager.Instance;
        GameObject panel = ScreenParts.Group(parent, "Care", inset: CarePadding, spacing: 6f);
        ScreenParts.Size(panel, height: CareHeight);

        Text heading = ScreenParts.Label(panel.transform, "$bondedcompanion_screen_care", Padding, gui.ValheimOrange,
            TextAnchor.MiddleLeft, true);
        ScreenParts.Size(heading.gameObject, height: 24f);

        GameObject now = ScreenParts.Group(panel.transform, "CareBars", vertical: false, spacing: Gap, boxed: false);
        now.GetComponent<HorizontalLayoutGroup>().childForceExpandWidth = true;
        ScreenParts.Size(now, height: 26f);
        _fed = new ScreenParts.Bar(now.transform, ScreenParts.FedColour, 26f, 14);
        _rested = new ScreenParts.Bar(now.transform, ScreenParts.RestedColour, 26f, 14);
        _comforted = new ScreenParts.Bar(now.transform, ScreenParts.ComfortColour, 26f, 14);
        // Sets each of the three bars to a third of the row.
        foreach (Transform child in now.transform)
        {
            ScreenParts.Size(child.gameObject, CareColumn, 26f);
        }

        GameObject diet = ScreenParts.Group(panel.transform, "Diet", vertical: false, spacing: Gap, boxed: false);
        diet.GetComponent<HorizontalLayoutGroup>().childForceExpandWidth = true;
        ScreenParts.Size(diet, height: 62f);
        for (int tier = 1; tier <= 3; tier++)
        {
            GameObject column = ScreenParts.Group(diet.transform, "Tier" + tier.ToString(), inset: 6, spacing: 3f);
            ScreenParts.Size(column, CareColumn, height: 62f);

            // The heading: the tier's name, and its reward on the right.
            GameObject headingRow = ScreenParts.Group(column.transform, "Heading", vertical: false, spacing: 6f, boxed: false);
            ScreenParts.Size(headingRow, height: 18f);
            Text name = ScreenParts.Label(headingRow.transform, "", 15, ScreenParts.Dim, TextAnchor.MiddleLeft, true);
            name.horizontalOverflow = HorizontalWrapMode.Wrap;
            ScreenParts.Size(name.gameObject, flexibleWidth: 1f);
            Text effect = ScreenParts.Label(headingRow.transform, "", 13, ScreenParts.Dim, TextAnchor.MiddleRight, false);
            effect.horizontalOverflow = HorizontalWrapMode.Wrap;
            ScreenParts.Size(effect.gameObject, 130f);

            GameObject foods = ScreenParts.Group(column.transform, "Foods", vertical: false, spacing: 3f, boxed: false);
            ScreenParts.Size(foods, height: FoodSize);
            // Always FoodsPerTier icons, which ShowDiet depends on when it indexes up to that
            // count.
            var icons = new ScreenParts.ItemIcon[FoodsPerTier];
            for (int icon = 0; icon < FoodsPerTier; icon++)
            {
                icons[icon] = new ScreenParts.ItemIcon(foods.transform, FoodSize);
            }

            // Stored at tier − 1, matching how ShowDiet reads Foods.
            Foods[tier - 1] = new FoodGroup(name, effect, icons);
        }
    }

    /// <summary>
    /// Holds the label, effect text and food icons of one tier column, so ShowDiet can fill them
    /// without searching the hierarchy.
    /// </summary>
    private sealed class FoodGroup
    {
        public FoodGroup(Text label, Text effect, ScreenParts.ItemIcon[] icons)
        {
            Label = label;
            Effect = effect;
            Icons = icons;
        }

        public Text Label { get; }
        public Text Effect { get; }
        public ScreenParts.ItemIcon[] Icons { get; }
    }
}
