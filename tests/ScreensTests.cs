/* Screens: the hover text on tames and companions, the pet screen (its bars, numbers, gear cards, care, diet with item
   sources, and its buttons), the bond bars under nameplates and the pet finder, through the plugin as the stand-in host
   loads it, read from the UI tree it builds; then the rules they rest on. */
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace BondedCompanion.Tests;

/// <summary>
/// Drives the companion UI through a running world. Each test builds a world and a companion
/// through Play, writes bond, care and ownership values straight onto the creature's ZDO under
/// hashed key names, advances time with GameHost.Run, and reads the result back from hover text,
/// the pet screen's Text components, nameplate bars or the finder marker. The helpers find the pet
/// screen by object name under Jotunn's front canvas and pick out its controls by the leading text
/// of a label. Changing a label's wording, or the object names Gear, Care/Diet, Tooltip, Item or
/// Fill, breaks these lookups. Keys are pressed for one short run and released for another, so the
/// game sees both edges.
/// </summary>
public class ScreensTests
{
    /// <summary>
    /// The plugin's bondedcompanion_* values live on this networked object, so writing here is how
    /// tests put a companion into a given state.
    /// </summary>
    static ZDO Zdo(Component c) => c.GetComponent<ZNetView>().GetZDO();
    /// <summary>
    /// Hashed with the game's GetStableHashCode, so the string must match the plugin's spelling
    /// exactly; a misspelt name silently writes a different key that nothing reads.
    /// </summary>
    static int Key(string name) => name.GetStableHashCode();
    /// <summary>
    /// Gives an absolute time on the network clock in ticks, the form the "_until" keys hold; for
    /// example, InSeconds(600f) is ten minutes past the current ZNet time.
    /// </summary>
    static long InSeconds(float s) => ZNet.instance.GetTime().AddSeconds(s).Ticks;

    /// <summary>Presses the keys together for a frame or two, then lets them go.</summary>
    static void Keys(params KeyCode[] keys)
    {
        foreach (KeyCode key in keys) Input.Press(key);
        // Holding for 0.04 s gives the game at least one frame with the keys down, so key-down
        // checks can fire.
        GameHost.Run(0.04f);
        // Releasing before a second run lets the key-up be seen before the test's next action.
        foreach (KeyCode key in keys) Input.Release(key);
        GameHost.Run(0.04f);
    }

    /// <summary>
    /// Transform.Find gives null until the plugin has built the screen, which is why ScreenOpen
    /// tests for null first.
    /// </summary>
    static Transform Screen => GUIManager.CustomGUIFront.transform.Find("BondedCompanion_PetScreen");
    static bool ScreenOpen => Screen != null && Screen.gameObject.activeSelf;

    /// <summary>The texts shown under a part of the UI, one a line.</summary>
    static string Shown(Transform root) =>
        string.Join("\n", root.GetComponentsInChildren<Text>(true).Where(t => t.gameObject.activeInHierarchy && t.enabled).Select(t => t.text));

    /// <summary>
    /// Includes inactive Texts. First throws when no label starts with the text, so a missing label
    /// fails the test with that exception rather than an assert message.
    /// </summary>
    static Text Label(string startsWith) => Screen.GetComponentsInChildren<Text>(true).First(t => t.text.StartsWith(startsWith));
    /// <summary>
    /// GetComponentInParent checks the label's own object and then its ancestors, so the Button may
    /// sit on the label or on any object above it.
    /// </summary>
    static Button Button(string label) => Label(label).GetComponentInParent<Button>();
    /// <summary>
    /// The bar's level is the x of the fill's anchorMax, 0 for empty and 1 for full. This expects a
    /// "Fill" child beside the label under the same parent.
    /// </summary>
    static float Fill(Text barLabel) => ((RectTransform)barLabel.transform.parent.Find("Fill")).anchorMax.x;

    [Fact]
    public void HoverTextBondsShowsTheCompanionAndAltUseOpensItsScreen()
    {
        Play.World();
        Play.Say("devcommands");
        Tameable boar = GameHost.Spawn("Boar")[0].GetComponent<Tameable>();
        Play.Say("tame");
        GameHost.LookAt(boar.transform.position + Vector3.up * 0.5f);
        // Before bonding, a tamed boar offers only the make-companion hint on H, at the end of the
        // hover text.
        Assert.EndsWith("\n[<color=yellow><b>H</b></color>] Make companion", boar.GetHoverText());

        Play.Say("companion bond");
        string text = boar.GetHoverText();
        // Once bonded, the state list comes first; "Hungry" shows because no care values have been
        // set yet.
        Assert.StartsWith("Boar ( Following, Defensive, Hungry )\nBond level 0\n[<color=yellow><b>E</b></color>] Pet\n", text);
        Assert.Contains("[<color=yellow><b>Left Shift + E</b></color>] Pet screen", text);
        Assert.EndsWith("[<color=yellow><b>Hold H</b></color>] Release", text);

        GameHost.LookAt(boar.transform.position + Vector3.up * 0.5f);
        // The same combo as the hover hint opens the screen for the creature under the crosshair.
        Keys(KeyCode.LeftShift, KeyCode.E);
        Assert.True(ScreenOpen);
        Assert.Equal("Boar", Label("Boar").text);
    }

    [Fact]
    public void PetScreenShowsStatsGearCareAndDietBlocksInputAndEscapeCloses()
    {
        Play.World();
        Character pet = Play.Companion();
        // Left Alt + U opens the screen without the test looking at the companion.
        Keys(KeyCode.LeftAlt, KeyCode.U);
        Assert.True(ScreenOpen);
        Assert.True(GUIManager.InputBlocked);
        Keys(KeyCode.U); // while the screen is open the combat key doesn't reach the game
        // The GetInt default of 1 also covers an unset key, so this passes only if the U press did
        // not change the combat mode.
        Assert.Equal(1, pet.m_nview.GetZDO().GetInt("bondedcompanion_combat_mode", 1));

        string shown = Shown(Screen);
        foreach (string part in new[] { "Boar", "Health  10 / 10", "Bond level 0  ·  0 / 25", "Damage  <b>+0%</b>", "Following · Defensive",
                     "Collar", "Armour", "Light", "Charm", "Give Boar a collar to choose its role.", "Take off",
                     "Hungry: use food on it", "Tired: let it lie on a sheltered bed", "Pet it to comfort you both",
                     "★  Everyday", "★★  Good", "★★★  Best", "Lasts 20 min · +20% health", "Rename", "Pouch  0 / 5", "Release", "Close" })
            Assert.Contains(part, shown);
        // There are four gear cards (collar, armour, light, charm), and each has at least one
        // active option.
        Assert.Equal(4, Screen.Find("Gear").childCount);
        Assert.All(Enumerable.Range(0, 4), i => Assert.Contains(Screen.Find("Gear").GetChild(i).Find("Options").Cast<Transform>(), o => o.gameObject.activeSelf));
        // For a boar, the first diet tier lists three foods.
        Assert.Equal(3, Screen.Find("Care/Diet/Tier1/Foods").Cast<Transform>().Count(icon => icon.gameObject.activeSelf));

        Keys(KeyCode.Escape);
        Assert.False(ScreenOpen);
        Assert.False(GUIManager.InputBlocked);
        // Escape must close only the pet screen, not also open the game's menu.
        Assert.False(Menu.IsVisible());
    }

    [Fact]
    public void BondBarUnderTheCompanionsNameplateShowsProgressToTheNextLevel()
    {
        Play.World();
        Character boar = Play.Companion();
        // 12.5 of the 25 XP that level 0 needs (the screen's "0 / 25") should give a fill width of
        // 50.
        Zdo(boar).Set(Key("bondedcompanion_bond_xp"), 12.5f);
        Character tame = GameHost.Spawn("Boar")[0].GetComponent<Character>();
        Play.Say("tame");

        EnemyHud.HudData plate = EnemyHud.instance.m_huds[boar];
        GuiBar bar = plate.m_gui.transform.Find("BondedCompanion_Bond/fill").GetComponent<GuiBar>();
        Assert.True(bar.gameObject.activeInHierarchy);
        Assert.Equal(50f, bar.m_bar.sizeDelta.x, 0.5f);
        // A tame that isn't a companion gets none.
        Assert.True(EnemyHud.instance.m_huds[tame].m_gui.activeSelf);
        // The tame still has its nameplate but no bond bar child.
        Assert.Null(EnemyHud.instance.m_huds[tame].m_gui.transform.Find("BondedCompanion_Bond"));
    }

    [Fact]
    public void PetFinderGlowsAndMarksEachPetWithItsNameAndDistanceForTenSeconds()
    {
        Player player = Play.World();
        Character boar = Play.Companion();
        // Placed 4 m straight ahead, which the marker text then reads as "4 m".
        boar.transform.position = player.transform.position + new Vector3(0f, 0f, 4f);
        Play.Say("companion stay");
        GameHost.LookAt(boar.transform.position);

        Keys(KeyCode.LeftShift, KeyCode.H);
        Assert.Contains("Pets nearby: 1", GameHost.Shown);
        Transform marker = EnemyHud.instance.m_hudRoot.transform.Find("BondedCompanion_PetMarker");
        Assert.True(marker.gameObject.activeSelf);
        Assert.Equal("<color=#f29aa8>Boar</color>\n4 m", marker.GetComponentInChildren<TMPro.TextMeshProUGUI>().text);
        // The glow is recorded by MaterialMan against the pet's object, and it is removed once the
        // 10 s run ends.
        Assert.True(MaterialMan.instance.m_values.ContainsKey(boar.gameObject));

        GameHost.Run(10f);
        Assert.False(marker.gameObject.activeSelf);
        Assert.False(MaterialMan.instance.m_values.ContainsKey(boar.gameObject));
    }

    [Fact]
    public void HoverTextSaysWhatStateTheCompanionIsIn()
    {
        Play.World();
        Character boar = Play.Companion();
        Tameable tame = boar.GetComponent<Tameable>();
        ZDO zdo = Zdo(boar);

        // Tier 2 reads "(good)", matching the ★★ Good diet tier; each active care state adds its
        // own coloured part.
        CareZdo(zdo, fed: 2, rested: true, content: true);
        Assert.StartsWith("Boar ( Following, Defensive )\nBond level 0 · <color=#a8e07a>Well fed</color> (good) · <color=#7ac8e0>Rested</color> · <color=#e0a07a>Content</color>\n", tame.GetHoverText());

        zdo.Set(Key("bondedcompanion_injured_until"), InSeconds(60f));
        // While injured, "Injured" replaces the whole state list.
        Assert.StartsWith("Boar ( <color=#ff8080>Injured</color> )", tame.GetHoverText());
        // Setting 0L clears the injury so the next checks see the normal states.
        zdo.Set(Key("bondedcompanion_injured_until"), 0L);

        zdo.Set(Key("bondedcompanion_home"), true);
        // The home flag swaps "Following" for "At home", and the H hint becomes Take along.
        Assert.StartsWith("Boar ( At home, Defensive )", tame.GetHoverText());
        Assert.Contains("[<color=yellow><b>H</b></color>] Take along", tame.GetHoverText());
        zdo.Set(Key("bondedcompanion_home"), false);

        // Held, the bond key counts up to letting it go.
        GameHost.LookAt(boar.transform.position + Vector3.up * 0.5f);
        Input.Press(KeyCode.H);
        GameHost.Run(1.02f);
        // After 1.02 s of holding H, the release hint reads 50%.
        Assert.EndsWith("[<color=yellow><b>Hold H</b></color>] Release <color=#f29aa8>50%</color>", tame.GetHoverText());
        Input.Release(KeyCode.H);
        GameHost.Run(0.04f);

        // Another player's companion shows whose it is, without the owner's hints.
        zdo.Set(Key("bondedcompanion_owner"), 42L);
        // An owner id and name other than the local player's make the companion someone else's.
        zdo.Set(Key("bondedcompanion_owner_name"), "Ann");
        string theirs = tame.GetHoverText();
        Assert.StartsWith("Boar ( Companion of Ann )", theirs);
        Assert.DoesNotContain("Pet screen", theirs);
        Assert.DoesNotContain("Release", theirs);
    }

    /// <summary>
    /// Writes all four care keys each time. Tier 0 and false give 0L, so a call also clears any
    /// state left from before; each active state ends a set time from now.
    /// </summary>
    static void CareZdo(ZDO zdo, int fed = 0, bool rested = false, bool content = false)
    {
        zdo.Set(Key("bondedcompanion_well_fed_tier"), fed);
        zdo.Set(Key("bondedcompanion_well_fed_until"), fed > 0 ? InSeconds(600f) : 0L);
        zdo.Set(Key("bondedcompanion_rested_until"), rested ? InSeconds(300f) : 0L);
        zdo.Set(Key("bondedcompanion_content_until"), content ? InSeconds(120f) : 0L);
    }

    [Fact]
    public void PetScreenNumbersFollowTheCompanion()
    {
        Play.World();
        Character boar = Play.Companion();
        ZDO zdo = Zdo(boar);
        Play.Say("companion screen");
        Assert.True(ScreenOpen);

        // 37.2 XP is level 1 (25 to 100), so the fill is (37.2 − 25) / 75 ≈ 0.16, while the label
        // shows 37 / 100.
        zdo.Set(Key("bondedcompanion_bond_xp"), 37.2f);
        // Health 7.3 of 10 shows as "8 / 10", while the bar keeps the exact 0.73.
        boar.SetHealth(7.3f);
        // 600 s left of well fed reads "10 min" and half a bar, which fits the "Lasts 20 min"
        // line.
        CareZdo(zdo, fed: 2);
        // Progress is stored against 30: 0.456 × 30 = 13.68, which shows as "Resting 45%".
        zdo.Set(Key("bondedcompanion_rest_progress"), 0.456f * 30f);
        GameHost.Run(0.5f);
        Assert.Equal(0.16f, Fill(Label("Bond level 1  ·  37 / 100")), 0.01f);
        Assert.Equal(0.73f, Fill(Label("Health  8 / 10")), 0.01f);
        Assert.Equal(0.5f, Fill(Label("Well fed (good) · 10 min")), 0.01f);
        Assert.StartsWith("Resting 45%", Label("Resting").text);
        // While fed at tier 2, the ★★ label stands out from the plain beige of ★.
        Assert.Equal(GUIManager.Instance.ValheimBeige, Label("★  ").color);
        Assert.NotEqual(GUIManager.Instance.ValheimBeige, Label("★★  ").color);

        // 5000 XP is past the top level, so the display caps at level 10 with a full bar and a
        // closing message.
        zdo.Set(Key("bondedcompanion_bond_xp"), 5000f);
        GameHost.Run(0.5f);
        Assert.Equal(1f, Fill(Label("Bond level 10  ·  Max level")));
        Assert.Equal("Your bond can grow no stronger.", Label("Your bond").text);
    }

    /// <summary>Rests the pointer on each food of the diet grid and reads the tooltip: (title, text) per food.</summary>
    static (string, string)[] DietTips()
    {
        var tips = new System.Collections.Generic.List<(string, string)>();
        // Without includeInactive, only active "Item" icons are visited.
        foreach (RectTransform icon in Screen.Find("Care/Diet").GetComponentsInChildren<RectTransform>().Where(r => r.name == "Item"))
        {
            Rect r = icon.rect;
            // Moves the pointer to the icon's centre, converted from the icon's local rect to
            // world space.
            Input.mousePosition = icon.TransformPoint(new Vector3(r.x + r.width / 2f, r.y + r.height / 2f, 0f));
            GameHost.Run(0.04f);
            Transform tip = Screen.Find("Tooltip");
            Text[] texts = tip.GetComponentsInChildren<Text>(true);
            // texts[0] is taken as the title and texts[1] as the body; a hidden tooltip is
            // recorded as (null, null).
            tips.Add(tip.gameObject.activeSelf ? (texts[0].text, texts[1].text) : (null, null));
        }
        return tips.ToArray();
    }

    [Theory]
    [InlineData("Wolf", "Raw meat", "Dropped by Boar, Piggy")]
    [InlineData("Wolf", "Cooked meat", "Made from Raw meat at Cookingstation")]
    [InlineData("Boar", "Raspberry", "Picked in the wild")]
    [InlineData("Boar", "Carrot", "Found in the world")]
    public void DietGridTellsWhereEachKnownFoodComesFrom(string species, string food, string source)
    {
        Player player = Play.World();
        Play.Companion(species);
        Play.Say("companion screen");
        // Before any material is known, every food is hidden behind the same undiscovered tip.
        Assert.All(DietTips(), tip => Assert.Equal(("?", "You haven't discovered this yet."), tip));

        // Marking every ObjectDB item as known, then waiting one refresh, reveals each food's
        // source.
        foreach (GameObject item in ObjectDB.instance.m_items) player.m_knownMaterial.Add(item.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
        GameHost.Run(0.5f);
        Assert.Contains((food, source), DietTips());
    }

    [Fact]
    public void PetScreenRefreshesEveryHalfSecond()
    {
        Play.World();
        Character boar = Play.Companion();
        Play.Say("companion screen");
        Zdo(boar).Set(Key("bondedcompanion_bond_xp"), 30f);
        // After 0.2 s the screen still shows the old 0 / 25.
        GameHost.Run(0.2f);
        Assert.Contains("Bond level 0  ·  0 / 25", Shown(Screen));
        // By 0.5 s it has refreshed to level 1 with 30 XP.
        GameHost.Run(0.3f);
        Assert.Contains("Bond level 1  ·  30 / 100", Shown(Screen));
    }

    [Fact]
    public void PetScreenButtonsCloseRenameAndReleaseAfterAsking()
    {
        Play.World();
        Character boar = Play.Companion();
        ZDO zdo = Zdo(boar);
        Keys(KeyCode.LeftAlt, KeyCode.U);
        // The Close button shuts the screen, and the same combo then toggles it open and shut.
        Button("Close").onClick.Invoke();
        Assert.False(ScreenOpen);
        Keys(KeyCode.LeftAlt, KeyCode.U);
        Assert.True(ScreenOpen);
        Keys(KeyCode.LeftAlt, KeyCode.U);
        Assert.False(ScreenOpen);

        // Renaming goes through the game's naming box, with the screen hidden until it closes.
        Play.Say("companion screen");
        // Rename hides the screen and unblocks input so typing reaches the game's TextInput.
        Button("Rename").onClick.Invoke();
        Assert.True(TextInput.IsVisible());
        Assert.False(ScreenOpen);
        Assert.False(GUIManager.InputBlocked);
        TextInput.instance.m_inputText = "Snout";
        // Return confirms the name. The name is stored in the game's tamed-name slot and the
        // screen comes back titled with it.
        Keys(KeyCode.Return);
        Assert.Equal("Snout", zdo.GetString(ZDOVars.s_tamedName));
        Assert.True(ScreenOpen);
        Assert.Equal("Snout <size=20>(Boar)</size>", Label("Snout").text);

        // Releasing asks first.
        Button("Release").onClick.Invoke();
        // The first press only asks, so the owner is still set.
        Assert.True(zdo.GetLong(Key("bondedcompanion_owner")) != 0L);
        // The button's label becomes "Release for good?", and pressing it clears the owner to 0.
        Button("Release for good?").onClick.Invoke();
        Assert.False(ScreenOpen);
        Assert.Equal(0L, zdo.GetLong(Key("bondedcompanion_owner")));
        Assert.Contains("Snout is no longer your companion.", GameHost.Shown);
    }

    [Fact]
    public void GearCardShowsWornGearWhatItDoesAndTakesItOffAndThePouchOpens()
    {
        Player player = Play.World();
        Character boar = Play.Companion();
        Play.Say("companion screen");
        // Before a collar is worn, the Pouch button is disabled.
        Assert.False(Button("Pouch").interactable);

        ItemDrop.ItemData collar = player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("bondedcompanion_collar_hunter"), 1);
        // UseItem with a collar puts it on the companion.
        Assert.True(boar.GetComponent<Tameable>().UseItem(player, collar));
        GameHost.Run(0.5f);
        Transform card = Screen.Find("Gear/Gear_Collar");
        Assert.Contains("Hunter's Collar\nTake off\n", Shown(card));
        Assert.Contains("Hits wild creatures 10% harder", Shown(card));

        // A hunter has a pouch; opening it leaves the screen for the game's container view.
        Button("Pouch").onClick.Invoke();
        Assert.False(ScreenOpen);
        Assert.True(InventoryGui.IsVisible());
        InventoryGui.instance.Hide();

        Play.Say("companion screen");
        // The card's first Button takes the collar off. The card then shows Empty and the collar
        // is back in the player's inventory.
        card.GetComponentInChildren<Button>().onClick.Invoke();
        Assert.Contains("Empty", Shown(card));
        Assert.Equal(1, player.GetInventory().CountItems(collar.m_shared.m_name));
    }

    [Theory]
    [InlineData(0f, 960f, 525f, 0f)]      // in view: over it, pointing down at it
    [InlineData(90f, 1850f, 510f, 88f)]   // to the right: at the right edge, pointing right
    [InlineData(-90f, 70f, 510f, 272f)]   // to the left: at the left edge, pointing left
    [InlineData(180f, 960f, 70f, 0f)]     // behind: at the foot of the screen, pointing down
    public void PetFinderArrowPointsTheWayAndTellsTheDistance(float angle, float x, float y, float heading)
    {
        Player player = Play.World();
        Character boar = Play.Companion();
        // Puts the boar 6 m from the player at the given yaw. The camera looks along +z, so the
        // angle decides whether the boar is in view, to a side or behind.
        boar.transform.position = player.transform.position + Quaternion.Euler(0f, angle, 0f) * Vector3.forward * 6f;
        Play.Say("companion stay");
        GameHost.LookAt(player.transform.position + Vector3.forward * 5f + Vector3.up * 1.5f);
        Play.Say("companion find");

        Transform marker = EnemyHud.instance.m_hudRoot.transform.Find("BondedCompanion_PetMarker");
        Assert.Equal(x, marker.position.x, 20f);
        Assert.Equal(y, marker.position.y, 20f);
        // Wraps the angle difference into −180..180 before comparing; for example, 358 against 0
        // gives (358 + 540) % 360 − 180 = −2.
        Assert.InRange((marker.Find("Arrow").localEulerAngles.z - heading + 540f) % 360f - 180f, -5f, 5f);
        Assert.EndsWith("\n6 m", marker.GetComponentInChildren<TMPro.TextMeshProUGUI>().text);
    }

    [Fact]
    public void PetFinderWithNoPetsNearbySaysSo()
    {
        Play.World();
        // With no companion at all, the finder command reports that none are near.
        Assert.Contains("None of your pets are nearby.", Play.Say("companion find"));
    }
}
