/* Taming and babies (issue 6): taming speed by the animal's state, the taming bars above animals being tamed, hungry
 * skittish animals walking to dropped food, and a companion's young tagged for its owner, growing up and bonded at
 * home; with the rules they rest on (states and speed factors with their bar notes, tag handing from egg to young). */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace BondedCompanion.Tests;

public class TamingTests
{
    static readonly int TimeLeft = "TameTimeLeft".GetStableHashCode();
    static readonly int LastFed = "TameLastFeeding".GetStableHashCode();
    static readonly int BornTo = "bondedcompanion_born_to".GetStableHashCode();

    static ZDO Zdo(Component c) => c.GetComponent<ZNetView>().GetZDO();
    static float Left(Tameable t) => Zdo(t).GetFloat(TimeLeft, t.m_tamingTime);

    /// <summary>A wild animal spawned before the player, who then steps back 33 m (seen from there, not alarming), and
    /// fed once as eating would.</summary>
    static Tameable WildFed(string species = "Boar")
    {
        var tameable = GameHost.Spawn(species)[0].GetComponent<Tameable>();
        Player.m_localPlayer.transform.position = new Vector3(0f, 0f, -33f);
        tameable.OnConsumedItem(null);
        return tameable;
    }

    static void Starve(Tameable t) => Zdo(t).Set(LastFed, ZNet.instance.GetTime().Ticks - TimeSpan.FromSeconds(t.m_fedDuration + 60f).Ticks);

    static List<GameObject> Bars() => EnemyHud.instance.m_hudRoot.GetComponentsInChildren<Transform>(true)
        .Where(c => c.name == "BondedCompanion_TamingBar").Select(c => c.gameObject).ToList();

    static string Label(GameObject bar) => bar.transform.Find("Name").GetComponent<TMPro.TextMeshProUGUI>().text;

    [Fact]
    public void HungryAnimalTamesOnUntilItsTimeRunsOut()
    {
        Play.World();
        Tameable boar = WildFed();
        Starve(boar);
        GameHost.Run(3.5f);
        // The game's taming stops while hungry; at the default Hungry Speed it goes on at half pace.
        Assert.Equal(1800f - 1.5f, Left(boar));

        Zdo(boar).Set(TimeLeft, 1f);
        GameHost.Run(3f);
        Assert.True(boar.IsTamed());
    }

    [Fact]
    public void BarShowsTamenessAndGoesOutOfRangeOrWhenTamed()
    {
        Play.World();
        Tameable boar = WildFed();
        Zdo(boar).Set(TimeLeft, 900f);
        GameHost.Run(0.6f);
        Assert.Equal(Play.Text("$bondedcompanion_taming") + " 50%", Label(Assert.Single(Bars())));

        Player.m_localPlayer.transform.position = new Vector3(0f, 0f, -50f);
        GameHost.Run(0.1f);
        Assert.Empty(Bars());

        Player.m_localPlayer.transform.position = new Vector3(0f, 0f, -33f);
        GameHost.Run(0.6f);
        Assert.Single(Bars());
        Zdo(boar).Set(TimeLeft, 1f);
        GameHost.Run(2f);
        Assert.True(boar.IsTamed());
        Assert.Empty(Bars());
    }

    [Fact]
    public void HungrySkittishAnimalWalksToDroppedFoodInsteadOfFleeing()
    {
        Play.World();
        MonsterAI lox = GameHost.Spawn("Lox")[0].GetComponent<MonsterAI>();
        // Seen from 28 m, beyond where a lox runs from the player, it finds the barley dropped near it...
        Player.m_localPlayer.transform.position = new Vector3(0f, 0f, -26f);
        GameObject food = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Barley"), new Vector3(0f, 0f, -2.5f), Quaternion.identity);
        for (int i = 0; i < 150 && lox.m_consumeTarget == null; i++) GameHost.Run(0.02f);
        // ...and walks on to it and eats as the player comes within 15 m, where it would run away.
        Player.m_localPlayer.transform.position = new Vector3(0f, 0f, -13f);
        GameHost.Run(2f);
        Assert.True(food == null);
    }

    [Fact]
    public void CompanionsPiggyIsTaggedGrowsUpAndIsBondedAtHome()
    {
        Player player = Play.World();
        Character mother = Play.Companion("Boar");
        Zdo(mother).Set(ZDOVars.s_pregnant, ZNet.instance.GetTime().Ticks - TimeSpan.FromSeconds(120).Ticks);
        mother.GetComponent<Procreation>().Procreate();

        Character piggy = Character.GetAllCharacters().Single(c => c.name.StartsWith("Boar_piggy"));
        Assert.Equal(player.GetPlayerID(), Zdo(piggy).GetLong(BornTo));
        Assert.Equal("Piggy\n" + Play.Text("$bondedcompanion_growing", "0") + "\n<color=#a0e0ff>" + Play.Text("$bondedcompanion_born_to_you") + "</color>",
            piggy.GetHoverText());

        // Old enough: the game's Growup turns it into a grown boar, which keeps the tag and is bonded at home.
        ZNet.instance.m_netTime += 3001.0;
        piggy.GetComponent<Growup>().GrowUpdate();
        GameHost.Run(3.5f);
        Character grown = Character.GetAllCharacters().Single(c => c != mother && c.name.StartsWith("Boar("));
        Assert.Contains(Play.Text("$bondedcompanion_born_bonded", "Boar"), GameHost.Shown);
        Assert.Equal(player.GetPlayerID(), Zdo(grown).GetLong("bondedcompanion_owner".GetStableHashCode()));
        Assert.Equal(0L, Zdo(grown).GetLong(BornTo));
    }

    [Theory]
    [InlineData("calm", 3f, "")]
    [InlineData("hungry", 0.75f, "$bondedcompanion_taming_hungry")]
    [InlineData("frightened", 0f, "$bondedcompanion_taming_frightened")]
    [InlineData("pet Boar", 6f, "$bondedcompanion_taming_pet_helps")]
    [InlineData("pet Wolf", 3f, "")]
    [InlineData("unfed", 0f, null)]
    public void TamingSpeedAndBarNoteFollowTheAnimalsState(string state, float taken, string note)
    {
        Play.World(state == "hungry" ? "[Taming]\nHungry Speed = 0.25\n" : null);
        Character pet = state.StartsWith("pet") ? Play.Companion(state.Substring(4)) : null;
        var boar = GameHost.Spawn("Boar")[0].GetComponent<Tameable>();
        // Frightened: the player stays 2 m off, which alarms it.
        if (state != "frightened") Player.m_localPlayer.transform.position = new Vector3(0f, 0f, -33f);
        if (pet != null) pet.transform.position = new Vector3(0f, 0f, -31f);
        if (state != "unfed") boar.OnConsumedItem(null);
        if (state == "hungry") Starve(boar);
        GameHost.Run(3.5f);

        Assert.Equal(1800f - taken, Left(boar));
        if (note == null) Assert.Empty(Bars());
        else if (note == "") Assert.Equal(Play.Text("$bondedcompanion_taming") + " 0%", Label(Assert.Single(Bars())));
        else Assert.EndsWith(Play.Text(note) + "</color>", Label(Assert.Single(Bars())));
    }

    [Fact]
    public void CompanionsEggIsTaggedAndHandsTheTagToItsHatchling()
    {
        Player player = Play.World();
        Character mother = Play.Companion("Asksvin");
        // An older, untagged egg already lies by the mother; the new one is the one tagged.
        GameObject older = GameHost.Spawn("AsksvinEgg")[0];
        older.transform.position = mother.transform.position;
        Zdo(mother).Set(ZDOVars.s_pregnant, ZNet.instance.GetTime().Ticks - TimeSpan.FromSeconds(120).Ticks);
        mother.GetComponent<Procreation>().Procreate();
        EggGrow egg = ItemDrop.s_instances.Single(d => d != null && d.GetComponent<EggGrow>() != null && d.gameObject != older).GetComponent<EggGrow>();
        Assert.Equal(player.GetPlayerID(), Zdo(egg).GetLong(BornTo));
        Assert.Equal(0L, Zdo(older.transform).GetLong(BornTo));

        egg.GrowUpdate();
        ZNet.instance.m_netTime += egg.m_growTime + 1f;
        egg.GrowUpdate();
        Character hatchling = Character.GetAllCharacters().Single(c => c.name.StartsWith("Asksvin_hatchling"));
        Assert.Equal(player.GetPlayerID(), Zdo(hatchling).GetLong(BornTo));
    }

    [Fact]
    public void YoungOfATameThatIsNoCompanionIsNotTagged()
    {
        Play.World();
        Play.Say("devcommands");
        Character mother = GameHost.Spawn("Boar")[0].GetComponent<Character>();
        Play.Say("tame");
        Zdo(mother).Set(ZDOVars.s_pregnant, ZNet.instance.GetTime().Ticks - TimeSpan.FromSeconds(120).Ticks);
        mother.GetComponent<Procreation>().Procreate();

        Character piggy = Character.GetAllCharacters().Single(c => c.name.StartsWith("Boar_piggy"));
        Assert.Equal(0L, Zdo(piggy).GetLong(BornTo));
        Assert.Equal("Piggy\n" + Play.Text("$bondedcompanion_growing", "0"), piggy.GetHoverText());
    }

    [Fact]
    public void TaggedTameFindsNoRoomWhenThePetsAreFull()
    {
        Player player = Play.World("[Bonding]\nMax Pets = 1\n");
        Play.Companion("Boar");
        Character grown = GameHost.Spawn("Boar")[0].GetComponent<Character>();
        Play.Say("tame");
        Zdo(grown).Set(BornTo, player.GetPlayerID());
        GameHost.Run(3.5f);
        Assert.Contains(Play.Text("$bondedcompanion_born_no_room", "Boar"), GameHost.Shown);
        Assert.Equal(0L, Zdo(grown).GetLong(BornTo));
        Assert.Equal(0L, Zdo(grown).GetLong("bondedcompanion_owner".GetStableHashCode()));
    }
}
