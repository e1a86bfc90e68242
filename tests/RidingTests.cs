/* Riding: a player rides a saddled companion (Lox, Asksvin, Moose) with the keys: steering relative to the camera,
 * jump and charge, the mount's own attacks, who may mount and what dismounting leaves, and the riding key hints;
 * then the rules beneath: speed choice, weapon choice and stamina costs. */
using System.Linq;
using BondedCompanion.Riding;
using UnityEngine;
using Xunit;

namespace BondedCompanion.Tests;

/// <summary>
/// Each fact boots a fresh world through Play.World and drives the ridden mount only by held keys
/// and elapsed game time, then reads positions, stamina and shown text to check the result.
/// </summary>
public class RidingTests
{
    /// <summary>
    /// Key under which the mount's ZDO stores its stamina; StaminaOf reads it.
    /// </summary>
    static readonly int Stamina = "stamina".GetStableHashCode();

    /// <summary>A tame of that species (bonded when asked) in front of the player, saddled and mounted.</summary>
    static Sadle Ride(Player player, string species, bool bond = true)
    {
        // A bonded mount comes from Play.Companion, which already tames it. An unbonded one is
        // spawned wild and tamed with the console "tame" on the next line, which relies on dev
        // commands already being on from an earlier bonded Ride in the same test.
        Character creature = bond ? Play.Companion(species) : GameHost.Spawn(species)[0].GetComponent<Character>();
        if (!bond) Play.Say("tame");
        Tameable tameable = creature.GetComponent<Tameable>();
        // Using a cloned saddle item saddles the tame without taking anything from the player's
        // inventory. Interacting with the saddle then mounts, and the short run lets the mount
        // take effect before the saddle is returned.
        tameable.UseItem(player, tameable.m_saddleItem.m_itemData.Clone());
        tameable.m_saddle.Interact(player, false, false);
        GameHost.Run(0.1f);
        return tameable.m_saddle;
    }

    /// <summary>
    /// Falls back to the saddle's maximum when the ZDO holds no stamina yet, so a freshly saddled
    /// mount reads as full.
    /// </summary>
    static float StaminaOf(Sadle saddle) => saddle.m_nview.GetZDO().GetFloat(Stamina, saddle.GetMaxStamina());

    /// <summary>Holds the keys for that long, then lets go.</summary>
    static void Hold(float seconds, params KeyCode[] keys)
    {
        // Every key is pressed before time runs, so combinations such as W with LeftShift act
        // together.
        foreach (KeyCode key in keys) Input.Press(key);
        GameHost.Run(seconds);
        foreach (KeyCode key in keys) Input.Release(key);
        // The brief run after release lets the game see the keys go up before the caller asserts.
        GameHost.Run(0.04f);
    }

    /// <summary>
    /// Steering is camera-relative, so aiming the camera 10 m from the rider's eye along a
    /// direction sets which way the keys move the mount.
    /// </summary>
    static void Look(Player player, Vector3 direction) => GameHost.LookAt(GameCamera.instance.EyePoint(player) + direction * 10f);

    /// <summary>A wild lox (sturdy enough to show a hit) close in front of the mount.</summary>
    static Character Target(Character mount)
    {
        Character target = GameHost.Spawn("Lox")[0].GetComponent<Character>();
        // Placing the target at the sum of both radii plus 1 m keeps it just within reach without
        // overlapping the mount.
        target.transform.position = mount.transform.position + mount.transform.forward * (mount.GetRadius() + target.GetRadius() + 1f);
        return target;
    }

    [Fact]
    public void MountMovesWithTheCameraWalksRunsTurnsAndAutoWalks()
    {
        Player player = Play.World();
        Sadle saddle = Ride(player, "Asksvin");
        Transform mount = saddle.m_character.transform;
        // With the camera facing +x, W should move the mount along x only, which the next
        // assertion checks with a 0.1 tolerance on z.
        Look(player, Vector3.right);

        Vector3 start = mount.position;
        Hold(0.5f, KeyCode.W);
        Vector3 walked = mount.position - start;
        Assert.True(walked.x > 0.5f && Mathf.Abs(walked.z) < 0.1f, "walked " + walked);

        start = mount.position;
        Hold(0.5f, KeyCode.W, KeyCode.LeftShift);
        // Running must cover at least 1.3 times the walked distance over the same 0.5 s.
        Assert.True((mount.position - start).x > walked.x * 1.3f, "ran " + (mount.position - start));

        Look(player, Vector3.back);
        start = mount.position;
        // Holding block with no move key turns the mount in place toward the camera, here facing
        // back, without moving it.
        Hold(0.5f, KeyCode.Mouse1);
        Assert.True(Vector3.Distance(start, mount.position) < 0.01f);
        Assert.True(Vector3.Angle(mount.forward, Vector3.back) < 5f);

        // A tap of Q starts auto-walk. The mount now faces -z, so the distance is start.z minus
        // the new z, expected between 0.5 and 1.2 times the walk. The second tap stops it.
        Hold(0.02f, KeyCode.Q);
        start = mount.position;
        GameHost.Run(0.5f);
        Assert.InRange(start.z - mount.position.z, 0.5f, walked.x * 1.2f);
        Hold(0.02f, KeyCode.Q);
        start = mount.position;
        GameHost.Run(0.5f);
        Assert.True(Vector3.Distance(start, mount.position) < 0.01f);
    }

    [Fact]
    public void JumpKeyJumpsForStaminaLoxChargesAndMooseJumpsHigher()
    {
        Player player = Play.World();
        Sadle lox = Ride(player, "Lox");
        Character boar = Target(lox.m_character);
        int hits = 0;
        boar.m_onDamaged += (_, _) => hits++;
        Vector3 start = lox.m_character.transform.position;

        // On a lox the jump key is a charge: it leaves stamina at 75, moves the lox more than 3 m
        // forward, and hits the target exactly once.
        Hold(0.02f, KeyCode.Space);
        GameHost.Run(1f);
        Assert.Equal(75f, StaminaOf(lox), 1);
        Assert.True(Vector3.Dot(lox.m_character.transform.position - start, lox.m_character.transform.forward) > 3f);
        Assert.Equal(1, hits);
        Assert.True(boar.GetHealth() < boar.GetMaxHealth());

        // E dismounts, which leaves the player with no doodad controller, so the unbonded mounts
        // can be ridden next.
        Hold(0.02f, KeyCode.E);
        Assert.Null(player.GetDoodadController());
        float asksvin = Peak(Ride(player, "Asksvin", bond: false), out float spent);
        // An Asksvin jump costs 10 stamina, and a Moose must rise more than 1.5 times as high.
        Assert.Equal(10f, spent, 1);
        Hold(0.02f, KeyCode.E);
        Assert.True(Peak(Ride(player, "Moose", bond: false), out _) > asksvin * 1.5f);
    }

    /// <summary>How high a ridden mount gets on the jump key, and the stamina it spent.</summary>
    static float Peak(Sadle saddle, out float spent)
    {
        // peak starts at 0, so a mount that never rises above its starting height reports 0.
        float ground = saddle.m_character.transform.position.y, peak = 0f, before = StaminaOf(saddle);
        Input.Press(KeyCode.Space);
        for (int i = 0; i < 60; i++)
        {
            GameHost.Run(0.02f);
            // The key is released after the first 20 ms step, so this is a single tap. The loop
            // samples height over 60 steps, about 1.2 s of game time.
            Input.Release(KeyCode.Space);
            peak = Mathf.Max(peak, saddle.m_character.transform.position.y - ground);
        }
        spent = before - StaminaOf(saddle);
        return peak;
    }

    [Fact]
    public void AttackKeyMakesTheMountAttackWithItsOwnWeapon()
    {
        Player player = Play.World();
        Sadle saddle = Ride(player, "Asksvin");
        Humanoid mount = (Humanoid)saddle.m_character;
        Character boar = Target(mount);
        Look(player, boar.transform.position - mount.transform.position);

        // The primary attack key makes the mount bite with its own weapon at a cost of 8 stamina
        // from full. The rider's previous and current attacks stay null.
        Hold(0.02f, KeyCode.Mouse0);
        Assert.Equal("Asksvin_Bite", mount.GetCurrentWeapon().m_dropPrefab.name);
        Assert.True(boar.GetHealth() < boar.GetMaxHealth());
        Assert.Equal(92f, StaminaOf(saddle), 1);
        Assert.Null(player.m_previousAttack ?? player.m_currentAttack);
    }

    [Fact]
    public void OnlyTheOwnerRidesAndTheMountHoldsStillAndIsLeftWhereDismounted()
    {
        Player player = Play.World();
        Character asksvin = Play.Companion("Asksvin");
        ZDO zdo = asksvin.m_nview.GetZDO();
        Tameable tameable = asksvin.GetComponent<Tameable>();
        tameable.UseItem(player, tameable.m_saddleItem.m_itemData.Clone());
        int owner = "bondedcompanion_owner".GetStableHashCode();
        // Writing another owner id into the owner key makes the saddle refuse the player with the
        // not-yours message.
        zdo.Set(owner, 42L);
        tameable.m_saddle.Interact(player, false, false);
        GameHost.Run(0.1f);
        Assert.Contains(Play.Text("$bondedcompanion_ride_not_yours"), GameHost.Shown);
        Assert.Null(player.GetDoodadController());

        zdo.Set(owner, player.GetPlayerID());
        // Guard is ordered while looking 3 m behind the player. Once mounted, the Asksvin must
        // stay put for a second, so the guard order does not pull it away while ridden.
        GameHost.LookAt(player.transform.position + Vector3.back * 3f);
        Play.Say("companion guard");
        tameable.m_saddle.Interact(player, false, false);
        GameHost.Run(0.1f);
        Vector3 start = asksvin.transform.position;
        GameHost.Run(1f);
        Assert.True(Vector3.Distance(start, asksvin.transform.position) < 0.01f);

        Hold(0.5f, KeyCode.W);
        Hold(0.02f, KeyCode.E);
        Assert.Null(player.GetDoodadController());
        // After riding forward and dismounting, the stored order is still 2 and the guard point
        // has moved to where the mount was left.
        Assert.Equal(2, zdo.GetInt("bondedcompanion_order".GetStableHashCode()));
        Assert.True(Vector3.Distance(asksvin.transform.position, zdo.GetVec3("bondedcompanion_guard_point".GetStableHashCode(), Vector3.zero)) < 0.1f);
    }

    [Fact]
    public void RidingWithTheKeyboardShowsRidingKeyHintsAboveTheGames()
    {
        Player player = Play.World();
        Ride(player, "Lox");
        GameHost.Run(0.1f);
        Transform panel = KeyHints.instance.transform.Find("BondedCompanion_RideHints");
        Assert.True(panel.gameObject.activeInHierarchy);
        var labels = panel.GetComponentsInChildren<TMPro.TextMeshProUGUI>().Select(text => text.text).ToList();
        // Assert.Subset takes the panel's labels as the superset, so all five names must appear
        // among them. Extra labels are allowed.
        Assert.Subset(labels.ToHashSet(), new[] { "Get off", "Charge", "Bite", "Stomp", "Move" }.ToHashSet());
        // The game's own combat hints are hidden while the riding panel shows.
        Assert.False(KeyHints.instance.m_combatHints.activeSelf);

        Hold(0.02f, KeyCode.E);
        Assert.False(panel.gameObject.activeInHierarchy);
    }

    [Fact]
    public void WithoutTheGamesHintLayoutItLogsOnceAndShowsNoRidingHints()
    {
        Player player = Play.World();
        // Removing the Keyboard child from the build hints breaks the layout the riding panel is
        // built from.
        Object.DestroyImmediate(KeyHints.instance.m_buildHints.transform.Find("Keyboard").gameObject);
        Ride(player, "Lox");
        GameHost.Run(0.2f);
        // Over 0.2 s of frames, the warning must appear exactly once and no panel may be created.
        Assert.Single(Play.Log, line => line.Contains("Vanilla key hints layout not as expected"));
        Assert.Null(KeyHints.instance.transform.Find("BondedCompanion_RideHints"));
    }

    [Fact]
    public void SpeedFollowsTheSticksRunKeyAndBlock()
    {
        Player player = Play.World();
        Sadle saddle = Ride(player, "Asksvin");
        // The look vector is pitched down, yet forward movement yields exactly Vector3.forward, so
        // only the horizontal part of the look steers.
        Vector3 look = new Vector3(0f, -0.5f, 1f);
        void Steer(Vector3 move, bool run, bool block, Sadle.Speed speed, Vector3 direction)
        {
            Assert.False(RideControls.ApplyControls(saddle, move, look, run, false, block));
            Assert.Equal(speed, saddle.m_speed);
            Assert.Equal(direction, saddle.m_controlDir);
        }
        Steer(Vector3.forward, false, false, Sadle.Speed.Walk, Vector3.forward);
        Steer(Vector3.forward, true, false, Sadle.Speed.Run, Vector3.forward);
        Steer(Vector3.right, false, true, Sadle.Speed.Walk, Vector3.right);
        // Block with no stick turns to the look direction. A stick deflection of 0.05 counts as
        // none and stops the mount even while running.
        Steer(Vector3.zero, false, true, Sadle.Speed.Turn, Vector3.forward);
        Steer(Vector3.right * 0.05f, true, false, Sadle.Speed.Stop, Vector3.zero);
    }

    [Fact]
    public void EachMountShowsItsWeaponByButtonAndRunning()
    {
        Play.World();
        Play.Say("devcommands");
        Character Spawned(string species) => GameHost.Spawn(species)[0].GetComponent<Character>();
        Character lox = Spawned("Lox"), moose = Spawned("Moose"), asksvin = Spawned("Asksvin");
        string Label(Character mount, bool heavy, bool running) => Play.Text(MountAttacks.Label(mount, heavy, running));
        Assert.Equal("Bite", Label(lox, false, true));
        Assert.Equal("Stomp", Label(lox, true, false));
        Assert.Equal("Kick", Label(moose, false, false));
        Assert.Equal("Horn charge", Label(moose, false, true));
        Assert.Equal("Horn sweep", Label(moose, true, true));
        Assert.Equal("Pounce", Label(asksvin, false, true));
        // A species with no mount attacks, here a Boar, gets no label at all, not an empty one.
        Assert.Null(MountAttacks.Label(Spawned("Boar"), false, false));
    }

    [Fact]
    public void AttacksAndJumpsCostStaminaAndNeedMoreThanTheirCost()
    {
        Player player = Play.World();
        Sadle saddle = Ride(player, "Asksvin");
        Humanoid mount = (Humanoid)saddle.m_character;
        float Spend(params KeyCode[] keys)
        {
            // Waits 0.6 s before taking the starting reading, so only the drop across the key
            // press is measured.
            GameHost.Run(0.6f);
            float before = StaminaOf(saddle);
            Hold(0.02f, keys);
            return before - StaminaOf(saddle);
        }
        // The heavy key, Mouse2, headbutts for 18 stamina. Running and attacking pounces instead,
        // for a cost between 15 and 16.
        Assert.Equal(18f, Spend(KeyCode.Mouse2), 1);
        Assert.Equal("Asksvin_Headbutt", mount.GetCurrentWeapon().m_dropPrefab.name);

        Input.Press(KeyCode.W);
        Input.Press(KeyCode.LeftShift);
        Assert.InRange(Spend(KeyCode.Mouse0), 15f, 16f);
        Assert.Equal("Asksvin_Pounce", mount.GetCurrentWeapon().m_dropPrefab.name);
        // Pressing W and LeftShift again through Hold releases them afterwards, ending the run.
        Hold(0.02f, KeyCode.W, KeyCode.LeftShift);

        // Stamina equal to the cost is not enough: with exactly 18 the headbutt spends nothing,
        // and with exactly 10 the jump spends nothing and the mount stays on the ground.
        saddle.SetStamina(18f);
        Assert.Equal(0f, Spend(KeyCode.Mouse2));
        saddle.SetStamina(10f);
        Assert.Equal(0f, Spend(KeyCode.Space));
        Assert.True(saddle.m_character.IsOnGround());
    }

    [Fact]
    public void APetAtHomeIsTakenAlongBeforeItIsRidden()
    {
        Player player = Play.World();
        GameObject bed = GameHost.Spawn("bondedcompanion_bed_asksvin")[0];
        // Interacting with the bed claims it. Holding H for 2.2 s then sets the bonded Asksvin's
        // home flag.
        player.Interact(bed, false, false);
        GameHost.LookAt(player.transform.position + Vector3.right * -3f);
        Character asksvin = Play.Companion("Asksvin");
        Hold(2.2f, KeyCode.H);
        ZDO zdo = asksvin.m_nview.GetZDO();
        Assert.True(zdo.GetBool("bondedcompanion_home".GetStableHashCode()));

        Tameable tameable = asksvin.GetComponent<Tameable>();
        tameable.UseItem(player, tameable.m_saddleItem.m_itemData.Clone());
        // Mounting a pet at home clears its home flag, shows the took-along message, and makes the
        // saddle the player's controller.
        tameable.m_saddle.Interact(player, false, false);
        GameHost.Run(0.1f);
        Assert.False(zdo.GetBool("bondedcompanion_home".GetStableHashCode()));
        Assert.Contains(Play.Text("$bondedcompanion_took_along", "Asksvin"), GameHost.Shown);
        Assert.Same(tameable.m_saddle, player.GetDoodadController());
    }
}
