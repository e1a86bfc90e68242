/* Care, through the plugin as the stand-in host loads it: hand feeding, diet and hunger, petting, companion beds,
   resting, bedtime, bond levels, toughness and scaling, and the home-bubble stand-in holding timers; then the rules
   these rest on (diet parsing, tier choice, level thresholds, the factors, timer holding). */
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BondedCompanion.Care;
using UnityEngine;
using Xunit;

namespace BondedCompanion.Tests;

public class CareTests
{
    /// <summary>
    /// Name of the comfort status effect; its stable hash is the key `GetStatusEffect` looks it up
    /// by on the player.
    /// </summary>
    const string Comfort = "SE_BondedCompanion_Comfort";

    /// <summary>
    /// Care state lives on the companion's networked ZDO, so these helpers read it straight from
    /// there by hashed key rather than through the care classes.
    /// </summary>
    static ZDO Zdo(Component c) => Zdo(c.gameObject);
    static ZDO Zdo(GameObject go) => go.GetComponent<ZNetView>().GetZDO();
    static float Xp(ZDO zdo) => zdo.GetFloat("bondedcompanion_bond_xp".GetStableHashCode());
    static int Tier(ZDO zdo) => zdo.GetInt("bondedcompanion_well_fed_tier".GetStableHashCode());
    /// <summary>
    /// Timers are stored as `DateTime` ticks of the moment they end, so subtracting network time
    /// gives seconds remaining. A timer set 1200 s ahead reads about 1200. A timer never written
    /// holds tick 0 and reads hugely negative.
    /// </summary>
    static float Left(ZDO zdo, string timer) =>
        (float)(new System.DateTime(zdo.GetLong(("bondedcompanion_" + timer + "_until").GetStableHashCode())) - ZNet.instance.GetTime()).TotalSeconds;
    static int Order(ZDO zdo) => zdo.GetInt("bondedcompanion_order".GetStableHashCode());

    /// <summary>
    /// Tests record `GameHost.Shown.Count` before acting, so this joins only the messages shown
    /// after that point.
    /// </summary>
    static string Since(int from) => string.Join("\n", GameHost.Shown.Skip(from));

    /// <summary>A bonded companion, after its first care tick (petting also waits a second from the start).</summary>
    static Character Companion(string species = "Boar")
    {
        Character creature = Play.Companion(species);
        GameHost.Run(1.5f);
        return creature;
    }

    /// <summary>Puts food in the player's bag and uses it on the creature, as the game does with a hovered tame.</summary>
    static bool Feed(Player player, Character creature, string food, int count = 1) =>
        creature.GetComponent<Tameable>().UseItem(player, player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(food), count));

    /// <summary>Spawns a prefab at a point.</summary>
    static GameObject Put(string prefab, Vector3 at)
    {
        // Only the first spawned object is used.
        GameObject go = GameHost.Spawn(prefab)[0];
        go.transform.position = at;
        return go;
    }

    /// <summary>A companion bed with a roof above it, at a point.</summary>
    static GameObject ShelteredBed(string species, Vector3 at)
    {
        // The roof goes three units above the bed so the bed counts as sheltered. The bed prefab
        // name is built from the lower-cased species, so "Lox" gives "bondedcompanion_bed_lox".
        Put("wood_roof", at + Vector3.up * 3f);
        return Put("bondedcompanion_bed_" + species.ToLowerInvariant(), at);
    }

    /// <summary>
    /// A blunt-only hit. An attacker is passed only where a kill must be credited, as in the bond
    /// test.
    /// </summary>
    static HitData Hit(float blunt, Character attacker = null)
    {
        var hit = new HitData();
        hit.m_damage.m_blunt = blunt;
        hit.SetAttacker(attacker);
        return hit;
    }

    // ---- jobs ----

    [Fact]
    public void HandFeedingFeedsHealsAndBonds()
    {
        Player player = Play.World();
        Character boar = Companion();
        ZDO zdo = Zdo(boar);
        // A hit far past the boar's health must leave a nonzero injured timer; the feeding below
        // is then expected to clear it.
        boar.Damage(Hit(10000f));
        GameHost.Run(0.1f);
        Assert.True(zdo.GetLong("bondedcompanion_injured_until".GetStableHashCode()) != 0L);
        int shown = GameHost.Shown.Count;

        // Three carrots go into the bag but one use eats one, so two remain. Carrot is tier 2,
        // whose well-fed timer runs about 1200 s.
        Assert.True(Feed(player, boar, "Carrot", 3));
        Assert.Contains(Play.Text("$bondedcompanion_ate", boar.GetHoverName(), Play.Text("$item_carrot"), Play.Text("$bondedcompanion_tier_2")), Since(shown));
        Assert.Equal(2, player.GetInventory().CountItems("$item_carrot"));
        Assert.Equal(2, Tier(zdo));
        Assert.InRange(Left(zdo, "well_fed"), 1190f, 1200f);
        Assert.Equal(0L, zdo.GetLong("bondedcompanion_injured_until".GetStableHashCode()));
        // Health above a tenth of max shows the meal healed the knocked-down boar.
        Assert.True(boar.GetHealth() > boar.GetMaxHealth() * 0.1f);
        // The narrow range leaves room only for the small time-based gain of the ticks that ran.
        Assert.InRange(Xp(zdo), 4f, 4.1f);

        // Food it doesn't eat isn't spent.
        Assert.False(Feed(player, boar, "Wood"));
        Assert.Equal(1, player.GetInventory().CountItems("$item_wood"));
    }

    [Fact]
    public void DietFromConfigAndHungerLetItEatFoodNearby()
    {
        // The config gives the boar a one-entry diet of queen's jam at tier 3.
        Player player = Play.World("[Diet]\nBoar = QueensJam:3\n");
        Character boar = Companion();
        Tameable tame = boar.GetComponent<Tameable>();
        MonsterAI ai = boar.GetComponent<MonsterAI>();
        GameHost.Run(1.5f);
        // Not well fed yet, so it must report hunger before food is placed.
        Assert.True(tame.IsHungry());

        Put("QueensJam", boar.transform.position + Vector3.right);
        // Setting the search timer to its interval makes the AI look for food on its next update
        // instead of waiting a full interval.
        ai.m_consumeSearchTimer = ai.m_consumeSearchInterval;
        GameHost.Run(2f);
        Assert.Equal(3, Tier(Zdo(boar)));
        Assert.False(tame.IsHungry());
    }

    [Fact]
    public void PettingComfortsThePlayerAndContentsTheCompanion()
    {
        Player player = Play.World();
        Character boar = Companion();
        int shown = GameHost.Shown.Count;

        // Interacting with the companion is petting. It must succeed and show the comfort start
        // message.
        Assert.True(player.Interact(boar.gameObject, false, false));
        Assert.Contains(Play.Text("$bondedcompanion_se_comfort_start"), Since(shown));
        StatusEffect comfort = player.GetSEMan().GetStatusEffect(Comfort.GetStableHashCode());
        Assert.NotNull(comfort.m_icon);
        Assert.Equal(300f, comfort.m_ttl);
        // The content timer started 300 s ahead; a few seconds of ticks may already have passed.
        Assert.InRange(Left(Zdo(boar), "content"), 295f, 300f);
        Assert.InRange(Xp(Zdo(boar)), 3f, 3.1f);
    }

    [Fact]
    public void BedsAreClaimedAndGivenUpThroughTheirRpc()
    {
        Player player = Play.World();
        // This bed has no roof; claiming does not need shelter.
        GameObject bed = GameHost.Spawn("bondedcompanion_bed_boar")[0];
        Hoverable hover = bed.GetComponent<Hoverable>();
        ZDO zdo = Zdo(bed);
        Assert.Contains(Play.Text("$bondedcompanion_bed_free"), hover.GetHoverText());

        int shown = GameHost.Shown.Count;
        Assert.True(player.Interact(bed, false, false));
        Assert.Contains(Play.Text("$bondedcompanion_bed_claimed_msg"), Since(shown));
        Assert.Contains(Play.Text("$bondedcompanion_bed_claimed", "Player"), hover.GetHoverText());

        // A second interact by the same player releases the claim, leaving owner 0.
        Assert.True(player.Interact(bed, false, false));
        Assert.Contains(Play.Text("$bondedcompanion_bed_unclaimed_msg"), Since(shown));
        Assert.Equal(0L, zdo.GetLong("bondedcompanion_bed_owner".GetStableHashCode()));

        // Another player's claim stands.
        zdo.Set("bondedcompanion_bed_owner".GetStableHashCode(), 42L);
        zdo.Set("bondedcompanion_bed_owner_name".GetStableHashCode(), "Astrid");
        Assert.False(player.Interact(bed, false, false));
        // `shown` still holds the count from before the first claim, so the search spans all three
        // messages.
        Assert.Contains(Play.Text("$bondedcompanion_bed_taken", "Astrid"), Since(shown));
        Assert.Equal(42L, zdo.GetLong("bondedcompanion_bed_owner".GetStableHashCode()));
    }

    [Fact]
    public void RestingOnAShelteredBedMakesItRested()
    {
        // Rest Seconds of 5 lets the six-second run below finish a rest.
        Player player = Play.World("[Care]\nRest Seconds = 5\n");
        Character lox = Companion("Lox");
        // The stay order keeps the lox from following the player away from the bed.
        Play.Say("companion stay");
        // It lies on its broad bed, a little off the middle.
        ShelteredBed("Lox", lox.transform.position + new Vector3(2.5f, 0f, 0f));
        // Half health leaves room to measure regeneration.
        lox.SetHealth(lox.GetMaxHealth() / 2f);
        int shown = GameHost.Shown.Count;

        GameHost.Run(6f);
        ZDO zdo = Zdo(lox);
        Assert.Contains(Play.Text("$bondedcompanion_rested", lox.GetHoverName()), Since(shown));
        Assert.InRange(Left(zdo, "rested"), 60f * 5f, 60f * 9f);
        float health = lox.GetHealth();
        GameHost.Run(1.1f);
        // In just over a second the gain must beat three 1200ths of max health, so rested
        // regeneration is running.
        Assert.True(lox.GetHealth() - health > lox.GetMaxHealth() / 1200f * 3f);

        HitData attack = Hit(10f);
        lox.GetSEMan().ModifyAttack(Skills.SkillType.None, ref attack);
        // With no meal and bond level 0, only the rested factor of 1.15 applies, so 10 blunt
        // becomes 11.5.
        Assert.Equal(11.5f, attack.m_damage.m_blunt, 3);
        health = lox.GetHealth();
        lox.Damage(Hit(10f));
        // The rested damage-taken factor of 0.85 turns a 10 hit into 8.5.
        Assert.Equal(8.5f, health - lox.GetHealth(), 3);
    }

    [Fact]
    public void BedtimeSendsItToBedAndGivesItsOrderBack()
    {
        Player player = Play.World();
        Character boar = Companion();
        ZDO zdo = Zdo(boar);
        GameObject bed = ShelteredBed("Boar", player.transform.position + new Vector3(4f, 0f, 0f));
        int shown = GameHost.Shown.Count;

        // Attaching to the bed with "attach_bed" is how the game puts a player in bed. That
        // triggers bedtime, sets order 1 and stores the bed position on the companion.
        player.AttachStart(bed.transform, bed, false, true, false, "attach_bed", Vector3.up);
        Assert.Contains(Play.Text("$bondedcompanion_bedtime", boar.GetHoverName()), Since(shown));
        Assert.Equal(1, Order(zdo));
        Assert.Equal(bed.transform.position, zdo.GetVec3("bondedcompanion_bed".GetStableHashCode(), Vector3.zero));
        player.SetSleeping(true);
        GameHost.Run(0.5f);
        player.SetSleeping(false);
        Assert.True(Left(zdo, "rested") > 0f);
        // Leaving the bed must put the order back to 0.
        player.AttachStop();
        Assert.Equal(0, Order(zdo));

        // Logging out in bed gives the order back too.
        player.AttachStart(bed.transform, bed, false, true, false, "attach_bed", Vector3.up);
        Assert.Equal(1, Order(zdo));
        // After logout and a fresh world start, 3.5 s lets the companion load again.
        GameHost.Logout();
        GameHost.StartWorld();
        GameHost.Run(3.5f);
        // `Single` requires exactly one owned companion ZDO, and it must have its order given
        // back.
        ZDO back = ZDOMan.instance.m_objectsByID.Values.Single(z => z.GetLong("bondedcompanion_owner".GetStableHashCode()) != 0L);
        Assert.Equal(0, Order(back));
    }

    [Fact]
    public void BondGrowsFromTimeKillsAndCareAndLevelsUp()
    {
        // Experience Rate 10 multiplies every bond gain, which is why a single carrot below
        // reaches a level.
        Player player = Play.World("[Bond]\nExperience Rate = 10\n");
        Character boar = Companion();
        ZDO zdo = Zdo(boar);
        GameHost.Run(2.5f);
        float xp = Xp(zdo);
        Assert.True(xp > 0f);

        Character wolf = GameHost.Spawn("Wolf")[0].GetComponent<Character>();
        // Kill gain is the larger of 1 and 2% of the victim's max health, times the rate. A wolf
        // with 80 max health would give 1.6 × 10 = 16; one with 40 would give 1 × 10 = 10.
        float gain = Mathf.Max(1f, wolf.GetMaxHealth() * 0.02f) * 10f;
        wolf.Damage(Hit(100000f, player));
        GameHost.Run(0.1f);
        // One decimal of tolerance covers the time-based gain during the 0.1 s run.
        Assert.Equal(xp + gain, Xp(zdo), 1);

        int shown = GameHost.Shown.Count;
        Assert.True(Feed(player, boar, "Carrot"));
        // The level-up is announced on a care tick, so just over a second is run after the meal.
        GameHost.Run(1.1f);
        Assert.Contains(Play.Text("$bondedcompanion_level_up", boar.GetHoverName(), "1"), Since(shown));
        Assert.Contains(Play.Text("$bondedcompanion_perks_unlocked", boar.GetHoverName()), Since(shown));
    }

    [Fact]
    public void HealthAndDamageAreScaled()
    {
        Player player = Play.World();
        Character boar = Companion();
        ZDO zdo = Zdo(boar);
        // At bond level 0 with no meal, max health is the unscaled 150.
        Assert.Equal(150f, boar.GetMaxHealth(), 3);

        // Bond level 2 (150 × 1.1) leaves an unhurt boar at full health; then tier 2 food (× 1.2) keeps a hurt
        // boar's health.
        zdo.Set("bondedcompanion_bond_xp".GetStableHashCode(), 100f);
        GameHost.Run(1.1f);
        Assert.Equal(165f, boar.GetMaxHealth(), 2);
        Assert.Equal(165f, boar.GetHealth(), 2);
        boar.SetHealth(160f);
        Assert.True(Feed(player, boar, "Carrot"));
        GameHost.Run(1.1f);
        Assert.Equal(198f, boar.GetMaxHealth(), 2);
        // The larger max from food does not refill health; it stays between the 160 set and below
        // the new max.
        Assert.InRange(boar.GetHealth(), 160f, 197f);
        HitData attack = Hit(10f);
        boar.GetSEMan().ModifyAttack(Skills.SkillType.None, ref attack);
        // Bond damage rises 0.03 per level above 1, as 1.06 at level 3 shows below, so level 2
        // gives 1.03 and 10 blunt becomes 10.3.
        Assert.Equal(10.3f, attack.m_damage.m_blunt, 3);

        // No backstab, and half while staggering (the game doubles it).
        float health = boar.GetHealth();
        HitData backstab = Hit(10f);
        // A backstab bonus of 3 would triple the hit, yet the companion takes exactly 10.
        backstab.m_backstabBonus = 3f;
        boar.Damage(backstab);
        Assert.Equal(10f, health - boar.GetHealth(), 3);
        // While staggering the game doubles damage and the companion halves it, so 10 still comes
        // through as 10.
        boar.m_staggerUntil = Time.time + 1f;
        health = boar.GetHealth();
        boar.Damage(Hit(10f));
        Assert.Equal(10f, health - boar.GetHealth(), 3);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void HomeBubbleHoldsCareTimersAndComfort(bool bubblePlugin)
    {
        // Booting without starting a world lets the HomeBubble plugin be loaded first when the
        // case asks for it.
        Play.Boot();
        if (bubblePlugin) Chainloader.LoadPlugins(typeof(HomeBubble.HomeBubblePlugin).Assembly);
        Player player = GameHost.StartWorld();
        // A zone of radius 30 encloses the spawn point, so the companion and player sit inside it.
        new GameObject("bubble").AddComponent<HomeBubble.Bubble.HomeBubbleZone>().Radius = 30f;
        Character boar = Companion();
        ZDO zdo = Zdo(boar);
        Assert.True(Feed(player, boar, "Carrot"));
        player.Interact(boar.gameObject, false, false);
        float fed = Left(zdo, "well_fed"), content = Left(zdo, "content");

        GameHost.Run(3f);
        // `held` is the seconds the timers are expected to move: 0 when the plugin holds them, 3
        // when they run freely. The comfort effect's `m_time` must match that value.
        float held = bubblePlugin ? 0f : 3f;
        Assert.Equal(fed - held, Left(zdo, "well_fed"), 0);
        Assert.Equal(content - held, Left(zdo, "content"), 0);
        Assert.Equal(held, player.GetSEMan().GetStatusEffect(Comfort.GetStableHashCode()).m_time, 0);
    }

    // ---- rules ----

    /// <summary>A config file holding the given text, for the test's own copy of the care classes.</summary>
    static ConfigFile Config(string text = "")
    {
        // Each call writes its own uniquely named file, so theory cases never share a config.
        string path = Path.Combine(Path.GetTempPath(), "bc-tests", System.Guid.NewGuid().ToString("N") + ".cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
        return new ConfigFile(path, true);
    }

    /// <summary>
    /// Traced cases: a tier of 7 is lowered to 3, and matching ignores case in both food and
    /// species. A tier of 0 is raised to 1. The unreadable "x" becomes 1. A blank entry is skipped
    /// and the later Carrot:1 wins over Carrot:3. A food not listed gives 0.
    /// </summary>
    [Theory]
    [InlineData("Carrot:2", "Carrot", 2)]
    [InlineData("Bread:7", "bread", 3)]
    [InlineData("Bread:0", "Bread", 1)]
    [InlineData("Salad, Onion:x", "Onion", 1)]
    [InlineData("Carrot:3, ,Carrot:1", "Carrot", 1)]
    [InlineData("Carrot:2", "Onion", 0)]
    public void DietListsParseIntoTiers(string diet, string food, int tier)
    {
        // `Diet` is static, so binding here replaces whatever config an earlier test left.
        Diet.BindConfig(Config("[Diet]\nBoar = " + diet + "\n"));
        Assert.Equal(tier, Diet.Tier("BOAR", food));
    }

    [Fact]
    public void EqualOrBetterFoodReplacesTheMealAndEveryMealBonds()
    {
        Player player = Play.World();
        Character boar = Companion();
        ZDO zdo = Zdo(boar);
        Assert.True(Feed(player, boar, "Carrot"));
        float left = Left(zdo, "well_fed");
        GameHost.Run(0.2f);

        Assert.True(Feed(player, boar, "Raspberry"));
        Assert.Equal(2, Tier(zdo));
        // A tier 2 raspberry on a tier 2 carrot keeps the tier and does not reset the timer, which
        // only counted down the 0.2 s. The second meal still adds bond.
        Assert.Equal(left - 0.2f, Left(zdo, "well_fed"), 1);
        Assert.InRange(Xp(zdo), 6f, 6.1f);

        Assert.True(Feed(player, boar, "Onion"));
        Assert.Equal(3, Tier(zdo));
        // A tier 3 onion outranks the carrot and starts a fresh 1800 s timer.
        Assert.Equal(1800f, Left(zdo, "well_fed"), 0);
    }

    /// <summary>
    /// Cases: 25 xp reaches level 1, 100 reaches level 2 and 283 reaches level 3. With a max of 4,
    /// any xp stops at 4.
    /// </summary>
    [Theory]
    [InlineData(24.9f, 10, 0)]
    [InlineData(25f, 10, 1)]
    [InlineData(99.9f, 10, 1)]
    [InlineData(100f, 10, 2)]
    [InlineData(283f, 10, 3)]
    [InlineData(100000f, 4, 4)]
    public void BondLevelsFollowTheThresholdsUpToTheMax(float xp, int max, int level)
    {
        Bond.BindConfig(Config("[Bond]\nMax Level = " + max + "\n"));
        Assert.Equal(level, Bond.Level(xp));
    }

    [Fact]
    public void FactorsFollowSpeciesLevelFoodAndRest()
    {
        // Boar's 300 replaces its base health, while the unreadable "abc" and the 0 both leave a
        // factor of 1.
        ConfigFile config = Config("[Health]\nHealth By Species = Boar:300, Wolf:abc, Lox:0\n");
        Bond.BindConfig(config);
        Feeding.BindConfig(config);
        Resting.BindConfig(config);
        Toughness.BindConfig(config);
        Play.World();
        Character boar = GameHost.Spawn("Boar")[0].GetComponent<Character>();
        Assert.Equal(300f / boar.m_health, Toughness.HealthFactor(boar), 3);
        Assert.Equal(1f, Toughness.HealthFactor(GameHost.Spawn("Wolf")[0].GetComponent<Character>()));
        Assert.Equal(1f, Toughness.HealthFactor(GameHost.Spawn("Lox")[0].GetComponent<Character>()));

        // Bond health grows 0.1 per level above 1, so level 3 gives 1.2. Damage grows 0.03 per
        // level, so level 3 gives 1.06. Tier 3 food gives 1.3.
        Assert.Equal(1f, Bond.HealthFactor(1));
        Assert.Equal(1.2f, Bond.HealthFactor(3), 4);
        Assert.Equal(1.06f, Bond.DamageFactor(3), 4);
        Assert.Equal(1.3f, Feeding.HealthFactor(3), 4);
        Assert.Equal((1.15f, 0.85f), (Resting.DamageFactor(true), Resting.DamageTakenFactor(true)));
        Assert.Equal((1f, 1f), (Resting.DamageFactor(false), Resting.DamageTakenFactor(false)));
    }

    [Fact]
    public void HoldsPushTimersOutByTheTimeHeldAndFreezeTheShownCountdown()
    {
        Player player = Play.World();
        ZDO zdo = Zdo(player);
        long until = CareZdo.Until(60f);
        // A first hold has no earlier hold to measure from, so it returns the full 1.5 s asked
        // for.
        Assert.Equal(System.TimeSpan.FromSeconds(1.5).Ticks, CareZdo.Hold(zdo, 1.5f));

        GameHost.Run(1f);
        // One second after the last hold, the hold returns that one second of elapsed time.
        Assert.Equal(1.0, System.TimeSpan.FromTicks(CareZdo.Hold(zdo, 1.5f)).TotalSeconds, 2);
        float shown = CareZdo.SecondsLeftShown(zdo, until);
        GameHost.Run(1f);
        // No hold runs between these reads, yet the shown countdown stays frozen while the real
        // one drops by the second.
        Assert.Equal(shown, CareZdo.SecondsLeftShown(zdo, until));
        Assert.Equal(shown - 1f, CareZdo.SecondsLeft(until), 2);

        // After a gap of three seconds or more a hold starts afresh.
        GameHost.Run(2f);
        Assert.Equal(System.TimeSpan.FromSeconds(1.5).Ticks, CareZdo.Hold(zdo, 1.5f));
    }
}
