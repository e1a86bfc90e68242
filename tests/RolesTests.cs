/* Roles (issue 8): the role status effects, the hunter, healer, forager and scout perks of a following pet, the
 * pouch, and the jobs of pets at home; then the rules they rest on (ranges scaled by bond level, pouch rows, the
 * healer's share, the hauler's chest choice). */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace BondedCompanion.Tests;

public class RolesTests
{
    /// <summary>A bonded Boar wearing the role's collar (used on it, as the game does), at the given bond level.</summary>
    private static Character Pet(Player player, string collar, int bond = 1)
    {
        Character pet = Play.Companion();
        Wear(player, pet, "bondedcompanion_collar_" + collar);
        Play.Say("companion_bond " + bond);
        return pet;
    }

    private static void Wear(Player player, Character pet, string prefab)
    {
        ItemDrop.ItemData item = player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(prefab), 1);
        Assert.True(pet.GetComponent<Tameable>().UseItem(player, item));
    }

    /// <summary>A wild creature spawned after the taming, put at the given spot.</summary>
    private static Character Wild(string prefab, Vector3 at)
    {
        Character wild = GameHost.Spawn(prefab)[0].GetComponent<Character>();
        wild.transform.position = at;
        return wild;
    }

    private static bool Has(Player player, string effect) => player.GetSEMan().GetStatusEffect(effect.GetStableHashCode()) != null;

    private static Inventory PouchOf(Character pet) => pet.transform.Find("BondedCompanion_Pouch").GetComponent<Container>().GetInventory();

    private static int Shown(string text) => GameHost.Shown.Count(line => line.Contains(text));

    // Job 1: the collar's role effect (scout speed, hauler carry weight) while the pet is near; gone out of range.
    [Fact]
    public void RoleEffectFollowsCollarAndRange()
    {
        Player player = Play.World();
        Character pet = Pet(player, "scout");
        GameHost.Run(1.1f);
        Assert.True(Has(player, "BondedCompanion_Scouted"));
        Assert.Equal(1.05f, player.GetJogSpeedFactor(), 3);

        Wear(player, pet, "bondedcompanion_collar_hauler");
        GameHost.Run(1.1f);
        Assert.False(Has(player, "BondedCompanion_Scouted"));
        float carry = 300f;
        player.GetSEMan().ModifyMaxCarryWeight(300f, ref carry);
        Assert.Equal(325f, carry);

        Play.Say("companion stay");
        player.transform.position = new Vector3(0f, 0f, 40f);
        GameHost.Run(1.1f);
        Assert.False(Has(player, "BondedCompanion_Hauling"));
    }

    // Job 2: a hunter's hit on a wild creature is 10% stronger at bond 1; its kill's loot lands in front of its owner.
    [Fact]
    public void HunterHitsHarderAndBringsLootToOwner()
    {
        Player player = Play.World();
        Character pet = Pet(player, "hunter");
        Character prey = Wild("Boar", new Vector3(8f, 0f, 8f));
        float before = prey.GetHealth();
        HitData hit = new HitData(2f);
        hit.SetAttacker(pet);
        prey.Damage(hit);
        Assert.Equal(before - 2.2f, prey.GetHealth(), 3);

        HitData kill = new HitData(1000f);
        kill.SetAttacker(pet);
        prey.Damage(kill);
        GameHost.Run(8.5f);
        Vector3 spot = player.transform.position + player.transform.forward + Vector3.up;
        Assert.Contains(ItemDrop.s_instances, drop => Vector3.Distance(drop.transform.position, spot) < 1.5f);
    }

    // Job 3: a healer takes 10% of a hit on its owner and heals them 1 health a second.
    [Fact]
    public void HealerTakesShareAndHealsOwner()
    {
        Player player = Play.World();
        Character pet = Pet(player, "guardian");
        // What bit the player is fought; once it has gone for no one for 20 s it is no threat, and the healer lets go.
        Character lox = Wild("Lox", player.transform.position + new Vector3(4f, 0f, 0f));
        lox.GetComponent<MonsterAI>().enabled = false;
        HitData hit = new HitData(1f);
        hit.SetAttacker(lox);
        player.Damage(hit);
        GameHost.Run(1f);
        Assert.Same(lox, pet.GetComponent<MonsterAI>().GetTargetCreature());
        GameHost.Run(20f);
        Assert.Null(pet.GetComponent<MonsterAI>().GetTargetCreature());

        Character wild = Wild("Boar", new Vector3(30f, 0f, 30f));
        float mine = player.GetHealth(), its = pet.GetHealth();
        hit = new HitData(40f);
        hit.SetAttacker(wild);
        player.Damage(hit);
        Assert.Equal(mine - 36f, player.GetHealth(), 3);
        Assert.True(pet.GetHealth() < its);

        float hurt = player.GetHealth();
        GameHost.Run(2.1f);
        Assert.True(player.GetHealth() >= hurt + 2f);
    }

    // Job 4: one more of what the player picks near a forager; it gathers plants into its pouch, and says once when full.
    [Fact]
    public void ForagerFindsMoreAndGathersIntoPouch()
    {
        Player player = Play.World("[Roles]\nForager Bonus Chance At Level 1 = 100\n");
        Character pet = Pet(player, "forager");
        Pickable mushroom = GameHost.Spawn("Pickable_Mushroom")[0].GetComponent<Pickable>();
        mushroom.Interact(player, false, false);
        Assert.Equal(2, ItemDrop.s_instances.Count(d => d.m_itemData.m_shared.m_name == "$item_mushroom"));
        Assert.Equal(1, Shown("Boar found you one more."));

        GameHost.Spawn("Pickable_Dandelion")[0].transform.position = pet.transform.position + new Vector3(4f, 0f, 0f);
        GameHost.Run(3f);
        Assert.Equal(1, PouchOf(pet).CountItems("$item_dandelion"));

        GameObject wood = ObjectDB.instance.GetItemPrefab("Wood");
        for (int i = 0; i < 4; i++) PouchOf(pet).AddItem(wood, wood.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize);
        GameHost.Spawn("Pickable_Flax_Wild")[0].transform.position = pet.transform.position + new Vector3(4f, 0f, 0f);
        GameHost.Run(3f);
        Assert.Equal(1, Shown("Boar's pouch is full."));

        // Room for one flax but not the plant's two: it is left alone and the pouch is said to be full.
        PouchOf(pet).RemoveItem("$item_wood", wood.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize);
        GameObject flax = ObjectDB.instance.GetItemPrefab("Flax");
        PouchOf(pet).AddItem(flax, flax.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize - 1);
        GameHost.Run(3f);
        Assert.Equal(2, Shown("Boar's pouch is full."));
    }

    // Job 5: a scout pins wild creatures (dots, trophies from bond 5) and warns of a new creature after its owner.
    [Fact]
    public void ScoutPinsCreaturesAndWarns()
    {
        Player player = Play.World();
        Pet(player, "scout");
        Wild("Boar", new Vector3(10f, 0f, 10f));
        GameHost.Run(0.6f);
        Minimap.PinData pin = Minimap.instance.m_pins.Single();
        Assert.False(pin.m_doubleSize);

        Play.Say("companion_bond 5");
        GameHost.Run(0.5f);
        Assert.True(pin.m_doubleSize);
        Assert.Equal(ObjectDB.instance.GetItemPrefab("TrophyBoar").GetComponent<ItemDrop>().m_itemData.GetIcon(), pin.m_icon);

        Play.Say("companion stay");
        player.transform.position = new Vector3(0f, 0f, -12f);
        Wild("Wolf", new Vector3(0f, 0f, -25f));
        GameHost.Run(3f);
        Assert.Equal(1, Shown("Boar warns you: something is coming for you!"));
    }

    // Job 6: the pouch opens from the pet screen, stays open within 12 m, travels in the record, is handed back on release.
    [Fact]
    public void PouchOpensFromScreenTravelsAndIsHandedBack()
    {
        Player player = Play.World();
        Character pet = Pet(player, "hauler");
        GameHost.Run(1.1f);
        PouchOf(pet).AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 7);
        Play.Say("companion screen");
        Button button = Jotunn.Managers.GUIManager.CustomGUIFront.GetComponentsInChildren<Button>().Single(b => b.GetComponentInChildren<Text>()?.text.StartsWith("Pouch") == true);
        button.onClick.Invoke();
        Assert.Equal(PouchOf(pet), InventoryGui.instance.m_currentContainer.GetInventory());
        Play.Say("companion stay");
        player.transform.position = pet.transform.position + new Vector3(10f, 0f, 0f);
        GameHost.Run(0.2f);
        Assert.NotNull(InventoryGui.instance.m_currentContainer);
        player.transform.position = pet.transform.position + new Vector3(13f, 0f, 0f);
        GameHost.Run(0.2f);
        Assert.Null(InventoryGui.instance.m_currentContainer);

        GameHost.Logout();
        player = GameHost.StartWorld();
        GameHost.Run(4.6f);
        // Moved in through the live pouch after it came back from the record.
        PouchOf(Character.GetAllCharacters().Single(c => c.IsTamed())).AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 3);
        GameHost.Run(0.2f);
        Play.Say("companion release");
        Play.Say("companion release");
        Assert.Equal(10, player.GetInventory().CountItems("$item_wood"));
    }

    /// <summary>A pet of the role sent home to a claimed Boar bed 6 m ahead (its home).</summary>
    private static Character AtHome(Player player, string collar, System.Action<Character> before = null)
    {
        GameHost.Run(3f);
        Character pet = Pet(player, collar);
        GameHost.Run(1.1f);
        before?.Invoke(pet);
        GameObject bed = GameHost.Spawn("bondedcompanion_bed_boar")[0];
        bed.transform.position = new Vector3(0f, 0f, 6f);
        bed.GetComponent<Interactable>().Interact(player, false, false);
        Assert.Contains("Boar stays at home now.", Play.Say("companion release"));
        return pet;
    }

    private static Inventory Chest(Vector3 at, long privateTo = 0L)
    {
        GameObject chest = GameHost.Spawn("piece_chest_wood")[0];
        chest.transform.position = at;
        if (privateTo != 0L)
        {
            chest.GetComponent<Piece>().SetCreator(privateTo);
            chest.GetComponent<Container>().m_privacy = Container.PrivacySetting.Private;
        }
        Inventory inventory = chest.GetComponent<Container>().GetInventory();
        inventory.AddItem(ObjectDB.instance.GetItemPrefab("Stone"), 1);
        return inventory;
    }

    // Job 7, hunter: culls prey near home by day and fetches its kill's loot into its pouch.
    [Fact]
    public void HomeHunterCullsPreyAndFetchesLoot()
    {
        Player player = Play.World();
        Character pet = AtHome(player, "hunter");
        Character prey = Wild("Boar", new Vector3(6f, 0f, 10f));
        GameHost.Run(1.5f);
        Assert.Equal(prey, pet.GetComponent<BaseAI>().GetTargetCreature());

        HitData kill = new HitData(1000f);
        kill.SetAttacker(pet);
        prey.Damage(kill);
        GameHost.Run(10f);
        Assert.True(PouchOf(pet).CountItems("$item_rawmeat") > 0);
    }

    // Job 7, forager: gathers around home.
    [Fact]
    public void HomeForagerGathersAroundHome()
    {
        Player player = Play.World();
        Character pet = AtHome(player, "forager");
        GameHost.Spawn("Pickable_Dandelion")[0].transform.position = new Vector3(5f, 0f, 10f);
        GameHost.Run(3f);
        Assert.Equal(1, PouchOf(pet).CountItems("$item_dandelion"));
    }

    // Job 7, healer: heals the pets at home and shortens their injuries by a second a tick.
    [Fact]
    public void HomeHealerHealsPetsAtHome()
    {
        Player player = Play.World();
        Character pet = AtHome(player, "guardian");
        pet.transform.position = new Vector3(0f, 0f, 6f); // at its post, out of the way of the next spawn
        Play.Say("devcommands"); // off, so that Companion turns it on again
        Character other = Play.Companion();
        Assert.Contains("Boar stays at home now.", Play.Say("companion release"));
        ZDO injured = other.GetComponent<ZNetView>().GetZDO();
        long until = System.DateTime.MaxValue.Ticks / 2;
        injured.Set("bondedcompanion_injured_until", until);
        pet.SetHealth(pet.GetMaxHealth() - 5f);
        GameHost.Run(2.1f);
        Assert.True(pet.GetHealth() >= pet.GetMaxHealth() - 3.5f);
        Assert.True(injured.GetLong("bondedcompanion_injured_until") <= until - 20000000L);
    }

    // Job 7, scout: keeps lookout and pins what it sees.
    [Fact]
    public void HomeScoutKeepsLookout()
    {
        Player player = Play.World();
        AtHome(player, "scout");
        Character wolf = Wild("Wolf", new Vector3(20f, 0f, 30f));
        GameHost.Run(1.1f);
        Assert.Equal(1, Shown("Boar spots enemies near your home!"));
        Assert.Contains(Minimap.instance.m_pins, pin => Vector3.Distance(pin.m_pos, wolf.transform.position) < 0.1f);
    }

    // Job 7, hauler: moves the pouches of the pets at home into the chests there that the player may open.
    [Fact]
    public void HomeHaulerStoresPouchInChests()
    {
        Player player = Play.World();
        Inventory first = Chest(new Vector3(3f, 0f, 6f));
        first.RemoveAll();
        Inventory theirs = Chest(new Vector3(0f, 0f, 9f), privateTo: 42L);
        Inventory holding = Chest(new Vector3(-3f, 0f, 6f));
        Character pet = AtHome(player, "hauler", pet =>
        {
            PouchOf(pet).AddItem(ObjectDB.instance.GetItemPrefab("Stone"), 7);
            PouchOf(pet).AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 3);
        });
        GameHost.Run(1.5f);
        Assert.Equal(1, Shown("Boar put 10 items away in the chests."));
        Assert.Equal(0, PouchOf(pet).NrOfItems());
        // Chest choice: the chest already holding stone takes the stone, the wood goes to one with room, and
        // another player's private chest is left alone.
        Assert.Equal(8, holding.CountItems("$item_stone"));
        Assert.Equal(3, first.CountItems("$item_wood") + holding.CountItems("$item_wood"));
        Assert.Equal(0, first.CountItems("$item_stone"));
        Assert.Equal(1, theirs.NrOfItems());
    }

    // Job 6: a pet that dies for good drops its pouch.
    [Fact]
    public void PouchSpillsWhenThePetDies()
    {
        Player player = Play.World("[Injury]\nPermanent Death = Always\n");
        Character pet = Pet(player, "hauler");
        GameHost.Run(1.1f);
        PouchOf(pet).AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 7);
        HitData kill = new HitData(100000f);
        kill.SetAttacker(player);
        pet.Damage(kill);
        GameHost.Run(0.2f);
        Assert.Contains(ItemDrop.s_instances, drop => drop.m_itemData.m_shared.m_name == "$item_wood" && drop.m_itemData.m_stack == 7);
    }

    // Rule: role and home ranges grow a step per bond level above 1, up to the cap.
    [Theory]
    [InlineData(0, 20f)]
    [InlineData(1, 20f)]
    [InlineData(5, 28.8f)]
    [InlineData(60, 100f)]
    public void BondScaledGrowsPerLevelUpToItsCap(int level, float value)
    {
        var config = new BepInEx.Configuration.ConfigFile(System.IO.Path.GetTempFileName(), true);
        Assert.Equal(value, new Roles.BondScaled(config, "Roles", "Home Job Range", "", 20f, 2.2f, 100f).At(level), 3);
    }

    // Rule: pouch rows by species and bond level, plus a row each for a hauler collar and saddlebags.
    [Fact]
    public void PouchRowsGrowWithSpeciesBondAndGear()
    {
        Roles.Pouch.BindConfig(new BepInEx.Configuration.ConfigFile(System.IO.Path.GetTempFileName(), true));
        Assert.Equal(1, Roles.Pouch.Rows("Boar", 1));
        Assert.Equal(3, Roles.Pouch.Rows("Lox", 3));
        Assert.Equal(2, Roles.Pouch.Rows("Boar", 4));
        Assert.Equal(1, Roles.Pouch.Rows("Deer", 0));
        Assert.Equal(12, Roles.Pouch.Rows("Moose", 99));

        Player player = Play.World();
        Character pet = Pet(player, "hunter");
        GameHost.Run(1.1f);
        Assert.Equal(1, PouchOf(pet).GetHeight());
        Wear(player, pet, "bondedcompanion_collar_hauler");
        Wear(player, pet, "bondedcompanion_charm_saddlebags");
        GameHost.Run(1.1f);
        Assert.Equal(3, PouchOf(pet).GetHeight());
        Play.Say("companion_bond 4", 1.1f);
        Assert.Equal(4, PouchOf(pet).GetHeight());
        Assert.Equal(1, Shown("Boar's pouch now has 20 slots."));
    }

    // Rule: the healer takes no share under one point, below 30% health, or out of its range.
    [Fact]
    public void HealerShareNeedsAPointHealthAndRange()
    {
        Player player = Play.World();
        Character pet = Pet(player, "guardian");
        Character wild = Wild("Boar", new Vector3(30f, 0f, 30f));
        void Hit(float damage)
        {
            float before = player.GetHealth();
            HitData hit = new HitData(damage);
            hit.SetAttacker(wild);
            player.Damage(hit);
            Assert.Equal(before - damage, player.GetHealth(), 3);
            player.SetHealth(player.GetMaxHealth());
        }
        Hit(5f);
        pet.SetHealth(pet.GetMaxHealth() * 0.25f);
        Hit(20f);
        pet.SetHealth(pet.GetMaxHealth());
        Play.Say("companion stay");
        player.transform.position = pet.transform.position + new Vector3(0f, 0f, 12f);
        Hit(20f);
    }
}
