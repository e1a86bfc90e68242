/* Gear (issue 7): the gear items and species beds registered when the game's prefabs are there, gear worn by a
 * companion (slots, hand-back, pouch refusal, unequip, release, death, the companion record), armour and
 * resistances on hits, charms (adrenaline bursts, strength and bond), the trinket light and the tooltip line. */
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace BondedCompanion.Tests;

/// <summary>
/// Each test begins with Play.World or Play.Boot, puts gear on a companion through the game's
/// UseItem, and checks the ZDO slots, the player's inventory and the damage hits take.
/// </summary>
public class GearTests
{
    /// <summary>
    /// Hashes a key name with the game's stable hash, as the ZDO's string overloads do, so the
    /// plugin's keys can be read through the int overloads.
    /// </summary>
    static int Key(string name) => name.GetStableHashCode();

    /// <summary>Puts one of the prefab's items in the player's inventory and returns it.</summary>
    static ItemDrop.ItemData Item(Player player, string prefab, int quality = 1)
    {
        ItemDrop.ItemData item = player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(prefab), 1);
        // Quality is set on the added item, so gear can be tested above its first level.
        item.m_quality = quality;
        return item;
    }

    /// <summary>Uses an item from the inventory on the creature, as the game does when the player uses it on a tame.</summary>
    static string Use(Player player, Character pet, string prefab, int quality = 1)
    {
        int before = GameHost.Shown.Count;
        // UseItem must return true, which means the plugin took the item as gear. The messages
        // shown meanwhile are returned.
        Assert.True(pet.GetComponent<Tameable>().UseItem(player, Item(player, prefab, quality)));
        return string.Join("\n", GameHost.Shown.Skip(before));
    }

    /// <summary>Clicks the pet screen's take-off button of a slot (0 collar, 1 armour, 2 trinket, 3 charm).</summary>
    static void TakeOff(int slot)
    {
        // Buttons are found by their localized take-off label, inactive ones included, and the
        // slot index counts them in hierarchy order.
        UnityEngine.UI.Button[] buttons = GUIManager.CustomGUIFront.GetComponentsInChildren<UnityEngine.UI.Button>(true)
            .Where(b => b.GetComponentInChildren<UnityEngine.UI.Text>(true)?.text == Play.Text("$bondedcompanion_screen_unequip")).ToArray();
        buttons[slot].onClick.Invoke();
    }

    static ZDO Zdo(Character pet) => pet.m_nview.GetZDO();

    /// <summary>
    /// Counts inventory entries, not stack amounts, by their drop prefab's name. Entries without a
    /// drop prefab are skipped.
    /// </summary>
    static int Count(Player player, string prefab) => player.GetInventory().GetAllItems().Count(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab);

    /// <summary>A hit from the player on the pet, as an attack lands; returns the health it took.</summary>
    static float Hit(Player player, Character pet, HitData.DamageTypes damage)
    {
        float before = pet.GetHealth();
        var hit = new HitData { m_damage = damage, m_point = pet.transform.position };
        // The player is set as attacker because hits without one add no adrenaline.
        hit.SetAttacker(player);
        pet.Damage(hit);
        return before - pet.GetHealth();
    }

    [Fact]
    public void RegistrationAddsGearRecipesAndBeds()
    {
        Play.World();
        // Each gear item needs a prefab and a recipe with resources and a crafting station.
        foreach (string item in new[] { "collar_hunter", "collar_guardian", "barding_iron", "barding_gold", "charm_ember", "charm_bond", "charm_saddlebags" })
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab("bondedcompanion_" + item);
            Assert.NotNull(prefab);
            Assert.Contains(ObjectDB.instance.m_recipes, r => r.m_item == prefab.GetComponent<ItemDrop>() && r.m_resources.Length > 0 && r.m_craftingStation != null);
        }
        Recipe collar = ObjectDB.instance.GetRecipe(ObjectDB.instance.GetItemPrefab("bondedcompanion_collar_hunter").GetComponent<ItemDrop>().m_itemData);
        // The hunter collar is made at the workbench from four leather scraps and four bone
        // fragments.
        Assert.Equal("piece_workbench", collar.m_craftingStation.gameObject.name);
        Assert.Equal(new[] { "LeatherScraps:4", "BoneFragments:4" }, collar.m_resources.Select(r => r.m_resItem.gameObject.name + ":" + r.m_amount));

        // Beds for all five kinds are hammer pieces with a build cost.
        PieceTable hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
        foreach (string species in new[] { "Boar", "Wolf", "Lox", "Asksvin", "Moose" })
        {
            GameObject bed = ZNetScene.instance.GetPrefab("bondedcompanion_bed_" + species.ToLowerInvariant());
            Assert.Contains(bed, hammer.m_pieces);
            Assert.NotEmpty(bed.GetComponent<Piece>().m_resources);
            // The CompanionBed component is found by type name, and its public Species field holds
            // the kind with the game's casing.
            MonoBehaviour home = bed.GetComponentsInChildren<MonoBehaviour>(true).Single(c => c.GetType().Name == "CompanionBed");
            Assert.Equal(species, home.GetType().GetField("Species").GetValue(home));
        }
    }

    [Fact]
    public void AnEntryWhoseSourceIsMissingIsSkippedWithItsLogLine()
    {
        // The game boots without a world, so prefabs can be removed before the plugin registers
        // its entries.
        Play.Boot();
        // The game without the lox saddle and the blue jute carpet.
        foreach (string name in new[] { "SaddleLox", "jute_carpet_blue" })
        {
            // Each name is removed from both the scene's prefabs and the item prefabs.
            GameHost.AllPrefabs.RemoveAll(p => p.name == name);
            GameHost.ItemPrefabs.RemoveAll(p => p.name == name);
        }
        GameHost.StartWorld();
        // Each entry whose source was removed is skipped with a log line naming that source, and
        // the other entries are still made.
        Assert.Contains(Play.Log, l => l.EndsWith("Couldn't make bondedcompanion_charm_saddlebags: there's no SaddleLox to copy."));
        Assert.Contains(Play.Log, l => l.EndsWith("Couldn't make the Wolf bed: there's no jute_carpet_blue to copy."));
        Assert.Null(ObjectDB.instance.GetItemPrefab("bondedcompanion_charm_saddlebags"));
        Assert.Null(ZNetScene.instance.GetPrefab("bondedcompanion_bed_wolf"));
        Assert.NotNull(ObjectDB.instance.GetItemPrefab("bondedcompanion_charm_bond"));
        Assert.NotNull(ZNetScene.instance.GetPrefab("bondedcompanion_bed_boar"));
    }

    [Fact]
    public void UsingGearOnTheCompanionPutsItOnAndHandsBackTheOld()
    {
        Player player = Play.World();
        Character pet = Play.Companion();
        // Putting gear on shows the gear-on message and fills the collar slot with the item's
        // prefab name.
        string shown = Use(player, pet, "bondedcompanion_collar_hunter");
        Assert.Contains(Play.Text("$bondedcompanion_gear_on", pet.GetHoverName(), Play.Text("$item_bondedcompanion_collar_hunter")), shown);
        Assert.Equal("bondedcompanion_collar_hunter", Zdo(pet).GetString(Key("bondedcompanion_gear_collar")));
        Assert.Equal(0, Count(player, "bondedcompanion_collar_hunter"));

        // A second collar replaces the first, and the hunter collar comes back to the inventory.
        Use(player, pet, "bondedcompanion_collar_scout");
        Assert.Equal("bondedcompanion_collar_scout", Zdo(pet).GetString(Key("bondedcompanion_gear_collar")));
        Assert.Equal(1, Count(player, "bondedcompanion_collar_hunter"));
    }

    [Fact]
    public void HitsAreLoweredByBardingAndResistanceCharm()
    {
        Player player = Play.World();
        Character pet = Play.Companion();
        Use(player, pet, "bondedcompanion_barding_bronze");
        Use(player, pet, "bondedcompanion_charm_ember");
        // Blunt 10 less 20% and fire 10 less 40%, then the barding's armour 14 of the 14 left: 14²/(4·14) = 3.5.
        Assert.Equal(3.5f, Hit(player, pet, new HitData.DamageTypes { m_blunt = 10f, m_fire = 10f }), 3);
    }

    [Fact]
    public void AWornTrinketBurstsWhenHitsFillItsAdrenaline()
    {
        Player player = Play.World();
        Character pet = Play.Companion();
        Use(player, pet, "TrinketBronzeHealth");
        int before = GameHost.Shown.Count;
        // 4 adrenaline a hit; the trinket is full at 30.
        for (int i = 0; i < 8; i++) Hit(player, pet, new HitData.DamageTypes { m_blunt = 0.1f });
        Assert.Contains(Play.Text("$bondedcompanion_charm_burst", pet.GetHoverName(), Play.Text("$item_trinketbronzehealth")), GameHost.Shown.Skip(before));
        // The burst applies the game trinket's own status effect and empties the counter.
        Assert.NotNull(pet.GetSEMan().GetStatusEffect("SE_TrinketBronzeHealth".GetStableHashCode()));
        Assert.Equal(0f, Zdo(pet).GetFloat(Key("bondedcompanion_adrenaline")));
    }

    [Fact]
    public void StrengthAndBondCharmsRaiseHealthDamageAndBondExperience()
    {
        Player player = Play.World();
        Character pet = Play.Companion();
        // The stay order, and the second of game time after it, come before the health is read.
        Play.Say("companion stay", 1.1f);
        float health = pet.GetMaxHealth();
        Use(player, pet, "bondedcompanion_charm_strength");
        GameHost.Run(1.1f);
        // After a care tick the strength charm gives ten percent more maximum health.
        Assert.Equal(health * 1.1f, pet.GetMaxHealth(), 2);
        var hit = new HitData { m_damage = new HitData.DamageTypes { m_slash = 10f } };
        // Its status effect also raises attacks by ten percent, so 10 slash becomes 11.
        pet.GetSEMan().ModifyAttack(Skills.SkillType.None, ref hit);
        Assert.Equal(11f, hit.GetTotalDamage(), 3);

        Use(player, pet, "bondedcompanion_charm_bond");
        Character wild = GameHost.Spawn("Wolf")[0].GetComponent<Character>();
        float xp = Zdo(pet).GetFloat(Key("bondedcompanion_bond_xp"));
        // A kill gives 2% of the creature's maximum health, at least 1. A creature with 100 health
        // gives 2, and the bond charm makes that 2.5.
        float gain = Mathf.Max(1f, wild.GetMaxHealth() * 0.02f);
        Hit(player, wild, new HitData.DamageTypes { m_damage = 10000f });
        // A short run lets the kill be counted before the experience is read.
        GameHost.Run(0.1f);
        Assert.Equal(xp + gain * 1.25f, Zdo(pet).GetFloat(Key("bondedcompanion_bond_xp")), 3);
    }

    [Fact]
    public void ALitHelmetWornAsTrinketShowsItsLightUntilTakenOff()
    {
        Player player = Play.World();
        Character pet = Play.Companion();
        // A lit helmet goes in the trinket slot, and after a care tick it shows as a child
        // carrying a Light.
        Use(player, pet, "HelmetDverger");
        GameHost.Run(1.1f);
        Transform light = pet.transform.Find("BondedCompanion_Trinket");
        Assert.NotNull(light);
        Assert.NotNull(light.GetComponentInChildren<Light>(true));
        // Taken off on the pet screen, it goes back to the player.
        Play.Say("companion screen");
        TakeOff(2);
        GameHost.Run(1.1f);
        Assert.Null(pet.transform.Find("BondedCompanion_Trinket"));
        Assert.Equal(1, Count(player, "HelmetDverger"));
    }

    [Fact]
    public void TooltipSaysWhoWearsTheItem()
    {
        Play.World();
        // Reads the localized tooltip of the prefab's item at quality 1.
        string Tip(string prefab) => Play.Text(ItemDrop.ItemData.GetTooltip(ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData, 1, false, 0f));
        // Mod gear names companions, a lit helmet names you and companions, and a helmet without a
        // light gets no wearer line.
        Assert.EndsWith("\n\nWorn by: <color=orange>companions</color>", Tip("bondedcompanion_collar_hunter"));
        Assert.EndsWith("\n\nWorn by: <color=orange>you and companions</color>", Tip("HelmetDverger"));
        Assert.DoesNotContain("Worn by", Tip("HelmetLeather"));
    }

    [Fact]
    public void EachKindOfItemGoesInItsSlotAndOthersAreRefused()
    {
        Player player = Play.World();
        Character pet = Play.Companion();
        // Game trinkets go in the charm slot, and the lit helmet goes in the trinket slot.
        foreach ((string prefab, string slot) in new[]
                 {
                     ("bondedcompanion_collar_forager", "collar"), ("bondedcompanion_barding_iron", "armour"), ("bondedcompanion_charm_frost", "charm"),
                     ("bondedcompanion_charm_saddlebags", "charm"), ("TrinketIronStamina", "charm"), ("HelmetDverger", "trinket")
                 })
        {
            Use(player, pet, prefab);
            Assert.Equal(prefab, Zdo(pet).GetString(Key("bondedcompanion_gear_" + slot)));
        }
        // A helmet without a light and a plain material are not gear: the game is left to answer.
        foreach (string prefab in new[] { "HelmetLeather", "Wood" })
        {
            // UseItem returns false for these, and the item stays in the inventory.
            Assert.False(pet.GetComponent<Tameable>().UseItem(player, Item(player, prefab)));
            Assert.Equal(1, Count(player, prefab));
        }
    }

    /// <summary>The game's armour rule on a hit's total.</summary>
    static float Armoured(float damage, float armour) => armour < damage / 2f ? damage - armour : damage * Mathf.Clamp01(damage / (4f * armour));

    [Fact]
    public void ResistancesAndArmourAddUpByGearAndQuality()
    {
        Player player = Play.World();
        Character pet = Play.Companion();
        // Its care sets up its full health first.
        GameHost.Run(1.1f);
        pet.SetHealth(pet.GetMaxHealth());
        var mixed = new HitData.DamageTypes { m_blunt = 10f, m_slash = 10f, m_frost = 10f };
        // With no gear, each 10-point damage type lands in full, 30 in all.
        Assert.Equal(30f, Hit(player, pet, mixed), 3);
        // Gold barding resists blunt and frost by 35% and has armour 62.
        Use(player, pet, "bondedcompanion_barding_gold");
        // Blunt and frost drop to 6.5 each, so 23 in all. Armour 62 is over half of 23, so
        // 23²/(4·62), about 2.13, gets through.
        Assert.Equal(Armoured(23f, 62f), Hit(player, pet, mixed), 3);
        // Bronze barding at quality 3: blunt 20% + 2 × 10%, armour 14 + 2 × 2.
        Use(player, pet, "bondedcompanion_barding_bronze", 3);
        // The bronze barding replaces the gold. Blunt 10 less 40% is 6, so 26 in all against
        // armour 18, and 26²/72, about 9.39, gets through.
        Assert.Equal(Armoured(26f, 18f), Hit(player, pet, mixed), 3);
        // A frost charm takes 40% off frost on top of the barding; a strength charm resists nothing.
        Use(player, pet, "bondedcompanion_charm_frost");
        // Frost 10 less 40% is 6, so 22 in all, and 22²/72, about 6.72, gets through.
        Assert.Equal(Armoured(22f, 18f), Hit(player, pet, mixed), 3);
        Use(player, pet, "bondedcompanion_charm_strength");
        // The strength charm takes the frost charm's place in the charm slot, so frost is back to
        // 10 and the hit back to 26.
        Assert.Equal(Armoured(26f, 18f), Hit(player, pet, mixed), 3);
    }

    [Fact]
    public void AdrenalineGrowsOnlyFromRealHitsOnAGameTrinketAndABurstRestarts()
    {
        Player player = Play.World();
        Character pet = Play.Companion();
        float Adrenaline() => Zdo(pet).GetFloat(Key("bondedcompanion_adrenaline"));
        Use(player, pet, "TrinketBronzeHealth");
        // No attacker, or no damage: nothing.
        pet.Damage(new HitData { m_damage = new HitData.DamageTypes { m_blunt = 1f } });
        Hit(player, pet, new HitData.DamageTypes());
        Assert.Equal(0f, Adrenaline());
        // Adrenaline the game gives the creature counts too, at 4 per point.
        pet.AddAdrenaline(2f);
        Assert.Equal(8f, Adrenaline());
        // Six more points make 8 + 24 = 32, past 30, so it bursts and empties.
        pet.AddAdrenaline(6f);
        Assert.Equal(0f, Adrenaline());
        StatusEffect burst = pet.GetSEMan().GetStatusEffect("SE_TrinketBronzeHealth".GetStableHashCode());
        GameHost.Run(0.5f);
        // Half a second later the burst's effect is running.
        Assert.True(burst.m_time > 0f);
        // Another burst restarts the running effect rather than adding a second one.
        pet.AddAdrenaline(10f);
        Assert.Equal(1, pet.GetSEMan().GetStatusEffects().Count(e => e.name == burst.name));
        Assert.Equal(0f, burst.m_time);
        // The mod's own charms have no adrenaline.
        Use(player, pet, "bondedcompanion_charm_ember");
        Hit(player, pet, new HitData.DamageTypes { m_blunt = 1f });
        Assert.Equal(0f, Adrenaline());
    }

    [Fact]
    public void ASwapThatWouldDropAPouchRowHoldingItemsIsRefused()
    {
        Player player = Play.World();
        Character pet = Play.Companion();
        // A hauler collar gives a boar's one-row pouch a second row; something is put in it.
        Use(player, pet, "bondedcompanion_collar_hauler");
        GameHost.Run(1.1f);
        Container pouch = pet.transform.Find("BondedCompanion_Pouch").GetComponent<Container>();
        ItemDrop.ItemData wood = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>().m_itemData.Clone();
        // The wood goes at column 0 of row 1, the second row that only the hauler collar gives.
        Assert.True(pouch.GetInventory().AddItem(wood, 1, 0, 1));
        // A scout collar would drop that row, so the swap is refused: the hauler stays on and the
        // scout stays in the inventory.
        string shown = Use(player, pet, "bondedcompanion_collar_scout");
        Assert.Contains(Play.Text("$bondedcompanion_pouch_row_full"), shown);
        Assert.Equal("bondedcompanion_collar_hauler", Zdo(pet).GetString(Key("bondedcompanion_gear_collar")));
        Assert.Equal(1, Count(player, "bondedcompanion_collar_scout"));
    }

    [Fact]
    public void ReleasingGivesTheGearBackAndDeathDropsIt()
    {
        // Permanent death is set to always, so the companion that dies below is destroyed rather
        // than kept.
        Player player = Play.World("[Injury]\nPermanent Death = Always\n");
        Character pet = Play.Companion();
        Use(player, pet, "bondedcompanion_barding_leather");
        // The two release commands confirm and then release, so the barding slot is emptied and
        // the barding is returned.
        Play.Say("companion release");
        Play.Say("companion release");
        Assert.Equal("", Zdo(pet).GetString(Key("bondedcompanion_gear_armour")));
        Assert.Equal(1, Count(player, "bondedcompanion_barding_leather"));

        // Devcommands are on already: a second companion is tamed and bonded the same way.
        Character other = GameHost.Spawn("Wolf")[0].GetComponent<Character>();
        Play.Say("tame");
        // Looked at, the tamed wolf is bonded the same way as in the companion tests.
        GameHost.LookAt(other.transform.position + Vector3.up * 0.5f);
        Play.Say("companion bond");
        Use(player, other, "bondedcompanion_collar_hunter");
        // A hit of 100000 kills the wolf. After a short run it is destroyed, and its collar lies
        // on the ground as a dropped item.
        Hit(player, other, new HitData.DamageTypes { m_damage = 100000f });
        GameHost.Run(0.1f);
        Assert.False(other);
        Assert.Contains(ItemDrop.s_instances, d => d && d.m_itemData.m_dropPrefab.name == "bondedcompanion_collar_hunter");
    }

    [Fact]
    public void GearTravelsInTheCompanionRecord()
    {
        Player player = Play.World();
        Character pet = Play.Companion();
        Use(player, pet, "bondedcompanion_barding_iron", 3);
        Use(player, pet, "HelmetDverger");
        // The helmet's brightness is stored on the ZDO under the helmet's own key, and the test
        // checks that it travels along.
        Zdo(pet).Set(Key("dvergrheadlamp_brightness"), 2);
        // The companion leaves at logout and comes back from the player's record.
        GameHost.Logout();
        GameHost.StartWorld();
        // The companion comes back a few seconds after the player arrives.
        GameHost.Run(3.5f);
        // The companion is picked out as the only creature with armour worn.
        ZDO back = Character.GetAllCharacters().Select(c => c.m_nview.GetZDO()).Single(z => z.GetString(Key("bondedcompanion_gear_armour")) != "");
        Assert.Equal("bondedcompanion_barding_iron", back.GetString(Key("bondedcompanion_gear_armour")));
        Assert.Equal(3, back.GetInt(Key("bondedcompanion_gear_armour_quality")));
        Assert.Equal("HelmetDverger", back.GetString(Key("bondedcompanion_gear_trinket")));
        Assert.Equal(2, back.GetInt(Key("dvergrheadlamp_brightness")));
        // An empty slot comes back empty.
        Assert.Equal("", back.GetString(Key("bondedcompanion_gear_collar")));
    }
}
