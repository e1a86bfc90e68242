/*
 * The companion (issue 3), through the plugin as the stand-in host loads it: bonding, orders, combat modes, status,
 * release and sending home, the bond cheat, key bindings, the companion across logins and pets at home; then the
 * rules they rest on: the release confirmation window, hold timing, key modifier rules, and the record's save and load.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace BondedCompanion.Tests;

/// <summary>
/// Each test begins with Play.World or Play.Boot, drives the game only through keys, console lines
/// and the game's own calls, and then checks the state the plugin keeps in the creature's ZDO and
/// in the player's custom data.
/// </summary>
public class CompanionTests
{
    /// <summary>
    /// Companion state lives in the creature's networked ZDO, reached through its ZNetView, and the
    /// helpers below read the plugin's keys from there rather than from the creature's components.
    /// </summary>
    static ZDO Zdo(Component c) => c.GetComponent<ZNetView>().GetZDO();
    /// <summary>
    /// Reads the order with -1 for an absent key, so an unset order can't pass as follow. The tests
    /// read 0 as follow, 1 as stay and 2 as guard.
    /// </summary>
    static int Order(ZDO zdo) => zdo.GetInt("bondedcompanion_order", -1);
    /// <summary>
    /// Reads the combat mode with -1 for an absent key. The tests read 0 as passive, 1 as defensive
    /// and 2 as offensive, and U steps 1, 2, 0.
    /// </summary>
    static int Mode(ZDO zdo) => zdo.GetInt("bondedcompanion_combat_mode", -1);
    /// <summary>
    /// Builds the localized reply in which the companion, named Boar here, says the localized word,
    /// so it matches only replies from a boar companion.
    /// </summary>
    static string Said(string word) => Play.Text("$bondedcompanion_said", "Boar", Play.Text(word));

    /// <summary>Holds a key (with a modifier, if given) for that long, lets go, and returns what the game showed.</summary>
    static string Key(KeyCode key, float seconds = 0.1f, KeyCode modifier = KeyCode.None)
    {
        // Counting what was shown before the press lets the result hold only the messages this
        // press raised.
        int before = GameHost.Shown.Count;
        // The modifier goes down before the key and up after it, so the key is held with the
        // modifier for its whole time.
        if (modifier != KeyCode.None) Input.Press(modifier);
        Input.Press(key);
        // The hold length matters for the bond key: the tests hold it 1.8 seconds to toggle, and
        // 2.05 or 2.1 seconds to send home or release.
        GameHost.Run(seconds);
        Input.Release(key);
        if (modifier != KeyCode.None) Input.Release(modifier);
        // A short run after letting go gives the game frames to act on the release, so messages
        // raised then are returned too.
        GameHost.Run(0.1f);
        // The lines are joined with newlines, so Assert.Contains on the result matches a message
        // anywhere among them.
        return string.Join("\n", GameHost.Shown.Skip(before));
    }

    /// <summary>A boar's companion bed built at a spot (claimed by the local player as the game's interact does),
    /// with a roof over it when asked.</summary>
    static GameObject Bed(Vector3 at, bool claim = true, bool roof = false)
    {
        GameObject bed = Object.Instantiate(ZNetScene.instance.GetPrefab("bondedcompanion_bed_boar"), at, Quaternion.identity);
        // Interact by the local player claims the bed. The order tests pass claim: false to get a
        // free bed, while a claimed bed makes release send the companion home.
        if (claim) bed.GetComponent<Interactable>().Interact(Player.m_localPlayer, false, false);
        // The roof goes 2.5 units above the bed. Resting needs a roofed bed, and an unroofed one
        // answers with the no-roof message.
        if (roof) Object.Instantiate(ZNetScene.instance.GetPrefab("wood_roof"), at + Vector3.up * 2.5f, Quaternion.identity);
        return bed;
    }

    /// <summary>The loaded creatures that carry this companion id.</summary>
    static Character[] WithId(string id) =>
        Character.GetAllCharacters().Where(c => !c.IsPlayer() && Zdo(c).GetString("bondedcompanion_id") == id).ToArray();

    // ---- jobs ----

    [Fact]
    public void BondKeyMakesTheTameLookedAtTheCompanion()
    {
        Player player = Play.World();
        // Play.World doesn't turn devcommands on, so they are turned on here for the tame command.
        Play.Say("devcommands");
        Character boar = GameHost.Spawn("Boar")[0].GetComponent<Character>();
        Play.Say("tame");
        // Looking half a unit above the boar's position aims at its body, so the bond key finds
        // this tame.
        GameHost.LookAt(boar.transform.position + Vector3.up * 0.5f);

        // A tap of H on a tame that isn't bonded yet bonds it.
        Assert.Contains(Play.Text("$bondedcompanion_bonded", "Boar"), Key(KeyCode.H));
        ZDO zdo = Zdo(boar);
        Assert.Equal(player.GetPlayerID(), zdo.GetLong("bondedcompanion_owner"));
        string id = zdo.GetString("bondedcompanion_id");
        // The companion id and the spawn tag are both 32-character strings. The login test marks
        // an earlier copy with a different spawn tag.
        Assert.Equal(32, id.Length);
        Assert.Equal(32, zdo.GetString("bondedcompanion_spawn").Length);
        // A fresh bond starts following (0) in defensive mode (1).
        Assert.Equal(0, Order(zdo));
        Assert.Equal(1, Mode(zdo));
        // The id is also kept in the player's custom data, which is where the login test's
        // returning companion comes from.
        Assert.Contains(id, player.m_customData["bondedcompanion_companion"]);
    }

    [Fact]
    public void OrdersComeFromKeysAndTheConsole()
    {
        Play.World();
        ZDO zdo = Zdo(Play.Companion());
        Vector3 spot = new Vector3(6f, 0f, 10f);
        // The ground spot looked at becomes the guard point below.
        GameHost.LookAt(spot);

        // H is tapped with the ground looked at rather than the boar, and it turns following into
        // staying.
        Assert.Contains(Said("$bondedcompanion_order_stay"), Key(KeyCode.H));
        Assert.Equal(1, Order(zdo));
        // The console order gives the same reply as the key.
        Assert.Contains(Said("$bondedcompanion_order_follow"), Play.Say("companion follow"));
        Assert.Equal(0, Order(zdo));
        // Alt+H is the guard shortcut. The guard point stored is the looked-at spot, within 0.05
        // units.
        Assert.Contains(Said("$bondedcompanion_order_guard"), Key(KeyCode.H, 0.1f, KeyCode.LeftAlt));
        Assert.Equal(2, Order(zdo));
        Assert.True(Vector3.Distance(spot, zdo.GetVec3("bondedcompanion_guard_point", Vector3.zero)) < 0.05f);

        // Guarding a free bed of its kind makes it stay on that bed; resting finds that bed (it has a roof).
        Vector3 at = Bed(new Vector3(-4f, 0f, 6f), claim: false, roof: true).transform.position;
        GameHost.LookAt(at);
        // A guard order aimed at a free bed of the companion's kind answers as stay and stores the
        // bed's exact position.
        Assert.Contains(Said("$bondedcompanion_order_stay"), Play.Say("companion guard"));
        Assert.Equal(at, zdo.GetVec3("bondedcompanion_bed", Vector3.zero));
        Play.Say("companion follow");
        // Following clears the stored bed, which then reads back as the zero default.
        Assert.Equal(Vector3.zero, zdo.GetVec3("bondedcompanion_bed", Vector3.zero));
        // Rest with no bed given looks for one, finds the roofed bed built above, and sets stay
        // (1).
        Assert.Contains(Said("$bondedcompanion_order_stay"), Play.Say("companion rest"));
        Assert.Equal(1, Order(zdo));
        Assert.Equal(at, zdo.GetVec3("bondedcompanion_bed", Vector3.zero));
    }

    [Fact]
    public void CombatModeCyclesWithUAndIsSetByName()
    {
        Play.World();
        ZDO zdo = Zdo(Play.Companion());
        // The mode keys act on the bonded companion even though only the ground is looked at.
        GameHost.LookAt(new Vector3(0f, 0f, 8f));

        // U steps defensive to offensive, then offensive to passive.
        Assert.Contains(Said("$bondedcompanion_mode_offensive"), Key(KeyCode.U));
        Assert.Equal(2, Mode(zdo));
        Assert.Contains(Said("$bondedcompanion_mode_passive"), Key(KeyCode.U));
        Assert.Equal(0, Mode(zdo));
        // The mode command without a name takes the next step, passive to defensive, just as U
        // does.
        Assert.Contains(Said("$bondedcompanion_mode_defensive"), Play.Say("companion mode"));
        Assert.Equal(1, Mode(zdo));
        // A mode name sets that mode directly.
        Play.Say("companion offensive");
        Assert.Equal(2, Mode(zdo));
    }

    [Fact]
    public void StatusShowsTheCompanion()
    {
        Player player = Play.World();
        // A bare companion command is the status command, and with no bond it answers none.
        Assert.Contains(Play.Text("$bondedcompanion_none"), Play.Say("companion"));
        Character boar = Play.Companion();
        // The status shows the distance rounded to a whole number, so the expected text rounds it
        // the same way.
        string distance = Mathf.RoundToInt(Vector3.Distance(boar.transform.position, player.transform.position)).ToString();

        string shown = Play.Say("companion status");
        Assert.Contains(Play.Text("$bondedcompanion_status", "Boar", Play.Text("$bondedcompanion_order_follow"),
            Play.Text("$bondedcompanion_mode_defensive"), distance), shown);
        // A fresh companion stands at 0 of 25 bond experience toward the next level.
        Assert.Contains(Play.Text("$bondedcompanion_next_level", "0/25"), shown);
    }

    [Fact]
    public void ReleaseAsksTwiceThenLetsGoAndHandsBackTheGear()
    {
        Player player = Play.World();
        Character boar = Play.Companion();
        ItemDrop.ItemData collar = player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("bondedcompanion_collar_hunter"), 1);
        // UseItem returning true means the plugin took the collar, so it leaves the inventory.
        Assert.True(boar.GetComponent<Tameable>().UseItem(player, collar));
        Assert.Equal(0, player.GetInventory().CountItems(collar.m_shared.m_name));
        // A little over a second passes before the pouch child is looked up, as the gear tests
        // also wait before reaching for it.
        GameHost.Run(1.1f);
        // The three wood in the pouch check that release hands the pouch contents back as well.
        boar.transform.Find("BondedCompanion_Pouch").GetComponent<Container>().GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 3);

        // The first release only asks for confirmation. The second, inside the window, lets the
        // boar go.
        Assert.Contains(Play.Text("$bondedcompanion_release_confirm"), Play.Say("companion release"));
        Assert.Contains(Play.Text("$bondedcompanion_released", "Boar"), Play.Say("companion release"));
        ZDO zdo = Zdo(boar);
        // A released creature has no owner (0) and an empty id, and the player's record is
        // removed.
        Assert.Equal(0L, zdo.GetLong("bondedcompanion_owner"));
        Assert.Equal("", zdo.GetString("bondedcompanion_id"));
        // Both the collar and the three wood are back in the player's inventory.
        Assert.Equal(1, player.GetInventory().CountItems(collar.m_shared.m_name));
        Assert.Equal(3, player.GetInventory().CountItems("$item_wood"));
        Assert.False(player.m_customData.ContainsKey("bondedcompanion_companion"));
        Assert.Contains(Play.Text("$bondedcompanion_none"), Play.Say("companion"));
    }

    [Fact]
    public void WithAClaimedBedReleaseSendsHomeAndTheBondKeyTakesAlongOrLetsGo()
    {
        Player player = Play.World();
        Character boar = Play.Companion();
        ZDO zdo = Zdo(boar);
        // A claimed bed of the boar's kind three units off makes release send the companion home
        // instead of letting it go.
        Bed(boar.transform.position + Vector3.right * 3f);

        // Release with a claimed bed keeps the bond and sets the home flag.
        Assert.Contains(Play.Text("$bondedcompanion_home_stays", "Boar"), Play.Say("companion release"));
        Assert.True(zdo.GetBool("bondedcompanion_home"));
        GameHost.LookAt(boar.transform.position + Vector3.up * 0.5f);
        // A tap of H on the pet at home takes it along again and clears the flag.
        Assert.Contains(Play.Text("$bondedcompanion_took_along", "Boar"), Key(KeyCode.H));
        Assert.False(zdo.GetBool("bondedcompanion_home"));
        GameHost.LookAt(boar.transform.position + Vector3.up * 0.5f);
        // Held past two seconds, H sends the following companion home. Held again on the pet at
        // home, it releases it, and the roster becomes an empty JSON array.
        Assert.Contains(Play.Text("$bondedcompanion_home_stays", "Boar"), Key(KeyCode.H, 2.1f));
        GameHost.LookAt(boar.transform.position + Vector3.up * 0.5f);
        Assert.Contains(Play.Text("$bondedcompanion_released", "Boar"), Key(KeyCode.H, 2.1f));
        Assert.Equal(0L, zdo.GetLong("bondedcompanion_owner"));
        Assert.Equal("[]", player.m_customData["bondedcompanion_roster"]);
    }

    [Fact]
    public void BondCheatSetsTheLevelOnlyWithDevcommands()
    {
        Play.World();
        ZDO zdo = Zdo(Play.Companion());

        // Play.Companion leaves devcommands on, so the level is set. 282.8 is the experience
        // stored for level 3, compared to one decimal place.
        Assert.Contains("Bond level 3.", Play.Say("companion_bond 3"));
        Assert.Equal(282.8f, zdo.GetFloat("bondedcompanion_bond_xp"), 1);
        // With no level, or one that isn't a number, the command reports the current level and its
        // usage.
        Assert.Contains("Bond level 3. Usage: companion_bond <level>", Play.Say("companion_bond"));
        Assert.Contains("Bond level 3. Usage: companion_bond <level>", Play.Say("companion_bond high"));
        // Saying devcommands again turns them off, so the request for level 5 changes nothing.
        Play.Say("devcommands");
        Play.Say("companion_bond 5");
        Assert.Equal(282.8f, zdo.GetFloat("bondedcompanion_bond_xp"), 1);
    }

    [Fact]
    public void ShortcutsAreKeyAndModifierAndOldCombinedValuesAreMoved()
    {
        // Boots with a config in the older form, where a value holds a key plus a modifier, and
        // with one modifier already set as its own entry.
        string folder = Play.Boot("[Keybinds]\nGuard = G + LeftAlt\nCombat Mode = K + LeftShift\nCombat Mode Modifier = Ctrl\n");
        // The config file in the returned folder is named after the plugin's Guid.
        string cfg = File.ReadAllText(Path.Combine(folder, Play.Guid + ".cfg"));
        // Every shortcut is written as a key entry and a separate modifier entry.
        foreach (string name in new[] { "Bond", "Follow Or Stay", "Guard", "Combat Mode", "Pet Screen", "Find Pets" })
        {
            Assert.Contains("\n" + name + " = ", cfg);
            Assert.Contains("\n" + name + " Modifier = ", cfg);
        }
        // G + LeftAlt is split into G and Alt, so the modifier is stored without its side.
        Assert.Contains("\nGuard = G\n", cfg);
        Assert.Contains("\nGuard Modifier = Alt\n", cfg);
        // Where a modifier entry already exists, K + LeftShift keeps only K and the existing Ctrl
        // stays.
        Assert.Contains("\nCombat Mode = K\n", cfg);
        Assert.Contains("\nCombat Mode Modifier = Ctrl\n", cfg);

        GameHost.StartWorld();
        ZDO zdo = Zdo(Play.Companion());
        GameHost.LookAt(new Vector3(3f, 0f, 9f));
        // The config says Alt, so the right Alt key counts as well as the left.
        Assert.Contains(Said("$bondedcompanion_order_guard"), Key(KeyCode.G, 0.1f, KeyCode.RightAlt));
        Assert.Equal(2, Order(zdo));
    }

    [Fact]
    public void CompanionLeavesAtLogoutAndComesBackAfterTheArrivalDelay()
    {
        Player player = Play.World();
        Character boar = Play.Companion();
        string id = Zdo(boar).GetString("bondedcompanion_id");
        // The world save is taken before logout so the test can check what logout writes.
        GameHost.WorldSave save = GameHost.GetWorldSave(GameHost.CurrentWorld);

        GameHost.Logout();
        // Logout takes the companion out of the world, so no saved ZDO carries its id.
        Assert.DoesNotContain(save.m_zdos.Values, z => z.GetString("bondedcompanion_id") == id);

        player = GameHost.StartWorld();
        // A leftover copy from an earlier spawn waits in the world.
        Character leftover = GameHost.Spawn("Boar")[0].GetComponent<Character>();
        Play.Say("tame");
        // With the player as owner, the same id and a spawn tag other than the current one, this
        // copy looks like one left from an earlier spawn.
        Zdo(leftover).Set("bondedcompanion_owner", player.GetPlayerID());
        Zdo(leftover).Set("bondedcompanion_id", id);
        Zdo(leftover).Set("bondedcompanion_spawn", "earlier");
        // After 2.5 seconds the companion hasn't arrived yet, so the leftover is the only creature
        // with the id.
        GameHost.Run(2.5f);
        Assert.Single(WithId(id));
        // By 3.5 seconds it has arrived. The one creature with the id is a new one, and the
        // leftover is destroyed, which Unity's == null reports.
        GameHost.Run(1f);
        Character back = Assert.Single(WithId(id));
        Assert.NotSame(leftover, back);
        Assert.True(leftover == null);
        // It arrives within 4 units of the player.
        Assert.True(Vector3.Distance(back.transform.position, player.transform.position) < 4f);

        // Left far behind, it is brought up behind the player.
        player.transform.position = new Vector3(0f, 0f, 80f);
        // Half a second after the player moves 80 units away, the companion is back within 4
        // units.
        GameHost.Run(0.5f);
        Assert.True(Vector3.Distance(back.transform.position, player.transform.position) < 4f);
    }

    [Fact]
    public void PetsAtHomeStayOnTheRosterAndArePlacedAtHomeInTheirWorld()
    {
        Player player = Play.World();
        Character boar = Play.Companion();
        string id = Zdo(boar).GetString("bondedcompanion_id");
        // The claimed bed makes the release below send the boar home, so it stays on the roster.
        Vector3 bed = Bed(new Vector3(4f, 0f, 4f)).transform.position;
        Play.Say("companion release");
        Assert.Contains(id, player.m_customData["bondedcompanion_roster"]);
        GameHost.WorldSave save = GameHost.GetWorldSave(GameHost.CurrentWorld);

        // In another world the pet isn't placed, and the first world's save still holds no copy of
        // it.
        GameHost.StartWorld("Elsewhere");
        Assert.DoesNotContain(save.m_zdos.Values, z => z.GetString("bondedcompanion_id") == id);
        GameHost.Run(3.5f);
        Assert.Empty(WithId(id));
        // Status reports the pet at home in the world named World.
        Assert.Contains(Play.Text("$bondedcompanion_status_home", Play.Text("$bondedcompanion_status_in_world", "Boar", "World")),
            Play.Say("companion"));

        // Back in its own world, after the arrival delay, exactly one creature with the id is
        // placed, and it is flagged as at home.
        player = GameHost.StartWorld();
        GameHost.Run(3.5f);
        Character pet = Assert.Single(WithId(id));
        Assert.True(Zdo(pet).GetBool("bondedcompanion_home"));
        // At home by day it idles around its bed.
        float range = pet.GetComponent<BaseAI>().m_randomMoveRange + 0.5f;
        Assert.True(Utils.DistanceXZ(pet.transform.position, bed) < range);
        GameHost.Run(4f);
        Assert.True(Utils.DistanceXZ(pet.transform.position, bed) < range);
        Assert.Contains(id, player.m_customData["bondedcompanion_roster"]);
    }

    // ---- rules ----

    [Fact]
    public void BondIsRefusedPastMaxPetsForUnlistedKindsAndWithNothingLookedAt()
    {
        // Only Lox and wolf are bondable, with one pet at most. The empty entry is skipped, and
        // the padded, lowercase wolf still matches the Wolf creature, as the too-many answer below
        // shows.
        Play.World("[Bonding]\nCreatures = Lox,, wolf \nMax Pets = 1\n");
        // With nothing looked at, bond answers with how to bond.
        Assert.Contains(Play.Text("$bondedcompanion_bond_how"), Play.Say("companion bond"));
        // A bonded wolf fills the single pet slot.
        Play.Companion("Wolf");
        GameHost.LookAt(new Vector3(-6f, 0f, 0f));
        Character boar = GameHost.Spawn("Boar")[0].GetComponent<Character>();
        GameHost.LookAt(new Vector3(6f, 0f, 0f));
        Character wolf = GameHost.Spawn("Wolf")[0].GetComponent<Character>();
        Play.Say("tame");

        GameHost.LookAt(boar.transform.position + Vector3.up * 0.5f);
        // The tamed boar isn't a listed kind, so the answer is again how to bond.
        Assert.Contains(Play.Text("$bondedcompanion_bond_how"), Play.Say("companion bond"));
        GameHost.LookAt(wolf.transform.position + Vector3.up * 0.5f);
        // The wolf is listed but the one slot is taken, so bonding is refused with the limit and
        // the wolf stays unowned.
        Assert.Contains(Play.Text("$bondedcompanion_too_many", "1"), Play.Say("companion bond"));
        Assert.Equal(0L, Zdo(wolf).GetLong("bondedcompanion_owner"));
    }

    [Fact]
    public void OrdersWithNowhereToGoOrAnInjuredCompanion()
    {
        Player player = Play.World();
        ZDO zdo = Zdo(Play.Companion());
        // A point 20 units up gives the look nothing to hit, so guard has nowhere to go.
        GameHost.LookAt(player.transform.position + new Vector3(0f, 20f, 5f));
        Assert.Contains(Play.Text("$bondedcompanion_guard_nowhere"), Play.Say("companion guard"));
        // With no bed at all, rest says so. With only an unroofed free bed it answers about the
        // roof, and the order stays follow.
        Assert.Contains(Play.Text("$bondedcompanion_rest_no_bed"), Play.Say("companion rest"));
        Bed(new Vector3(5f, 0f, 5f), claim: false);
        Assert.Contains(Play.Text("$bondedcompanion_rest_no_roof"), Play.Say("companion rest"));
        Assert.Equal(0, Order(zdo));

        // Injury lasts until a moment stored as local DateTime ticks, here an hour ahead.
        zdo.Set("bondedcompanion_injured_until", System.DateTime.Now.AddHours(1).Ticks);
        // While the companion is injured, the stay order is still stored (1), but the reply is the
        // injured one.
        Assert.Contains(Play.Text("$bondedcompanion_said", "Boar", Play.Text("$bondedcompanion_injured_follows")), Play.Say("companion stay"));
        Assert.Equal(1, Order(zdo));
    }

    [Fact]
    public void StatusWithACompanionNotLoadedHere()
    {
        Play.World();
        Play.Companion();
        // Starting the world again leaves the companion not loaded yet, so both status and an
        // order answer that it isn't here.
        GameHost.StartWorld();
        Assert.Contains(Play.Text("$bondedcompanion_not_here"), Play.Say("companion"));
        Assert.Contains(Play.Text("$bondedcompanion_not_here"), Play.Say("companion stay"));
    }

    [Fact]
    public void ReleaseConfirmationLastsTenSecondsAndOtherCommandsCancelIt()
    {
        Play.World();
        Play.Companion();
        string confirm = Play.Text("$bondedcompanion_release_confirm");
        Assert.Contains(confirm, Play.Say("companion release"));
        // Past ten seconds the confirmation has run out, so release asks again.
        GameHost.Run(10.2f);
        Assert.Contains(confirm, Play.Say("companion release"));
        // Another companion command in between cancels the pending confirmation.
        Play.Say("companion status");
        Assert.Contains(confirm, Play.Say("companion release"));
        // Nine seconds after asking is still inside the window, so this release goes through.
        GameHost.Run(9f);
        Assert.Contains(Play.Text("$bondedcompanion_released", "Boar"), Play.Say("companion release"));
    }

    [Fact]
    public void HoldingTheBondKeyLessThanTwoSecondsOnlyTogglesFollowing()
    {
        Play.World();
        Character boar = Play.Companion();
        GameHost.LookAt(boar.transform.position + Vector3.up * 0.5f);
        // Held 1.8 seconds, under the two-second hold, H only turns following into staying.
        string shown = Key(KeyCode.H, 1.8f);
        Assert.Contains(Said("$bondedcompanion_order_stay"), shown);
        Assert.DoesNotContain(Play.Text("$bondedcompanion_released", "Boar"), shown);
        Assert.Equal(1, Order(Zdo(boar)));

        GameHost.LookAt(boar.transform.position + Vector3.up * 0.5f);
        // Held 2.05 seconds with no claimed bed, the hold releases the companion.
        Assert.Contains(Play.Text("$bondedcompanion_released", "Boar"), Key(KeyCode.H, 2.05f));
    }

    [Fact]
    public void BareKeysGiveWayToHeldCombosOnTheSameKeyOnly()
    {
        Play.World();
        Character boar = Play.Companion();
        ZDO zdo = Zdo(boar);
        GameHost.LookAt(boar.transform.position + Vector3.up * 0.5f);

        // Alt+H on the companion: the bare bond key gives way (no hold starts), so Alt+H guards.
        Assert.Contains(Said("$bondedcompanion_order_guard"), Key(KeyCode.H, 0.1f, KeyCode.LeftAlt));
        Assert.Equal(2, Order(zdo));
        // No Ctrl combo is bound on U, so with Ctrl held the bare U still cycles the mode.
        Key(KeyCode.U, 0.1f, KeyCode.LeftControl);
        // The mode went from defensive (1) to offensive (2).
        Assert.Equal(2, Mode(zdo));
        // Alt+U is the pet screen's: the bare U gives way.
        Key(KeyCode.U, 0.1f, KeyCode.RightAlt);
        // The mode is still 2, so the bare U did nothing.
        Assert.Equal(2, Mode(zdo));
    }

    [Fact]
    public void RecordIsSavedAndLoadedWithThePlayer()
    {
        Player player = Play.World();
        // The record is written to and read from the player's custom data under
        // bondedcompanion_companion.
        var record = new Companion.CompanionRecord { Id = "a", Prefab = "Boar", Order = 2, GuardPosition = new Vector3(1f, 2f, 3f) };
        record.Save(player);
        Companion.CompanionRecord loaded = Companion.CompanionRecord.Load(player);
        // A record saved without a feeding time loads with SecondsSinceFed at float.MaxValue.
        Assert.Equal(("a", "Boar", 2, new Vector3(1f, 2f, 3f), float.MaxValue),
            (loaded.Id, loaded.Prefab, loaded.Order, loaded.GuardPosition, loaded.SecondsSinceFed));
        // A record whose Prefab is empty loads as null.
        player.m_customData["bondedcompanion_companion"] = "{\"Id\":\"a\",\"Prefab\":\"\",\"HomePoint\":null}";
        Assert.Null(Companion.CompanionRecord.Load(player));
        // After Delete there is nothing left to load.
        Companion.CompanionRecord.Delete(player);
        Assert.Null(Companion.CompanionRecord.Load(player));

        // Through the plugin: a broken record is dropped with a warning, and a roster kept in the older form
        // (World, WorldName) still lists its pet with its world; entries without an id are skipped.
        player.m_customData["bondedcompanion_companion"] = "{not json";
        player.m_customData["bondedcompanion_roster"] = "[{\"Id\":\"p\",\"Prefab\":\"Boar\",\"World\":42,\"WorldName\":\"Old\"},{\"Prefab\":\"Wolf\"}]";
        // The last line of the status names the pet at home in Old, its world taken from the older
        // WorldName field.
        Assert.Equal(Play.Text("$bondedcompanion_status_home", Play.Text("$bondedcompanion_status_in_world", "Boar", "Old")),
            Play.Say("companion").Split('\n').Last());
        // The unreadable record is reported in the log.
        Assert.Contains(Play.Log, line => line.Contains("Couldn't read the saved companion"));
    }
}
