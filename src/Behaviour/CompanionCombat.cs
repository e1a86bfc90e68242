/*
 * Replaces the monster AI's combat step for companions this client drives. Drive repeats the base
 * timers the game would run, asks Target for something to fight, and then either fights it or
 * stands down to eat, follow or idle. Each companion has one State: its target, reconsider and
 * path timers, lost-sight time, ignore list, and, while ridden, the spot where the rider let go,
 * which replaces the usual anchor and tightens the leash. Choose works down a fixed order: home
 * job, current target, attacker, threats, then the nearest enemy in range. Usable and
 * StillWorthFighting apply the leash, taming and ignore rules at every stage.
 */
using System;
using System.Collections.Generic;
using BondedCompanion.Care;
using BondedCompanion.Companion;
using BondedCompanion.Gear;
using BondedCompanion.Riding;
using BondedCompanion.Roles;
using BondedCompanion.Taming;
using UnityEngine;

namespace BondedCompanion.Behaviour;

/// <summary>The fighting brain — see <see cref="MonsterAIBrainPatch"/>.</summary>
internal static class CompanionCombat
{
    // How far from its anchor the beast looks for something to fight.
    private const float EngageRange = 20f;

    // How far from its anchor a hunter looks for something to fight.
    private const float HunterEngageRange = 30f;

    // A hunter gives up a quarry once the two are this much farther apart than its patience.
    private const float ChaseMargin = 10f;

    // How far from its anchor it keeps after a target unless it is offensive.
    private const float DefendRange = 25f;

    // How long it keeps coming after a thing out of sight, before leaving it alone.
    private const float LostSeconds = 6f;

    // How long a target it gave up on is left alone before it may be picked again.
    private const float IgnoreSeconds = 10f;

    // How far from where the rider stopped it a ridden one will chase.
    private const float MountedRange = 12f;

    // How often it reconsiders what to attack while it already has one.
    private const float ChooseInterval = 0.5f;

    // How often it asks the ground whether it can still get to its target.
    private const float PathInterval = 1f;

    /// <summary>Returns false when it didn't run, so vanilla does.</summary>
    public static bool Drive(MonsterAI ai, float dt, out bool result)
    {
        // result is what the replaced step reports; Drive's own return says whether it handled the
        // step at all.
        result = true;
        var zdo = CompanionBrain.CompanionZdoOf(ai);
        if (zdo == null)
        {
            return false;
        }

        var state = StateOf(zdo);
        var ridden = Riding.RideControls.IsRidden(ai);
        // While the rider steers, the game drives. StandPoint is cleared so the spot is taken
        // afresh when steering stops.
        if (ridden && Riding.RideControls.IsSteering(ai.m_tamable.m_saddle))
        {
            state.StandPoint = null;
            return false;
        }
        if (!ridden)
        {
            state.StandPoint = null;
        }
        else
        {
            // Set only on the first unsteered ridden tick, so the mounted leash is measured from
            // where the rider stopped. Dismounting clears it.
            state.StandPoint ??= ai.transform.position;
        }

        if (!BaseUpdate(ai, dt))
        {
            // Not valid or not the owner: the step counts as handled but reports false, as the
            // game's base update would.
            result = false;
            return true;
        }

        var humanoid = ai.m_character as Humanoid;
        var target = Target(ai, zdo, dt);
        // The choice is written into the AI's own target fields so its attack selection sees it.
        // The static target is cleared so only the chosen creature is aimed at.
        ai.m_targetCreature = target;
        ai.m_targetStatic = null;
        ai.SetTargetInfo(target != null ? target.GetZDOID() : ZDOID.None);
        // Only humanoids pick a weapon; any other companion gets null and so always stands down
        // here.
        var weapon = target != null && humanoid != null ? ai.SelectBestAttack(humanoid, dt) : null;

        // Nothing to fight, or no weapon meant for enemies: stand down and go back to eating,
        // following or idling.
        if (weapon == null || weapon.m_shared.m_aiTargetType != ItemDrop.ItemData.AiTarget.Enemy)
        {
            if (ai.IsAlerted())
            {
                ai.SetAlerted(false);
            }
            ai.ChargeStop();
            // A ridden one halts in place rather than wandering off to follow or idle under its
            // rider.
            if (ridden)
            {
                ai.StopMoving();
                return true;
            }
            // When this returns true, the step is spent on eating.
            if (humanoid != null && ai.UpdateConsumeItem(humanoid, dt))
            {
                return true;
            }
            if (ai.m_follow != null)
            {
                ai.Follow(ai.m_follow, dt);
            }
            else
            {
                ai.IdleMovement(dt);
            }
            return true;
        }

        Fight(ai, target, weapon, dt);
        return true;
    }

    /// <summary>What vanilla BaseAI.UpdateAI does before it decides anything at all.</summary>
    private static bool BaseUpdate(MonsterAI ai, float dt)
    {
        // Mirrors the game's per-tick bookkeeping (take-off, jump and random-move timers,
        // regeneration, time since hurt), which the replaced step would otherwise skip.
        if (!ai.m_nview.IsValid() || !ai.m_nview.IsOwner())
        {
            return false;
        }
        ai.UpdateTakeoffLanding(dt);
        if (ai.m_jumpInterval > 0f)
        {
            ai.m_jumpTimer += dt;
        }
        if (ai.m_randomMoveUpdateTimer > 0f)
        {
            ai.m_randomMoveUpdateTimer -= dt;
        }
        ai.UpdateRegeneration(dt);
        ai.m_timeSinceHurt += dt;
        return true;
    }

    private static void Fight(MonsterAI ai, Character target, ItemDrop.ItemData weapon, float dt)
    {
        if (!ai.IsAlerted())
        {
            ai.SetAlerted(true);
        }

        var targetPos = target.transform.position;
        // Distance to the target's surface, not its centre, to compare with the weapon's attack
        // range.
        var distance = Vector3.Distance(targetPos, ai.transform.position) - target.GetRadius();
        var sees = ai.CanSeeTarget(target);
        if (distance > weapon.m_shared.m_aiAttackRange || !sees)
        {
            // It leads a moving target. For a target at 4 m/s with an intercept time of 2, the
            // lead is 8 units. The lead is used only while farther than 2 units (a quarter of the
            // lead); closer, it heads straight in. An unseen target within range is also chased.
            var prediction = target.GetVelocity() * ai.m_interceptTime;
            var goal = distance > prediction.magnitude / 4f ? targetPos + prediction : targetPos;
            ai.MoveTo(dt, goal, 0f, true);
            return;
        }

        ai.StopMoving();
        ai.LookAt(target.GetTopPoint());
        // Every gate must pass: weapon cooldown, the body's minimum attack interval, no attack in
        // progress, not taking off, and facing within the weapon's angle.
        if (Time.time - weapon.m_lastAttackTime > weapon.m_shared.m_aiAttackInterval
            && ai.m_character.GetTimeSinceLastAttack() >= ai.m_minAttackInterval
            && !ai.m_character.InAttack()
            && !ai.IsTakingOff()
            && ai.IsLookingAt(targetPos, weapon.m_shared.m_aiAttackMaxAngle, weapon.m_shared.m_aiInvertAngleCheck))
        {
            ai.DoAttack(target, false);
        }
    }

    // Per companion, not synced: each client fights the beasts it is driving.
    private static readonly Dictionary<ZDOID, State> States = new();

    /// <summary>
    /// Created on first use; entries stay for the life of the session.
    /// </summary>
    private static State StateOf(ZDO zdo)
    {
        if (!States.TryGetValue(zdo.m_uid, out var state))
        {
            state = new State();
            States[zdo.m_uid] = state;
        }
        return state;
    }

    /// <summary>Picks something to fight, or nothing. A target is dropped, and left alone for a
    /// while, once it is past the leash or has been out of sight or reach too long.</summary>
    private static Character Target(MonsterAI ai, ZDO zdo, float dt)
    {
        var state = StateOf(zdo);
        // Injured, it drops its target without marking it ignored, so it may pick it again once
        // healed.
        if (CompanionZdo.IsInjured(zdo))
        {
            state.Target = null;
            return null;
        }

        // Ridden, it anchors on the spot the rider stopped; otherwise on its follow target, its
        // post, or where it stands.
        var anchor = state.StandPoint ?? Anchor(ai);
        var role = RolePerks.ActiveRole(zdo);
        var mode = CompanionZdo.Combat(zdo);
        var mounted = state.StandPoint != null;
        var mountedLeash = mounted ? MountedRange : float.MaxValue;
        // Example: a mounted hunter gets min(12, 40) = 12; an unmounted defensive default gets
        // min(MaxValue, 25) = 25.
        var cap = Mathf.Min(mountedLeash, Leash(zdo, role, mode));

        var target = state.Target;
        if (target != null && !StillWorthFighting(ai, state, target, anchor, cap, dt))
        {
            // A dropped target is left alone for IgnoreSeconds. Usable enforces this until the
            // time passes.
            state.Ignored[target] = Time.time + IgnoreSeconds;
            target = null;
        }
        // It reconsiders every ChooseInterval, or at once when it has no target.
        if (Time.time >= state.NextChoose || target == null)
        {
            state.NextChoose = Time.time + ChooseInterval;
            var picked = Choose(ai, zdo, state, target, anchor, role, mode, cap, mountedLeash);
            // A new target restarts the lost timer and path tracking, so the old target's history
            // is not carried over.
            if (picked != target)
            {
                state.LostFor = 0f;
                state.HasPath = true;
                state.NextPathCheck = 0f;
            }
            target = picked;
        }
        state.Target = target;
        return target;
    }

    private static Character Choose(MonsterAI ai, ZDO zdo, State state, Character current, Vector3 anchor, PetRole role,
        CombatMode mode, float cap, float mountedLeash)
    {
        // A home job target outranks any fight.
        var work = HomeJobs.JobTarget(ai, zdo, current);
        if (work != null)
        {
            return work;
        }

        if (current != null)
        {
            // A healer lets go of a current target that is no longer a threat; every other role
            // keeps it.
            if (role != PetRole.Healer || CombatModes.IsThreat(current))
            {
                return current;
            }

            current = null;
        }

        // What hit it is the fight to finish, whatever else is within earshot.
        var attacker = CombatModes.AttackerOf(zdo);
        // The attacker is taken whatever the mode, even passive, as long as it is usable within
        // the leash.
        if (attacker != null && Usable(ai, state, attacker, anchor, cap))
        {
            return attacker;
        }

        // Passive never starts a fight; it only answers its attacker or keeps a target it already
        // has.
        if (mode == CombatMode.Passive)
        {
            return current;
        }

        // Current threats come next; a defensive one, or one that already has a target, stops here.
        var watch = Nearest(ai, state, CombatModes.CurrentThreats(), anchor, cap, _ => true);
        if (watch != null || mode == CombatMode.Defensive || current != null)
        {
            return watch ?? current;
        }

        var engage = role switch
        {
            PetRole.Hunter => HunterEngageRange,
            PetRole.Healer => RolePerks.HealerRange(zdo),
            _ => EngageRange,
        };
        // The last step scans every character within the smaller of the engage range and the
        // mounted leash. It keeps only what it can sense and, for roles other than hunter, what
        // Seeks allows.
        return Nearest(ai, state, Character.GetAllCharacters(), anchor, Mathf.Min(mountedLeash, engage), other =>
            ai.CanSenseTarget(other) && (role == PetRole.Hunter || Seeks(other)));
    }

    private static bool Seeks(Character other)
    {
        // Non-hunters pass over the AnimalsVeg faction and anything asleep.
        var otherBase = other.GetBaseAI();
        return other.GetFaction() != Character.Faction.AnimalsVeg && (otherBase == null || !otherBase.IsSleeping());
    }

    private static bool StillWorthFighting(MonsterAI ai, State state, Character target, Vector3 anchor, float leash, float dt)
    {
        if (!Usable(ai, state, target, anchor, leash))
        {
            return false;
        }
        // The pathing query runs at most once per PathInterval; between checks the last answer
        // stands.
        if (Time.time >= state.NextPathCheck)
        {
            state.NextPathCheck = Time.time + PathInterval;
            state.HasPath = ai.HavePath(target.transform.position);
        }
        var seen = ai.CanSeeTarget(target) || ai.CanHearTarget(target);
        // The lost timer grows while it neither sees nor hears the target, or has no path to it,
        // and resets only when both hold. After six seconds lost, the target is dropped.
        state.LostFor = seen && state.HasPath ? 0f : state.LostFor + dt;
        return state.LostFor < LostSeconds;
    }

    private static bool Usable(MonsterAI ai, State state, Character other, Vector3 anchor, float leash)
    {
        // Rejects the dead, creatures marked to be skipped, non-enemies, and anything farther from
        // the anchor than the leash.
        if (other == null || other.IsDead() || other.m_aiSkipTarget || !BaseAI.IsEnemy(ai.m_character, other)
            || Vector3.Distance(other.transform.position, anchor) > leash)
        {
            return false;
        }

        // A creature being tamed is left alone while it is calm or hungry.
        if (other.TryGetComponent<Tameable>(out var tameable))
        {
            // Calm or hungry taming states leave the creature alone; any other state, or one with
            // no Tameable, may be fought.
            var tameState = TameProgress.StateOf(tameable);
            if (tameState == TameProgress.State.Calm || tameState == TameProgress.State.Hungry)
            {
                return false;
            }
        }
        // An expired ignore entry is removed the first time it is checked.
        if (state.Ignored.TryGetValue(other, out var until))
        {
            if (Time.time < until)
            {
                return false;
            }
            state.Ignored.Remove(other);
        }
        return true;
    }

    /// <summary>
    /// The range filter measures from the anchor, but the ranking measures from the companion's own
    /// position. Returns null when nothing passes.
    /// </summary>
    private static Character Nearest(
        MonsterAI ai, State state, IEnumerable<Character> candidates, Vector3 anchor, float range, Func<Character, bool> wanted)
    {
        Character best = null;
        var bestDistance = float.MaxValue;
        foreach (var other in candidates)
        {
            if (!Usable(ai, state, other, anchor, range) || !wanted(other))
            {
                continue;
            }
            var distance = Vector3.Distance(other.transform.position, ai.transform.position);
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = other;
            }
        }
        return best;
    }

    private static Vector3 Anchor(MonsterAI ai) =>
        ai.m_follow != null ? ai.m_follow.transform.position : PostOrHere(ai);

    private static Vector3 PostOrHere(MonsterAI ai) =>
        ai.GetPatrolPoint(out var post) ? post : ai.transform.position;

    /// <summary>
    /// An active home job sets the leash at its range plus ChaseMargin. Otherwise a hunter gets 40,
    /// a healer its heal range plus 10, an offensive companion 30, and any other 25.
    /// </summary>
    private static float Leash(ZDO zdo, PetRole role, CombatMode mode)
    {
        if (HomeJobs.Job(zdo) != PetRole.None)
        {
            return HomeJobs.Range(zdo) + ChaseMargin;
        }

        return role switch
        {
            PetRole.Hunter => HunterEngageRange + ChaseMargin,
            PetRole.Healer => RolePerks.HealerRange(zdo) + ChaseMargin,
            _ => mode == CombatMode.Offensive ? HunterEngageRange : DefendRange,
        };
    }

    private sealed class State
    {
        public Character Target;
        public float LostFor;
        public float NextChoose;

        /// <summary>Where the rider stopped it; everything in combat reads this instead of the
        /// companion's own post.</summary>
        public Vector3? StandPoint;
        public float NextPathCheck;
        /// <summary>
        /// Starts true, so a new target is not counted as lost before its first path check.
        /// </summary>
        public bool HasPath = true;
        /// <summary>
        /// Maps each given-up target to the game time it may be picked again.
        /// </summary>
        public readonly Dictionary<Character, float> Ignored = new();
    }
}
