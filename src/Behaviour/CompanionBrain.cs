/*
 * Steers companions on the client that owns each one; returning true lets the game's own step run,
 * and false replaces it. BeforeUpdate runs first each tick. It removes a companion whose owner has
 * been gone past the grace period, advances injury recovery, care and home life, then turns the
 * stored order into either a follow target or a patrol point. BeforeIdleMovement and BeforeFollow
 * then move the body toward that post or target. CompanionZdoOf gates every entry, so ordinary
 * creatures and companions driven elsewhere fall through to the game. The leftover timers and
 * follow gaps are per-client dictionaries.
 */
using System.Collections.Generic;
using BondedCompanion.Care;
using BondedCompanion.Companion;
using UnityEngine;

namespace BondedCompanion.Behaviour;

/// <summary>Where a companion stays or follows, and when one left without its owner is removed.</summary>
internal static class CompanionBrain
{
    // How long, in seconds, a companion whose owner has gone stays before it is removed.
    private const float LeftoverGrace = 10f;

    // How close it stops or waits.
    private const float HoldDistance = 1.5f;

    // How far off its post it walks; farther than that it runs.
    private const float RunDistance = 6f;

    // How often, in frames, it checks whether its bed has moved.
    private const int BedCheckFrames = 30;

    // How far beyond its follow gap it may fall behind before it runs to catch up.
    private const float FollowRunMargin = 7f;

    // When each companion was first seen without its owner. Not synced: every client keeps its own.
    private static readonly Dictionary<ZDOID, float> OwnerMissingSince = new();

    public static bool BeforeUpdate(MonsterAI ai)
    {
        var zdo = CompanionZdoOf(ai);
        if (zdo == null)
        {
            return true;
        }

        // The first tick without the owner only records the time. Removal waits for a later tick
        // more than LeftoverGrace past it: first seen at t=100, it is destroyed on the first
        // update after t=110. Any tick with the owner present drops the entry, so a brief return
        // restarts the clock.
        if (IsLeftover(zdo))
        {
            if (!OwnerMissingSince.TryGetValue(zdo.m_uid, out var missingFrom))
            {
                OwnerMissingSince[zdo.m_uid] = Time.time;
            }
            else if (Time.time - missingFrom > LeftoverGrace)
            {
                OwnerMissingSince.Remove(zdo.m_uid);
                BondedCompanionPlugin._log.LogInfo($"Removing {CompanionText.Name(zdo)}: its owner isn't here.");
                // Only the owning client gets here, because CompanionZdoOf returned the ZDO.
                // Returning false skips the rest of this tick for the destroyed object.
                ai.m_nview.Destroy();
                return false;
            }
        }
        else
        {
            OwnerMissingSince.Remove(zdo.m_uid);
        }
        Injury.UpdateRecovery(ai, zdo);
        CompanionCare.Update(ai, zdo);
        // Adding the ZDO's ID staggers companions across frames. With ID 7, the check runs when
        // frameCount mod 30 is 23.
        if (((Time.frameCount + (long)zdo.m_uid.ID) % BedCheckFrames) == 0)
        {
            CompanionZdo.FollowMovedBeds(zdo);
        }

        var home = CompanionZdo.IsHome(zdo);
        if (home)
        {
            HomeLife.Update(ai, zdo);
        }

        // A pet that is battered is asked to come out of combat at once: it hangs back at its
        // owner until it has healed, and is free again after.
        var order = CompanionZdo.IsInjured(zdo) && !home ? CompanionOrder.Follow : CompanionZdo.Order(zdo);

        // Nothing keeps a player's name on a companion.
        if (!string.IsNullOrEmpty(zdo.GetString(ZDOVars.s_follow, "")))
        {
            // Written only when non-empty, so an untouched ZDO is not set again every tick.
            zdo.Set(ZDOVars.s_follow, "");
        }

        if (order == CompanionOrder.Follow)
        {
            // A leftover patrol point is cleared so it does not pull the follower back to its old
            // post.
            if (ai.GetPatrolPoint(out _))
            {
                ai.ResetPatrolPoint();
            }

            // When the owner is not loaded here, the follow target becomes null.
            var owner = FindOwner(zdo);
            var ownerObject = owner != null ? owner.gameObject : null;
            if (ai.GetFollowTarget() != ownerObject)
            {
                ai.SetFollowTarget(ownerObject);
            }
        }
        else
        {
            if (ai.GetFollowTarget() != null)
            {
                ai.SetFollowTarget(null);
            }

            // At home with a bed chosen, the bed is the post; otherwise it is the guard point.
            var post = home && HomeLife.SleepSpot(zdo, out var bed) ? bed : CompanionZdo.GuardPoint(zdo);
            // 0.25 is a squared distance, so the patrol point is rewritten only when the post has
            // moved more than half a unit.
            if (!ai.GetPatrolPoint(out var current) || (current - post).sqrMagnitude > 0.25f)
            {
                ai.SetPatrolPoint(post);
            }
        }

        return true;
    }

    /// <summary>Left at its post, the beast either sleeps on the claimed bed or runs the chores
    /// that home allows.</summary>
    public static bool BeforeIdleMovement(BaseAI ai, float dt)
    {
        var zdo = CompanionZdoOf(ai);
        if (zdo == null)
        {
            return true;
        }

        Vector3 post;
        if (CompanionZdo.IsHome(zdo))
        {
            if (HomeLife.SleepSpot(zdo, out var bed))
            {
                post = bed;
            }
            else
            {
                // HomeJobs.Steer reports true when it moved the companion. That is negated so a
                // handled step returns false, and an unhandled one lets the game idle.
                return !Roles.HomeJobs.Steer(ai, zdo, dt);
            }
        }
        else if (CompanionZdo.IsInjured(zdo) || CompanionZdo.Order(zdo) == CompanionOrder.Follow)
        {
            // Injured or following, it leaves idling to the game; BeforeFollow handles the follow
            // itself.
            return true;
        }
        else
        {
            post = CompanionZdo.GuardPoint(zdo);
        }

        // Measured flat (XZ), so a height difference alone never keeps it walking. At 1 unit it
        // stops, at 4 it walks, and past 6 it runs.
        var distance = Utils.DistanceXZ(post, ai.transform.position);
        if (distance > HoldDistance)
        {
            ai.MoveTo(dt, post, 0.75f, distance > RunDistance);
        }
        else
        {
            ai.StopMoving();
        }
        return false;
    }

    /// <summary>Follows its target at a gap measured from its own body, running when it falls far
    /// behind, unless scavenging takes it elsewhere.</summary>
    public static bool BeforeFollow(BaseAI ai, GameObject target, float dt)
    {
        // With no target there is nothing to follow, so the game's own follow runs.
        var zdo = target != null ? CompanionZdoOf(ai) : null;
        if (zdo == null)
        {
            return true;
        }

        // Scavenging, when it takes charge, replaces following for this step.
        if (BondedCompanion.Roles.Scavenging.Steer(ai, zdo, target, dt))
        {
            return false;
        }

        var gap = FollowGap(ai);
        var distance = Vector3.Distance(target.transform.position, ai.transform.position);
        // With a gap of 3 it stands still under 3 units, walks from 3 to 10, and runs beyond 10
        // (gap plus FollowRunMargin).
        if (distance < gap)
        {
            ai.StopMoving();
        }
        else
        {
            ai.MoveTo(dt, target.transform.position, 0f, distance > gap + FollowRunMargin);
        }
        return false;
    }

    // The gap is what the body has to close, so it is measured off the body rather than guessed
    // at. Looked up once per prefab.
    private static readonly Dictionary<int, float> FollowGaps = new();

    /// <summary>
    /// A capsule with direction 1 stands upright along Y, so its radius is the reach. A capsule
    /// lying along X or Z reaches half its height along the ground, so the larger value is used.
    /// Example: radius 0.4, height 2, lying, scale 1.5 gives max(0.4, 1)·1.5 = 1.5, so the gap is
    /// 5. Without a capsule the radius is 0.5 and the gap is 3. The first instance's scale is
    /// cached for every instance of that prefab.
    /// </summary>
    private static float FollowGap(BaseAI ai)
    {
        var prefab = ai.m_nview.GetZDO().GetPrefab();
        if (FollowGaps.TryGetValue(prefab, out var gap))
        {
            return gap;
        }

        var radius = 0.5f;
        if (ai.TryGetComponent<CapsuleCollider>(out var collider))
        {
            var scale = ai.transform.lossyScale.x;
            radius = (collider.direction == 1 ? collider.radius : Mathf.Max(collider.radius, collider.height * 0.5f)) * scale;
        }

        gap = 2f + (2f * radius);
        FollowGaps[prefab] = gap;
        return gap;
    }

    /// <summary>The companion's own data, but only on the client that drives it.</summary>
    public static ZDO CompanionZdoOf(BaseAI ai)
    {
        var view = ai.m_nview;
        // Only the owning client gets the ZDO, so one client at a time writes orders, beds and
        // patrol points.
        if (view == null || !view.IsValid() || !view.IsOwner())
        {
            return null;
        }
        var zdo = view.GetZDO();
        return CompanionZdo.IsCompanion(zdo) ? zdo : null;
    }

    /// <summary>The online player whose companion this is, found by player ID.</summary>
    public static Player FindOwner(ZDO zdo)
    {
        // Linear scan of the players loaded on this client; null when none carries the owner's ID.
        var owner = CompanionZdo.Owner(zdo);
        foreach (var player in Player.GetAllPlayers())
        {
            if (player.GetPlayerID() == owner)
            {
                return player;
            }
        }
        return null;
    }

    /// <summary>True when the owner's character is not in the game, or, away from home, when the
    /// owner now carries a spawn key other than the companion's.</summary>
    private static bool IsLeftover(ZDO zdo)
    {
        // The owner's character must appear in the network's player list, or the companion is
        // leftover at once. At home that is the only test. Away from home, it is leftover only
        // when the owner's spawn key is known and differs from the companion's.
        var characterId = CompanionZdo.OwnerCharacter(zdo);
        var characterHere = false;
        foreach (var info in ZNet.instance.GetPlayerList())
        {
            if (info.m_characterID == characterId)
            {
                characterHere = true;
                break;
            }
        }
        if (!characterHere)
        {
            return true;
        }
        if (CompanionZdo.IsHome(zdo))
        {
            return false;
        }

        var owner = FindOwner(zdo);
        // An owner not found, or without a view or ZDO, yields null. That becomes an empty key,
        // which never counts as a mismatch.
        var sharedKey = owner != null && owner.m_nview != null ? owner.m_nview.GetZDO()?.GetString(CompanionZdo.PlayerSpawnKey, "") : null;
        var spawn = sharedKey ?? "";
        var spawnKnown = spawn.Length > 0;
        return spawnKnown && spawn != CompanionZdo.Spawn(zdo);
    }
}
