/*
 * Copies a companion's state from its ZDO into a record and builds a new tame from a record.
 * Snapshot turns timestamps into seconds left or passed, and Spawn turns them back into timestamps
 * from the current network time. Each Spawn gives the record a new spawn id, so any earlier copy
 * no longer matches it. Despawn removes the body, or the bare ZDO when nothing is loaded.
 */
using System;
using BondedCompanion.Care;
using BondedCompanion.Roles;
using BondedCompanion.Gear;
using UnityEngine;

namespace BondedCompanion.Companion;

/// <summary>
/// Copies a companion's state into its record and brings it back from that record as an ordinary tame.
/// </summary>
internal static class CompanionSpawner
{
    /// <summary>Copies the companion's current state into its record.</summary>
    public static void Snapshot(ZDO zdo, CompanionRecord record)
    {
        GameObject? prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
        if (prefab != null)
        {
            // The name is only updated when the prefab resolves, so an unknown prefab keeps the
            // earlier name.
            record.Prefab = prefab.name;
        }

        record.Name = zdo.GetString(ZDOVars.s_tamedName);
        record.NameAuthor = zdo.GetString(ZDOVars.s_tamedNameAuthor);
        // A level below 1, or a missing one, is saved as 1.
        record.Level = Math.Max(1, zdo.GetInt(ZDOVars.s_level, 1));
        record.Health = zdo.GetFloat(ZDOVars.s_health);
        record.Saddle = zdo.GetBool(ZDOVars.s_haveSaddleHash);
        record.Order = (int)CompanionZdo.Order(zdo);
        record.Combat = (int)CompanionZdo.Combat(zdo);
        // The guard point and its world are only updated for orders other than follow; for follow,
        // the earlier values are kept.
        if (record.Order != (int)CompanionOrder.Follow)
        {
            record.GuardPosition = CompanionZdo.GuardPoint(zdo);
            record.GuardWorld = ZNet.instance.GetWorldUID();
        }

        long until = CompanionZdo.InjuredUntil(zdo);
        // Zero means not injured. Otherwise the time left is saved, at least one second, so an
        // injury with 30 s left is saved as 30.
        record.InjuredSeconds = until == 0 ? 0f : Mathf.Max(1f, (float)(new DateTime(until) - ZNet.instance.GetTime()).TotalSeconds);

        record.Gear = PetGear.Save(zdo);
        record.Pouch = Pouch.Save(zdo);
        record.BondXp = CareZdo.BondXp(zdo);
        record.WellFedTier = CareZdo.WellFedTier(zdo);
        record.WellFedSeconds = record.WellFedTier > 0 ? CareZdo.SecondsLeft(CareZdo.WellFedUntil(zdo)) : 0f;
        record.RestedSeconds = CareZdo.SecondsLeft(CareZdo.RestedUntil(zdo));
        record.ContentSeconds = CareZdo.SecondsLeft(CareZdo.ContentUntil(zdo));

        long fed = zdo.GetLong(ZDOVars.s_tameLastFeeding, 0L);
        // Without a feeding time, the maximum value is saved; otherwise the seconds since feeding,
        // at least zero.
        record.SecondsSinceFed = fed == 0 ? float.MaxValue : Mathf.Max(0f, (float)(ZNet.instance.GetTime() - new DateTime(fed)).TotalSeconds);
    }

    /// <summary>Brings the companion into the world near the player, returning its ZDO.</summary>
    public static ZDO? Spawn(CompanionRecord record, Player owner, Vector3 position)
    {
        GameObject? prefab = ZNetScene.instance.GetPrefab(record.Prefab);
        // The prefab needs both Tameable and MonsterAI, because both are used below.
        if (prefab == null || prefab.GetComponent<Tameable>() == null || prefab.GetComponent<MonsterAI>() == null)
        {
            BondedCompanionPlugin._log.LogWarning($"Can't place the companion: there's no tameable creature called {record.Prefab}.");
            return null;
        }

        // The body faces the player; Flat removes the height difference first.
        Quaternion rotation = Quaternion.LookRotation(Flat(owner.transform.position - position));
        GameObject instance = UnityEngine.Object.Instantiate(prefab, position, rotation);
        ZNetView view = instance.GetComponent<ZNetView>();
        Character character = instance.GetComponent<Character>();
        MonsterAI ai = instance.GetComponent<MonsterAI>();
        Tameable tameable = instance.GetComponent<Tameable>();
        ZDO zdo = view.GetZDO();

        // A new spawn id every time, in 32 hex digits without dashes; copies carrying an older id
        // stop matching the record.
        record.Spawn = Guid.NewGuid().ToString("N");
        CompanionZdo.SetOwner(zdo, owner, record.Id, record.Spawn);
        CompanionZdo.SetCombat(zdo, (CombatMode)record.Combat);
        // Its order and guard point only carry over in the world where the guard point was set.
        bool here = record.GuardWorld == ZNet.instance.GetWorldUID();
        // In another world the order falls back to 0, follow, and the guard point becomes the
        // spawn position.
        CompanionOrder order = (CompanionOrder)(here ? record.Order : (int)CompanionOrder.Follow);
        CompanionZdo.SetOrder(zdo, order, here ? record.GuardPosition : position);
        PetGear.Load(zdo, record.Gear);
        Pouch.Load(zdo, record.Pouch);
        CareZdo.SetBondXp(zdo, record.BondXp);
        if (record.WellFedTier > 0 && record.WellFedSeconds > 0f)
        {
            CareZdo.SetWellFed(zdo, record.WellFedTier, CareZdo.Until(record.WellFedSeconds));
        }
        // Rest and contentment are always written, from whatever seconds were saved.
        CareZdo.SetRestedUntil(zdo, CareZdo.Until(record.RestedSeconds));
        CareZdo.SetContentUntil(zdo, CareZdo.Until(record.ContentSeconds));

        // The level is set before health, so health is capped below by the maximum read
        // afterwards.
        character.SetLevel(record.Level);
        ai.MakeTame();

        // Restore its name and clear any follow target.
        zdo.Set(ZDOVars.s_tamedName, record.Name ?? "");
        zdo.Set(ZDOVars.s_tamedNameAuthor, record.NameAuthor ?? "");
        // An empty follow target is written so no earlier target carries over.
        zdo.Set(ZDOVars.s_follow, "");

        if (record.Saddle && tameable.m_saddle != null)
        {
            zdo.Set(ZDOVars.s_haveSaddleHash, true);
            tameable.SetSaddle(true);
        }
        // Seconds under ten million rebuild the feeding time; the never-fed maximum is skipped, so
        // no feeding time is written.
        if (record.SecondsSinceFed < 1e7f)
        {
            zdo.Set(ZDOVars.s_tameLastFeeding, ZNet.instance.GetTime().AddSeconds(-record.SecondsSinceFed).Ticks);
        }
        if (record.InjuredSeconds > 0f)
        {
            CompanionZdo.SetInjuredUntil(zdo, ZNet.instance.GetTime().AddSeconds(record.InjuredSeconds).Ticks);
        }
        // Zero saved health leaves the prefab's own health as it is.
        if (record.Health > 0f)
        {
            // Put its health back to how it was left.
            character.SetHealth(Mathf.Min(record.Health, character.GetMaxHealth()));
        }

        return zdo;
    }

    /// <summary>Removes the companion from the world, and sends the removal right away when asked to.</summary>
    public static void Despawn(ZDO? zdo, bool flush)
    {
        if (zdo == null || !zdo.IsValid())
        {
            return;
        }
        // This session takes ownership of the ZDO before it is removed.
        if (!zdo.IsOwner())
        {
            zdo.SetOwner(ZDOMan.GetSessionID());
        }

        // A loaded body is destroyed through the scene, which also removes its ZDO; without a
        // body, the ZDO is destroyed directly.
        ZNetView? resident = ZNetScene.instance.FindInstance(zdo);
        if (resident != null)
        {
            ZNetScene.instance.Destroy(resident.gameObject);
        }
        else
        {
            ZDOMan.instance.DestroyZDO(zdo);
        }
        if (flush)
        {
            ZDOMan.instance.SendDestroyed();
        }
    }

    private static Vector3 Flat(Vector3 direction)
    {
        direction.y = 0f;
        // A direction shorter than 0.1 m becomes world forward, since LookRotation can't use a
        // zero vector.
        return direction.sqrMagnitude < 0.01f ? Vector3.forward : direction;
    }
}
