/*
 * Every CheckInterval seconds, on the driving client, it settles a home companion's post and bed.
 * By day or while injured it is ordered to stay at the nearest claimed bed of its kind, or else at
 * its guard point, with no bed set. At night it keeps or finds a free bed near that spot.
 * SleepSpot reads the bed back for the movement code, and a zero vector means none.
 */
using System.Collections.Generic;
using BondedCompanion.Care;
using BondedCompanion.Companion;
using UnityEngine;

namespace BondedCompanion.Behaviour;

/// <summary>What a companion does with itself at home: it goes in to sleep when the night does.</summary>
internal static class HomeLife
{
    // How far from the companion a claimed bed may be to count as its home spot.
    private const float HomeRange = 100f;
    // How far from its home spot a companion looks for a free bed.
    private const float BedRange = 60f;

    /// <summary>
    /// False when no environment manager exists yet, so a companion counts as in daytime until one
    /// does.
    /// </summary>
    public static bool IsNight => EnvMan.instance != null && EnvMan.IsNight();
    private const float CheckInterval = 3f;

    private static readonly Dictionary<ZDOID, float> NextCheck = new();

    /// <summary>Decides a companion's bed while it is at home. Runs only where the companion is
    /// driven, and only every few seconds.</summary>
    public static void Update(MonsterAI ai, ZDO zdo)
    {
        // A per-companion throttle; each pass schedules the next one three seconds on.
        if (NextCheck.TryGetValue(zdo.m_uid, out var next) && Time.time < next)
        {
            return;
        }
        NextCheck[zdo.m_uid] = Time.time + CheckInterval;

        var prefab = Utils.GetPrefabName(ai.gameObject);
        var owner = CompanionZdo.Owner(zdo);
        // The nearest bed within HomeRange claimed by this owner for this prefab becomes the
        // session post; without one, the stored guard point stays.
        var spot = CompanionBed.NearestClaimed(ai.transform.position, prefab, owner, HomeRange);
        var sessionPost = spot != null ? spot.transform.position : CompanionZdo.GuardPoint(zdo);

        if (!IsNight || CompanionZdo.IsInjured(zdo))
        {
            // Day, or injured: back to keeping watch at the home spot, with no bed.
            if (CompanionZdo.Order(zdo) != CompanionOrder.Stay
                || CompanionZdo.GuardPoint(zdo) != sessionPost
                || CompanionZdo.Bed(zdo) != Vector3.zero)
            {
                CompanionZdo.SetOrder(zdo, CompanionOrder.Stay, sessionPost);
            }
            return;
        }

        // Night. Keep the bed already chosen when it is still free of others and not claimed by
        // someone else; otherwise find a free one near the home spot.
        var current = CompanionZdo.Bed(zdo);
        var bed = current != Vector3.zero ? CompanionBed.At(current) : null;
        // A bed is abandoned when it no longer exists, is claimed by a different owner, or is in
        // use by another.
        if (bed == null || (bed.ClaimedBy != 0 && bed.ClaimedBy != owner) || bed.IsInUse(zdo, true))
        {
            bed = CompanionBed.FindFree(zdo, sessionPost, BedRange, false);
        }
        // With no free bed found, the zero vector is stored, which SleepSpot reads as having no
        // bed tonight.
        CompanionZdo.SetBed(zdo, bed != null ? bed.transform.position : Vector3.zero);
    }

    /// <summary>Where a companion beds down tonight, while it is asleep at home.</summary>
    public static bool SleepSpot(ZDO zdo, out Vector3 bed)
    {
        // The zero vector is the no-bed marker, so a bed exactly at the world origin would read as
        // none.
        bed = CompanionZdo.Bed(zdo);
        return bed != Vector3.zero;
    }
}
