/*
 * Companion behaviour through the plugin as the stand-in host loads it, the stand-in game calling MonsterAI.UpdateAI,
 * Follow, IdleMovement, MoveTowards, the damage and death methods each frame or hit: steering (follow, stay, guard,
 * leftover copies), combat modes, injury instead of death, real death, home life, water and base safety; then the
 * rules they rest on (target choice per mode, leash, injury timing, the death rule).
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace BondedCompanion.Tests;

/// <summary>
/// Each test builds its own world with Play.World, sometimes passing config text, and takes a
/// companion from Play.Companion. It places characters by setting their transforms and lets time
/// pass through GameHost.Run, or by adding seconds to ZNet.instance.m_netTime. The checks then read
/// movement, the AI's target, health, shown messages and the companion's ZDO keys. The static
/// helpers let every test read ZDO keys by name, and deal hits credited to an attacker's ZDOID, in
/// one shared way.
/// </summary>
public class BehaviourTests
{
    static ZDO Zdo(Character c) => c.m_nview.GetZDO();
    /// <summary>
    /// The same hash serves the reads here and the Set calls in the leftover-copy test, so a name
    /// such as bondedcompanion_owner reaches the same ZDO entry both ways.
    /// </summary>
    static int Key(string name) => name.GetStableHashCode();
    static MonsterAI Ai(Character c) => c.GetComponent<MonsterAI>();
    /// <summary>
    /// Distance on the ground plane only, so a body's height doesn't count; from (3, 1, 4) to (0,
    /// 0, 0) it gives 5.
    /// </summary>
    static float Flat(Vector3 a, Vector3 b) => Vector3.Distance(new Vector3(a.x, 0f, a.z), new Vector3(b.x, 0f, b.z));

    /// <summary>A wild creature standing still at a spot, noticing nothing (its AI off), with plenty of health.</summary>
    static Character Wild(string species, Vector3 at)
    {
        Character c = GameHost.Spawn(species)[0].GetComponent<Character>();
        c.transform.position = at;
        // With its AI off, the wild creature neither moves nor picks targets, so any fight seen in
        // a test starts from the companion or from an explicit Hit.
        Ai(c).enabled = false;
        c.SetMaxHealth(10000f);
        c.SetHealth(10000f);
        return c;
    }

    static void Hit(Character victim, Character attacker, float damage)
    {
        // A null attacker becomes ZDOID.None, a hit credited to no one, which the death tests use
        // so that no enemy is involved.
        var hit = new HitData { m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None };
        hit.m_damage.m_slash = damage;
        victim.Damage(hit);
    }

    static void HitPiece(WearNTear piece, Character attacker)
    {
        var hit = new HitData { m_attacker = attacker.GetZDOID() };
        hit.m_damage.m_blunt = 10f;
        piece.Damage(hit);
    }

    /// <summary>
    /// Tests only whether the deadline key is non-zero, not whether it lies ahead, so a false
    /// result after recovery means the key was cleared back to 0.
    /// </summary>
    static bool Injured(Character c) => Zdo(c).GetLong(Key("bondedcompanion_injured_until"), 0L) != 0L;

    static void Night(bool night)
    {
        EnvMan.instance.m_debugTimeOfDay = true;
        // With the debug time fixed, 0 counts as night and 0.5 as day, as the home-life test
        // expects.
        EnvMan.instance.m_debugTime = night ? 0f : 0.5f;
    }

    /// <summary>A companion sent home to a bed the player built and claimed 6 m ahead (before the keepers' first
    /// round, when not <paramref name="arrived"/>).</summary>
    static (Character pet, Vector3 bed) AtHome(string species = "Wolf", bool arrived = true)
    {
        Character pet = Play.Companion(species);
        Player player = Player.m_localPlayer;
        if (arrived) GameHost.Run(3f);   // the keepers start their rounds 3 s after the player arrives
        GameHost.LookAt(player.transform.position + new Vector3(0f, 0f, 4f));
        GameObject bed = GameHost.Spawn("bondedcompanion_bed_" + species.ToLowerInvariant())[0];
        // The bed is moved to (6, 0, 0) after spawning, and that position is what callers compare
        // the bed and guard point keys with.
        bed.transform.position = new Vector3(6f, 0f, 0f);
        Assert.True(player.Interact(bed, false, false));
        // The reply to the release command must carry the home-stays text, which confirms that the
        // bed claim worked before any test goes on.
        Assert.Contains(Play.Text("$bondedcompanion_home_stays", "Wolf"), Play.Say("companion release"));
        return (pet, bed.transform.position);
    }

    // ---- jobs ----

    [Fact]
    public void Steering_FollowsStaysAndGuards()
    {
        Player player = Play.World();
        Character boar = Play.Companion("Boar");
        // Follow: far off it runs, then walks, then stops within its gap (2 + 2 × radius 0.4 = 2.8).
        player.transform.position = new Vector3(0f, 0f, 16f);
        GameHost.Run(0.2f);
        Assert.True(boar.IsRunning());
        while (Vector3.Distance(boar.transform.position, player.transform.position) > 8f) GameHost.Run(0.02f);
        Assert.True(boar.GetMoveDir().sqrMagnitude > 0f && !boar.IsRunning());
        GameHost.Run(2f);
        float gap = Vector3.Distance(boar.transform.position, player.transform.position);
        // It must stop no nearer than 2.5 m and no farther than the 2.8 m gap.
        Assert.InRange(gap, 2.5f, 2.8f);
        Assert.Equal(Vector3.zero, boar.GetMoveDir());

        // Stay: it holds where it was told, and walks back when pushed off.
        Play.Say("companion stay");
        Vector3 post = boar.transform.position;
        // With the player 24 m off, following would pull the boar away; shoving it 5 m sideways
        // then shows that it returns to its post.
        player.transform.position = new Vector3(0f, 0f, 24f);
        boar.transform.position = post + new Vector3(5f, 0f, 0f);
        GameHost.Run(2f);
        Assert.InRange(Flat(boar.transform.position, post), 0f, 1.5f);

        // Guard: it goes to the spot aimed at and holds it.
        Vector3 spot = post + new Vector3(6f, 0f, 4f);
        // The look comes before the command, so the aimed spot is in place when the guard order is
        // given.
        GameHost.LookAt(spot);
        Play.Say("companion guard");
        GameHost.Run(2.5f);
        Assert.InRange(Flat(boar.transform.position, spot), 0f, 1.5f);
        Assert.Equal(Vector3.zero, boar.GetMoveDir());
    }

    [Fact]
    public void CombatModes_DefensiveCompanionFightsWhatBitesThePlayer()
    {
        Player player = Play.World();
        Character wolf = Play.Companion("Wolf");
        Character enemy = Wild("Boar", player.transform.position + new Vector3(3f, 0f, 3f));
        GameHost.Run(1f);
        Assert.Null(Ai(wolf).GetTargetCreature());
        Assert.Equal(enemy.GetMaxHealth(), enemy.GetHealth());

        Hit(player, enemy, 1f);
        GameHost.Run(2.5f);
        // Dead or hurt, either shows the wolf attacked what hit the player.
        Assert.True(enemy.IsDead() || enemy.GetHealth() < enemy.GetMaxHealth());
    }

    [Fact]
    public void Injury_KnockedOutCompanionIsInjuredSlowedHarmlessThenRecovers()
    {
        Player player = Play.World();
        Character wolf = Play.Companion("Wolf");
        Character enemy = Wild("Wolf", new Vector3(5f, 0f, 5f));
        Play.Say("companion stay");
        // Told to stay with its owner 12 m away, the wolf can only pass the later follow check if
        // injury overrides the stay order.
        player.transform.position = new Vector3(0f, 0f, 12f);

        Hit(wolf, enemy, 1000f);
        GameHost.Run(0.3f);
        Assert.False(wolf.IsDead());
        // Knocked out, it is held at 2% of max health with a floor of 1: a max of 300 gives 6, a
        // max of 20 gives 1.
        Assert.Equal(Mathf.Max(1f, wolf.GetMaxHealth() * 0.02f), wolf.GetHealth());
        Assert.True(Injured(wolf));
        Hit(wolf, enemy, 50f);
        Assert.Equal(Mathf.Max(1f, wolf.GetMaxHealth() * 0.02f), wolf.GetHealth());
        Assert.False(BaseAI.IsEnemy(enemy, wolf));
        // While it is injured, neither side counts the other as an enemy, in either direction.
        Assert.False(BaseAI.IsEnemy(wolf, enemy));
        Assert.Equal(0.6f, wolf.GetJogSpeedFactor(), 3);   // slowed to the Injured Speed share
        // Told to stay, an injured one follows its owner all the same.
        GameHost.Run(3f);
        Assert.Contains(Play.Text("$bondedcompanion_injured", "Wolf"), GameHost.Shown);
        Assert.Same(player.gameObject, Ai(wolf).GetFollowTarget());

        // Five minutes on (default Injury Minutes), it is back on its feet at a quarter of its health.
        ZNet.instance.m_netTime += 5 * 60;
        GameHost.Run(0.5f);
        Assert.False(Injured(wolf));
        Assert.Contains(Play.Text("$bondedcompanion_recovered", "Wolf"), GameHost.Shown);
        Assert.Equal(wolf.GetMaxHealth() * 0.25f, wolf.GetHealth(), 3);
        Assert.True(BaseAI.IsEnemy(enemy, wolf));
    }

    [Fact]
    public void Death_DropsGearAndPouchTellsTheOwnerAndForgetsIt()
    {
        // Permanent Death = Always makes the 5000 damage below kill the wolf instead of injuring
        // it.
        Player player = Play.World("[Injury]\nPermanent Death = Always\n");
        Character wolf = Play.Companion("Wolf");
        Play.Say("companion stay");
        player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("bondedcompanion_collar_hunter"), 1);
        ItemDrop.ItemData collar = player.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == "bondedcompanion_collar_hunter");
        // The collar is found in the player's inventory by its drop prefab name and put on the
        // wolf, so it must turn up among the drops.
        Assert.True(wolf.GetComponent<Tameable>().UseItem(player, collar));
        GameHost.Run(1.1f);
        Container pouch = wolf.GetComponentInChildren<Container>();
        pouch.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Raspberry"), 3);
        Vector3 fell = wolf.transform.position;

        Hit(wolf, null, 5000f);
        GameHost.Run(0.1f);
        Assert.True(wolf == null || wolf.IsDead());
        // Drops are looked for within 3 m of where the wolf fell, among those that still have a
        // net view.
        var dropped = ItemDrop.s_instances
            .Where(d => d.m_nview != null && Vector3.Distance(d.transform.position, fell) < 3f)
            .Select(d => d.m_itemData.m_dropPrefab.name).ToList();
        Assert.Contains("bondedcompanion_collar_hunter", dropped);
        Assert.Contains("Raspberry", dropped);
        Assert.Contains(Play.Text("$bondedcompanion_died", "Wolf"), GameHost.Shown);
        Assert.Contains(Play.Text("$bondedcompanion_none"), Play.Say("companion", 4f));
        Assert.DoesNotContain(Character.GetAllCharacters(), c => Zdo(c).GetLong(Key("bondedcompanion_owner"), 0L) != 0L);
    }

    [Fact]
    public void Death_OfAPetAtHomeRemovesItsRosterEntry()
    {
        Player player = Play.World("[Injury]\nPermanent Death = Always\n");
        (Character wolf, _) = AtHome();
        string id = Zdo(wolf).GetString(Key("bondedcompanion_id"), "");
        // The roster in the player's custom data holds the id before the death and must lose it
        // after.
        Assert.Contains(id, player.m_customData["bondedcompanion_roster"]);
        Hit(wolf, null, 5000f);
        GameHost.Run(0.5f);
        Assert.Contains(Play.Text("$bondedcompanion_died", "Wolf"), GameHost.Shown);
        Assert.DoesNotContain(id, player.m_customData["bondedcompanion_roster"]);
    }

    [Fact]
    public void HomeLife_PetSentHomeOnArrivalStaysTheSameObjectThroughItsOwnersDeath()
    {
        Player player = Play.World();
        (Character wolf, _) = AtHome(arrived: false);
        string spawn = Zdo(wolf).GetString(Key("bondedcompanion_spawn"), "");
        // 3.5 s takes it past the keepers' first round, which starts 3 s after arrival.
        GameHost.Run(3.5f);
        player.SetHealth(0f);
        GameHost.Run(14f);
        // After the player's health is set to 0 and 14 s pass, the local player must be a new
        // object.
        Assert.False(Player.m_localPlayer == null || Player.m_localPlayer == player);
        Assert.True(wolf != null);
        // An unchanged spawn key, no leftover-copy log line and a single non-player character
        // together show the pet was neither replaced nor duplicated.
        Assert.Equal(spawn, Zdo(wolf).GetString(Key("bondedcompanion_spawn"), ""));
        Assert.DoesNotContain(Play.Log, line => line.Contains("leftover copy of a pet at home"));
        Assert.Single(Character.GetAllCharacters(), c => !c.IsPlayer());
    }

    [Fact]
    public void HomeLife_HoldsItsPostByDayAndGoesToItsBedAtNight()
    {
        Play.World();
        (Character wolf, Vector3 bed) = AtHome();
        // By day it keeps to its post at the claimed bed (ambling about it, as the game idles), with no bed taken.
        Night(false);
        wolf.transform.position = new Vector3(-20f, 0f, 0f);
        GameHost.Run(3.5f);
        // An unset key reads as the Vector3.zero default passed here, so this shows no bed is
        // taken by day.
        Assert.Equal(Vector3.zero, Zdo(wolf).GetVec3(Key("bondedcompanion_bed"), Vector3.zero));
        Assert.Equal(bed, Zdo(wolf).GetVec3(Key("bondedcompanion_guard_point"), Vector3.zero));
        Assert.InRange(Flat(wolf.transform.position, bed), 0f, 8f);

        Night(true);
        wolf.transform.position = new Vector3(-10f, 0f, 0f);
        GameHost.Run(3.5f);
        Assert.Equal(bed, Zdo(wolf).GetVec3(Key("bondedcompanion_bed"), Vector3.zero));
        Assert.InRange(Flat(wolf.transform.position, bed), 0f, 1.5f);
    }

    [Fact]
    public void Water_CompanionStopsAtWaterTooDeepToWadeButWadesShallowWater()
    {
        Player player = Play.World();
        Character wolf = Play.Companion("Wolf");
        // A strip of water across the way, z 4..8, 1 m deep; the owner waits on the far side.
        var water = new GameObject("Water").AddComponent<LiquidVolume>();
        // The size is the full extent around the position: half of 4 on each side of z 6 gives the
        // strip, and half of 2 above y 0 gives the depth.
        water.m_size = new Vector3(40f, 2f, 4f);
        water.transform.position = new Vector3(0f, 0f, 6f);
        wolf.transform.position = new Vector3(0f, 0f, 1f);
        player.transform.position = new Vector3(0f, 0f, 11f);
        GameHost.Run(2f);
        // Between z 1.5 and 4 means it moved toward its owner but halted at the water's edge.
        Assert.InRange(wolf.transform.position.z, 1.5f, 4f);

        // -0.8 plus half of the height of 2 puts the water's top 0.2 m above the ground.
        water.transform.position = new Vector3(0f, -0.8f, 6f);   // now 0.2 m deep
        GameHost.Run(2f);
        Assert.True(wolf.transform.position.z > 7.5f);
    }

    [Fact]
    public void BaseSafety_TamesDontHurtBuiltPiecesNorBuiltFiresTames()
    {
        Player player = Play.World();
        Character wolf = Play.Companion("Wolf");
        Character wild = Wild("Wolf", new Vector3(-3f, 0f, 3f));
        GameHost.LookAt(player.transform.position + new Vector3(0f, 0f, 3f));
        WearNTear chest = GameHost.Spawn("piece_chest_wood")[0].GetComponent<WearNTear>();
        float full = chest.GetHealth();
        // The tame's hit must leave the chest at full health, while the same hit from the wild
        // wolf takes some off.
        HitPiece(chest, wolf);
        Assert.Equal(full, chest.GetHealth());
        HitPiece(chest, wild);
        Assert.True(chest.GetHealth() < full);

        Play.Say("companion stay");
        GameObject fire = GameHost.Spawn("fire_pit")[0];
        fire.transform.position = new Vector3(3f, 0f, 6f);
        wolf.transform.position = fire.transform.position;
        // Both stand in the fire 0.3 m apart; after 0.1 s only the wild one may have lost health.
        wild.transform.position = fire.transform.position + new Vector3(0.3f, 0f, 0f);
        GameHost.Run(0.1f);
        Assert.Equal(wolf.GetMaxHealth(), wolf.GetHealth());
        Assert.True(wild.GetHealth() < wild.GetMaxHealth());
    }

    // ---- rules ----

    [Fact]
    public void Steering_LeftoverCopyWithoutItsOwnerIsRemovedAfter10s()
    {
        Play.World();
        Play.Say("devcommands");
        Character copy = GameHost.Spawn("Wolf")[0].GetComponent<Character>();
        Play.Say("tame");
        // Another player's companion, whose character isn't in this game.
        Zdo(copy).Set(Key("bondedcompanion_owner"), 777L);
        Zdo(copy).Set(Key("bondedcompanion_owner_char_user"), 777L);
        // These owner keys name a player and character (777 and 5) that no one in this game has.
        Zdo(copy).Set(Key("bondedcompanion_owner_char_id"), 5L);
        GameHost.Run(9.5f);
        Assert.True(copy != null && !copy.IsDead());
        GameHost.Run(1f);
        // Alive at 9.5 s and gone by 10.5 s, which brackets the 10 s limit.
        Assert.True(copy == null);
        Assert.Contains(Play.Log, line => line.Contains("its owner isn't here"));
    }

    [Theory]
    [InlineData("passive", false, false)]
    [InlineData("defensive", false, true)]
    [InlineData("offensive", true, true)]
    public void CombatModes_TargetChoicePerMode(string mode, bool picksOnItsOwn, bool defendsThePlayer)
    {
        Player player = Play.World();
        Character wolf = Play.Companion("Wolf");
        Play.Say("companion " + mode);
        Play.Say("companion stay");
        // 8 m off is well inside the 25 m leash, so only the mode decides whether the enemy is
        // picked.
        Character enemy = Wild("Wolf", wolf.transform.position + new Vector3(0f, 0f, 8f));
        GameHost.Run(0.6f);
        Assert.Equal(picksOnItsOwn ? enemy : null, Ai(wolf).GetTargetCreature());

        Hit(player, enemy, 1f);
        GameHost.Run(0.6f);
        Assert.Equal(picksOnItsOwn || defendsThePlayer ? enemy : null, Ai(wolf).GetTargetCreature());

        // Once the enemy hits the wolf itself, every mode targets it, passive included.
        Hit(wolf, enemy, 1f);
        GameHost.Run(0.6f);
        Assert.Same(enemy, Ai(wolf).GetTargetCreature());
    }

    [Fact]
    public void CombatModes_ThreatsToThePlayerAreRemembered20s()
    {
        Player player = Play.World();
        Character wolf = Play.Companion("Wolf");
        Play.Say("companion stay");
        Vector3 post = wolf.transform.position;
        // Both bite the player from beyond the leash, ten seconds apart; at 21 s only the later one is still a threat.
        Character first = Wild("Wolf", post + new Vector3(-3f, 0f, 27f));
        Character second = Wild("Wolf", post + new Vector3(3f, 0f, 27f));
        Hit(player, first, 1f);
        GameHost.Run(10f);
        Hit(player, second, 1f);
        // At 21 s the first bite is 21 s old and the second 11 s old; with 20 s of memory only the
        // second still counts, and it is still out of reach.
        GameHost.Run(11f);
        Assert.Null(Ai(wolf).GetTargetCreature());
        first.transform.position = post + new Vector3(-3f, 0f, 6f);
        // The forgotten wolf is brought nearer (6 m against 8 m), so picking the second shows that
        // the choice follows memory, not distance.
        second.transform.position = post + new Vector3(3f, 0f, 8f);
        GameHost.Run(0.6f);
        Assert.Same(second, Ai(wolf).GetTargetCreature());
    }

    [Fact]
    public void CombatModes_LeashAndLostTargets()
    {
        Player player = Play.World();
        Character wolf = Play.Companion("Wolf");
        Play.Say("companion stay");
        Vector3 post = wolf.transform.position;
        // Defensive leash: 25 m from its post. What bites it from farther off is not chased.
        Character far = Wild("Boar", post + new Vector3(0f, 0f, 27f));
        Hit(wolf, far, 1f);
        GameHost.Run(0.6f);
        // Hit from 27 m, past the 25 m leash, it picks no target.
        Assert.Null(Ai(wolf).GetTargetCreature());

        Character near = Wild("Boar", post + new Vector3(0f, 0f, 8f));
        Hit(wolf, near, 1f);
        GameHost.Run(0.6f);
        Assert.Same(near, Ai(wolf).GetTargetCreature());
        // Once its target is past the leash it drops it and leaves it alone.
        near.transform.position = post + new Vector3(0f, 0f, 30f);
        GameHost.Run(0.3f);
        Assert.Null(Ai(wolf).GetTargetCreature());
        near.transform.position = post + new Vector3(0f, 0f, 8f);
        GameHost.Run(0.6f);
        // Brought back to 8 m, the dropped target is still not taken up again.
        Assert.Null(Ai(wolf).GetTargetCreature());
    }

    [Fact]
    public void Injury_TimingFollowsTheFirstKnockDown()
    {
        Play.World("[Injury]\nInjury Minutes = 2\n");
        Character wolf = Play.Companion("Wolf");
        long start = ZNet.instance.GetTime().Ticks;
        Hit(wolf, null, 1000f);
        GameHost.Run(0.1f);
        long until = Zdo(wolf).GetLong(Key("bondedcompanion_injured_until"), 0L);
        // The deadline must fall 2 minutes after the start, with 0.2 s of slack for the run that
        // follows the hit.
        Assert.InRange(until - start, System.TimeSpan.FromMinutes(2).Ticks, System.TimeSpan.FromMinutes(2).Ticks + System.TimeSpan.FromSeconds(0.2).Ticks);

        // Knocked down again, it keeps its first deadline.
        ZNet.instance.m_netTime += 60;
        // A minute later, a second knock-down (health set to 0) must leave the first deadline
        // alone.
        wolf.SetHealth(0f);
        GameHost.Run(0.1f);
        Assert.Equal(until, Zdo(wolf).GetLong(Key("bondedcompanion_injured_until"), 0L));
        ZNet.instance.m_netTime += 58;
        GameHost.Run(0.1f);
        // 60 + 58 = 118 s of the 120 have passed, so it is still injured.
        Assert.True(Injured(wolf));
        ZNet.instance.m_netTime += 2;
        GameHost.Run(0.1f);
        // 2 s more reaches 120 s, and it is back on its feet.
        Assert.False(Injured(wolf));
    }

    [Theory]
    [InlineData("Always", true)]
    [InlineData("Never", false)]
    [InlineData("HardcoreWorlds", false)]
    public void Injury_DeathRuleDecidesWhetherItDiesForGood(string rule, bool dies)
    {
        Play.World("[Injury]\nPermanent Death = " + rule + "\n");
        Character wolf = Play.Companion("Wolf");
        Hit(wolf, null, 5000f);
        GameHost.Run(0.1f);
        Assert.Equal(dies, wolf == null || wolf.IsDead());
        // HardcoreWorlds behaves like Never in the world Play.World builds here.
        Assert.Equal(dies, GameHost.Shown.Contains(Play.Text("$bondedcompanion_died", "Wolf")));
    }
}
