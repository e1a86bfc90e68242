/*
 * Decides which hovered tames may be bonded and moves pets between three states by writing tags on
 * their ZDO. A following pet is held by CompanionKeeper, a pet at home is tracked by HomeKeeper
 * and PetRoster, and a released pet has its tags cleared. Bond and TakeAlong call SendFollowerHome
 * first and stop if it returns false, so the current follower is moved home before another is
 * adopted. BindConfig must run before the other methods, because they read _creatures and
 * _maxPets. Going home depends on finding a bed claimed by the owner within LeaveRange.
 */
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using BondedCompanion.Care;
using BondedCompanion.Core;
using BondedCompanion.Gear;
using BondedCompanion.Roles;
using Jotunn.Configs;
using UnityEngine;

namespace BondedCompanion.Companion;

/// <summary>
/// Bonding tamed creatures as pets: one follows its owner, the others stay at home. Pets can be
/// taken along, sent home or released.
/// </summary>
internal static class Bonding
{
    /// <summary>Beyond this distance from the follower a bed no longer counts as its home.</summary>
    public const float LeaveRange = 20f;
    /// <summary>
    /// A comma-separated list of prefab names, split again by Names on every CanBond call.
    /// </summary>
    private static ConfigEntry<string> _creatures;
    private static ConfigEntry<int> _maxPets;

    public static void BindConfig(ConfigFile config)
    {
        // One attribute object, marked admin-only, is shared by both settings.
        var synced = new ConfigurationManagerAttributes { IsAdminOnly = true };
        _creatures = config.Bind("Bonding", "Creatures",
            "Boar,Wolf,Lox,Asksvin,Moose",
            new ConfigDescription(
                "Prefab names of the tames you can bond with, separated by commas. (Synced with server)",
                null, synced));
        if (_creatures.Value == "Boar,Wolf,Lox,Asksvin")
        {
            // Configs kept from the earlier default: this is the same creature list without Moose.
            _creatures.Value = (string)_creatures.DefaultValue;
        }

        // Values are limited to the range 1 to 20.
        _maxPets = config.Bind("Bonding", "Max Pets", 5,
            new ConfigDescription(
                "How many pets each character can have: the one following them and those at home. (Synced with server)",
                new AcceptableValueRange<int>(1, 20), synced));
    }

    /// <summary>The pet under the crosshair, if one can be bonded.</summary>
    public static Tameable Bondable(Player player)
    {
        Tameable tameable = Hovered(player);
        return CanBond(tameable) ? tameable : null;
    }

    /// <summary>The player's own pet at home under the crosshair, so it can be taken along.</summary>
    public static Tameable OwnHomePet(Player player)
    {
        Tameable tameable = Hovered(player);
        // The null and validity checks come before GetZDO; when nothing valid is hovered, IsHome
        // and Owner receive null.
        ZDO zdo = tameable != null && tameable.m_nview != null && tameable.m_nview.IsValid() ? tameable.m_nview.GetZDO() : null;
        return CompanionZdo.IsHome(zdo) && CompanionZdo.Owner(zdo) == player.GetPlayerID() ? tameable : null;
    }

    /// <summary>The player's own bonded pet under the crosshair, whether following or at home.</summary>
    public static Tameable OwnPet(Player player)
    {
        Tameable tameable = Hovered(player);
        ZDO zdo = tameable != null && tameable.m_nview != null && tameable.m_nview.IsValid() ? tameable.m_nview.GetZDO() : null;
        return IsOwnPet(player, zdo) ? tameable : null;
    }

    /// <summary>Whether a pet's tag names this player.</summary>
    public static bool IsOwnPet(Player player, ZDO zdo) =>
        zdo != null && player != null && CompanionZdo.IsCompanion(zdo) && CompanionZdo.Owner(zdo) == player.GetPlayerID();

    private static Tameable Hovered(Player player)
    {
        GameObject hover = player != null ? player.GetHoverObject() : null;
        // GetComponentInParent lets hovering a child object of the creature still find its
        // Tameable.
        return hover != null ? hover.GetComponentInParent<Tameable>() : null;
    }

    /// <summary>Whether this tameable can be bonded: tamed, not already a pet, alive and of an allowed kind.</summary>
    public static bool CanBond(Tameable tameable)
    {
        if (tameable == null || tameable.m_nview == null || !tameable.m_nview.IsValid() || !tameable.IsTamed())
        {
            return false;
        }

        // Summoned creatures are left alone.
        if (tameable.m_unsummonDistance > 0f || tameable.m_unsummonOnOwnerLogoutSeconds > 0f)
        {
            return false;
        }

        // Refuses pets that are already bonded, tames without MonsterAI, dead creatures, and
        // prefabs not in the Creatures list.
        return !CompanionZdo.IsCompanion(tameable.m_nview.GetZDO()) && tameable.m_monsterAI != null
               && tameable.TryGetComponent(out Character character) && !character.IsDead()
               && IsAllowed(Utils.GetPrefabName(tameable.gameObject));
    }

    /// <summary>
    /// Bonds the tame as the player's follower, after sending the current follower home.
    /// </summary>
    public static void Bond(Player player, Tameable tameable)
    {
        if (!CanBond(tameable))
        {
            return;
        }

        // Checked before the follower is moved, so a refusal leaves everything as it was; with Max
        // Pets 5 and five pets, the sixth bond is refused here.
        if (PetRoster.Count(player) >= _maxPets.Value)
        {
            player.Message(MessageHud.MessageType.Center,
                Localization.instance.Localize("$bondedcompanion_too_many",
                    _maxPets.Value.ToString(CultureInfo.InvariantCulture)));
            return;
        }

        // False means the follower found no bed and nothing was changed, so the bond is dropped.
        if (!SendFollowerHome(player))
        {
            return;
        }

        ZNetView nview = tameable.m_nview;
        // Ownership is claimed before any tag is written to the ZDO.
        nview.ClaimOwnership();
        ZDO zdo = nview.GetZDO();
        // Two new GUIDs in "N" form (32 hex digits, no dashes). Id stays with the pet, while Spawn
        // is replaced again when TakeAlong makes it follow.
        var record = new CompanionRecord { Id = System.Guid.NewGuid().ToString("N"), Spawn = System.Guid.NewGuid().ToString("N") };
        CompanionZdo.SetOwner(zdo, player, record.Id, record.Spawn);
        CompanionZdo.SetOrder(zdo, CompanionOrder.Follow, tameable.transform.position);
        CompanionZdo.SetCombat(zdo, CombatMode.Defensive);
        zdo.Set(ZDOVars.s_follow, "");
        // Snapshot runs after the owner, order and combat tags are set; then Adopt hands the
        // record and ZDO to CompanionKeeper.
        CompanionSpawner.Snapshot(zdo, record);
        CompanionKeeper.Adopt(player, record, zdo);

        tameable.m_petEffect.Create(tameable.transform.position, Quaternion.identity);
        player.Message(MessageHud.MessageType.Center,
            Localization.instance.Localize("$bondedcompanion_bonded", tameable.GetHoverName()));
    }

    /// <summary>Whether another pet can be added without going over the configured Max Pets.</summary>
    public static bool HasRoom(Player player) => PetRoster.Count(player) < _maxPets.Value;

    /// <summary>
    /// Bonds the tame straight to home where it stands, without sending the follower home.
    /// Returns false when the tame cannot be bonded or there is no room for another pet.
    /// </summary>
    public static bool BondAtHome(Player player, Tameable tameable, float bondXp)
    {
        // Unlike Bond, the current follower stays, and a refusal shows no message; only the return
        // value reports it.
        if (!CanBond(tameable) || !HasRoom(player))
        {
            return false;
        }

        ZNetView nview = tameable.m_nview;
        nview.ClaimOwnership();
        ZDO zdo = nview.GetZDO();
        Vector3 at = tameable.transform.position;
        var record = new CompanionRecord { Id = System.Guid.NewGuid().ToString("N"), Spawn = System.Guid.NewGuid().ToString("N") };
        CompanionZdo.SetOwner(zdo, player, record.Id, record.Spawn);
        CompanionZdo.SetHome(zdo, true);
        CompanionZdo.SetOrder(zdo, CompanionOrder.Stay, at);
        CompanionZdo.SetCombat(zdo, CombatMode.Defensive);
        zdo.Set(ZDOVars.s_follow, "");
        // The caller's bondXp is written to the new pet's ZDO.
        CareZdo.SetBondXp(zdo, bondXp);
        CompanionSpawner.Snapshot(zdo, record);
        // Home world id, name and position go on the record before HomeKeeper tracks it and
        // PetRoster saves it.
        record.HomeWorld = ZNet.instance.GetWorldUID();
        record.HomeWorldName = ZNet.instance.GetWorldName();
        record.HomePosition = at;
        HomeKeeper.Track(player, record, zdo);
        PetRoster.Save(player);
        tameable.m_petEffect.Create(at, Quaternion.identity);
        return true;
    }

    /// <summary>Moves a pet that is at home to follow its owner again.</summary>
    public static void TakeAlong(Player player, Tameable tameable)
    {
        ZNetView nview = tameable.m_nview;
        ZDO zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
        // Only a pet at home whose owner tag matches this player can be taken along.
        if (!CompanionZdo.IsHome(zdo) || CompanionZdo.Owner(zdo) != player.GetPlayerID())
        {
            return;
        }

        if (!SendFollowerHome(player))
        {
            return;
        }

        nview.ClaimOwnership();
        string id = CompanionZdo.CompanionId(zdo);
        // If the roster has no entry for this id, a new record with the same Id is used.
        CompanionRecord record = PetRoster.Find(player, id) ?? new CompanionRecord { Id = id };
        record.Spawn = System.Guid.NewGuid().ToString("N");
        // Clears the home world fields, since the pet is no longer at home.
        record.HomeWorld = 0;
        record.HomeWorldName = "";
        CompanionZdo.SetHome(zdo, false);
        CompanionZdo.SetOwner(zdo, player, record.Id, record.Spawn);
        CompanionZdo.SetOrder(zdo, CompanionOrder.Follow, tameable.transform.position);
        zdo.Set(ZDOVars.s_follow, "");
        CompanionSpawner.Snapshot(zdo, record);
        // The pet leaves the roster and HomeKeeper before CompanionKeeper adopts it as the
        // follower.
        PetRoster.Remove(player, record.Id);
        HomeKeeper.Untrack(record.Id);
        CompanionKeeper.Adopt(player, record, zdo);
        tameable.m_petEffect.Create(tameable.transform.position, Quaternion.identity);
        player.Message(MessageHud.MessageType.Center,
            Localization.instance.Localize("$bondedcompanion_took_along", tameable.GetHoverName()));
    }

    /// <summary>True when a claimed bed of the active follower is within LeaveRange of it.</summary>
    public static bool HasHomeBed(Player player, bool thorough = true) =>
        HomeBed(player, out _, thorough);

    private static bool HomeBed(Player player, out Vector3 bed, bool thorough = true)
    {
        bed = Vector3.zero;
        CompanionRecord record = CompanionKeeper.Record(player);
        ZDO zdo = CompanionKeeper.Current();
        // With no follower record or ZDO there is no home bed, and bed stays Vector3.zero.
        if (record == null || zdo == null)
        {
            return false;
        }

        long owner = player.GetPlayerID();
        // A thorough search asks NearestClaimedAnywhere around the follower's ZDO position;
        // otherwise only loaded CompanionBed objects near that position are checked.
        bool found = thorough
            ? CompanionBed.NearestClaimedAnywhere(zdo.GetPosition(), record.Prefab, owner, LeaveRange,
                out bed)
            : NearestLoaded(zdo.GetPosition(), record.Prefab, owner, out bed);
        // If that fails and the follower's object is loaded, a loaded claimed bed within
        // LeaveRange of the player also counts.
        return found
               || (CompanionKeeper.CurrentInstance() != null &&
                   NearestLoaded(player.transform.position, record.Prefab, owner, out bed));
    }

    private static bool NearestLoaded(Vector3 near, string species, long owner, out Vector3 bed)
    {
        CompanionBed found = CompanionBed.NearestClaimed(near, species, owner, LeaveRange);
        // Vector3.zero stands for no bed found.
        bed = found != null ? found.transform.position : Vector3.zero;
        return found != null;
    }

    /// <summary>
    /// Sends the following pet home to a claimed bed near it. True when there was no follower or
    /// it went home; false, with a message, when no bed was found.
    /// </summary>
    public static bool SendFollowerHome(Player player)
    {
        CompanionRecord active = CompanionKeeper.Record(player);
        if (active == null)
        {
            // No follower counts as success, so Bond and TakeAlong go on.
            return true;
        }

        ZDO zdo = CompanionKeeper.Current();
        string name = CompanionText.Name(zdo, active);
        if (!HomeBed(player, out Vector3 bed))
        {
            // When the follower is loaded, the message says no bed was found; otherwise the pet is
            // treated as too far away.
            string reason = zdo != null && CompanionKeeper.CurrentInstance() != null
                ? "$bondedcompanion_home_no_bed"
                : "$bondedcompanion_home_far";
            player.Message(MessageHud.MessageType.Center,
                Localization.instance.Localize(reason, name));
            return false;
        }

        // Ownership is taken first; then the home flag and a Stay order at the bed are written,
        // the record gets its home fields, and the pet moves from CompanionKeeper to HomeKeeper.
        CompanionKeeper.TakeOwnership(zdo);
        CompanionZdo.SetHome(zdo, true);
        CompanionZdo.SetOrder(zdo, CompanionOrder.Stay, bed);
        CompanionSpawner.Snapshot(zdo, active);
        active.HomeWorld = ZNet.instance.GetWorldUID();
        active.HomeWorldName = ZNet.instance.GetWorldName();
        active.HomePosition = bed;
        CompanionKeeper.Forget(player);
        HomeKeeper.Track(player, active, zdo);
        player.Message(MessageHud.MessageType.Center,
            Localization.instance.Localize("$bondedcompanion_home_stays", name));
        return true;
    }

    /// <summary>Releases the following pet from its bond.</summary>
    public static void Release(Player player)
    {
        GameObject current = CompanionKeeper.CurrentInstance();
        // Release only works when the follower's object is loaded with a valid net view.
        if (current == null || !current.TryGetComponent(out ZNetView nview) || !nview.IsValid())
        {
            player.Message(MessageHud.MessageType.Center,
                "$bondedcompanion_release_far");
            return;
        }

        // CompanionKeeper lets go of the follower before Unbond clears its tags.
        CompanionKeeper.Forget(player);
        Unbond(player, nview);
    }

    /// <summary>Releases a pet that is at home.</summary>
    public static void ReleaseHomePet(Player player, ZNetView nview)
    {
        // The id is read before Unbond clears the tags that hold it.
        string id = CompanionZdo.CompanionId(nview.GetZDO());
        PetRoster.Remove(player, id);
        HomeKeeper.Untrack(id);
        Unbond(player, nview);
    }

    /// <summary>
    /// A pet at home is released. The follower goes home when it has a bed there, and is
    /// released otherwise.
    /// </summary>
    public static void ReleaseOrSendHome(Player player, ZNetView nview)
    {
        ZDO zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
        if (!IsOwnPet(player, zdo))
        {
            return;
        }

        // A pet at home is released. For the follower, HasHomeBed is asked first, and
        // SendFollowerHome then repeats the full bed search.
        if (CompanionZdo.IsHome(zdo))
        {
            ReleaseHomePet(player, nview);
        }
        else if (HasHomeBed(player))
        {
            SendFollowerHome(player);
        }
        else
        {
            Release(player);
        }
    }

    /// <summary>Whether releasing a pet the short way would send it home instead.</summary>
    public static bool WouldSendHome(Player player, ZDO zdo, bool thorough = true) =>
        IsOwnPet(player, zdo) && !CompanionZdo.IsHome(zdo) && HasHomeBed(player, thorough);

    /// <summary>Clears a pet's data and returns it to what it was.</summary>
    private static void Unbond(Player player, ZNetView nview)
    {
        GameObject monster = nview.gameObject;
        // The name is read before Clear wipes the pet's tags.
        string name = CompanionText.Name(nview.GetZDO(), null);
        nview.ClaimOwnership();
        // Gear and pouch are emptied before the tags are cleared, with the pouch contents going to
        // the player at the pet's position.
        PetGear.UnequipAll(player, nview.GetZDO());
        Pouch.Empty(nview.GetZDO(), player, nview.transform.position);
        CompanionZdo.Clear(nview.GetZDO());
        CareZdo.Clear(nview.GetZDO());

        if (monster.TryGetComponent(out MonsterAI monsterAi))
        {
            // Drops the AI's follow target and resets its patrol point.
            monsterAi.SetFollowTarget(null);
            monsterAi.ResetPatrolPoint();
        }

        if (monster.TryGetComponent(out Character character))
        {
            // Runs after CareZdo.Clear has removed the care data.
            character.SetupMaxHealth();
        }

        player.Message(MessageHud.MessageType.Center,
            Localization.instance.Localize("$bondedcompanion_released", name));
    }

    private static bool IsAllowed(string prefab)
    {
        foreach (string name in Names())
        {
            // Compared case-insensitively, so "wolf" in the list allows the prefab "Wolf".
            if (string.Equals(name, prefab, System.StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static IEnumerable<string> Names()
    {
        foreach (string part in _creatures.Value.Split(','))
        {
            // Entries are trimmed, and blank ones are skipped: " Lox" becomes "Lox", and
            // "Boar,,Wolf" or a trailing comma adds nothing.
            string name = part.Trim();
            if (name.Length > 0)
            {
                yield return name;
            }
        }
    }
}
