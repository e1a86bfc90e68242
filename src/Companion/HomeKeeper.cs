/*
 * Keeps a player's pets that live in the current world out in that world, driven by a per-frame
 * Update. Placed maps each pet id to the networked object spawned for it and is checked again on
 * every lookup. Records with no live object are spawned again at their home position, and live
 * ones are put to work. Every two seconds, live pets are snapshotted back into the roster, which
 * is then saved. OnLoaded sorts objects arriving in a zone into own, leftover or recovered.
 * OnLogout snapshots and removes every live home pet so the records can place them again.
 */
using System.Collections.Generic;
using BondedCompanion.Roles;
using UnityEngine;

namespace BondedCompanion.Companion
{
    /// <summary>Keeps pets at the home world, with their owner's house.</summary>
    ///
    /// <remarks>
    ///     A pet left at its home world is placed again at the spot it
    ///     was left.
    /// </remarks>
    internal static class HomeKeeper
    {
        /// <summary>
        /// Seconds, on Unity's Time.time clock.
        /// </summary>
        private const float SnapshotInterval = 2f;
        /// <summary>
        /// Pet id to the object last spawned or recognised for it. Find drops entries that no
        /// longer match.
        /// </summary>
        private static readonly Dictionary<string, ZDOID> Placed =
            new Dictionary<string, ZDOID>();
        /// <summary>
        /// When the player changes, Placed is emptied so ids are never matched against another
        /// player's objects. Players are told apart by id, so a respawn keeps the mapping.
        /// </summary>
        private static long _playerId;
        private static float _nextSnapshot;

        public static void Update(Player player)
        {
            ForPlayer(player);

            long world = ZNet.instance.GetWorldUID();
            // With _nextSnapshot at 10.0 and Time.time at 10.5, a snapshot runs now and the next
            // one is due at 12.5.
            bool refresh = Time.time >= _nextSnapshot;
            if (refresh) _nextSnapshot = Time.time + SnapshotInterval;

            // Read once per cycle, not once per pet.
            bool working = HomeJobs.ShouldWork();
            bool saved = false;
            foreach (CompanionRecord pet in PetRoster.Pets(player))
            {
                if (pet.HomeWorld != world)
                {
                    continue;
                }

                ZDO zdo = Find(player, pet);
                if (zdo == null)
                {
                    // Only records with a spawn and a stored home position are placed. A pet never
                    // snapshotted at home stays unplaced.
                    if (!string.IsNullOrEmpty(pet.Spawn) && pet.HomePosition != Vector3.zero)
                    {
                        // Place returns false if the spawn fails, and the pet is tried again on
                        // the next update.
                        saved |= Place(player, pet);
                    }

                    // A pet placed this cycle is neither worked nor snapshotted until the next
                    // one.
                    continue;
                }

                // A pet brought home came over with its owner's character.
                if (CompanionZdo.OwnerCharacter(zdo) != player.GetZDOID())
                {
                    // The owner character is written right after taking ownership, so this
                    // comparison passes on later cycles.
                    CompanionKeeper.TakeOwnership(zdo);
                    CompanionZdo.SetOwnerCharacter(zdo, player);
                }

                if (working)
                {
                    HomeJobs.Work(player, zdo);
                }

                if (refresh)
                {
                    Snapshot(zdo, pet);
                    saved = true;
                }
            }

            // The roster is saved only when a placement or snapshot changed a record.
            if (saved)
            {
                PetRoster.Save(player);
            }
        }

        /// <summary>Recognises a pet when it comes into a zone at home.</summary>
        ///
        /// <remarks>
        ///     A pet matching its record is its own. One whose record
        ///     already holds a placed spawn of its own is a leftover copy,
        ///     and goes. Any other is taken in as a pet at home.
        /// </remarks>
        public static void OnLoaded(Player player, ZDO zdo)
        {
            ForPlayer(player);
            string id = CompanionZdo.CompanionId(zdo);
            string spawn = CompanionZdo.Spawn(zdo);
            CompanionRecord pet = PetRoster.Find(player, id);
            // Same id and same spawn means this is the object the record placed, so it is
            // registered for Find.
            if (pet != null && pet.Spawn == spawn)
            {
                Placed[id] = zdo.m_uid;
                return;
            }

            // A record with a placed spawn of its own makes this one a leftover.
            if (pet != null && !string.IsNullOrEmpty(pet.Spawn)
                && pet.HomePosition != Vector3.zero)
            {
                BondedCompanionPlugin._log.LogInfo("Removing a leftover copy of a pet at home.");
                // The record is not saved from this copy, so the record's own placed spawn keeps
                // its data.
                CompanionSpawner.Despawn(zdo, flush: false);
                return;
            }

            // A pet the roster no longer lists is recovered from the pet itself.
            if (pet == null)
            {
                pet = new CompanionRecord { Id = id };
            }

            pet.Spawn = spawn;
            Snapshot(zdo, pet);
            // The recovered pet is bound to the world it was found in, so Update keeps it here.
            pet.HomeWorld = ZNet.instance.GetWorldUID();
            pet.HomeWorldName = ZNet.instance.GetWorldName();
            Track(player, pet, zdo);
        }

        /// <summary>Keeps track of a pet at home.</summary>
        public static void Track(Player player, CompanionRecord record, ZDO zdo)
        {
            ForPlayer(player);
            // Add replaces any record with the same id and saves the roster.
            PetRoster.Add(player, record);
            Placed[record.Id] = zdo.m_uid;
        }

        /// <summary>Empties Placed before it is read or written for another player.</summary>
        private static void ForPlayer(Player player)
        {
            if (player.GetPlayerID() == _playerId)
            {
                return;
            }

            _playerId = player.GetPlayerID();
            Placed.Clear();
        }

        public static void Untrack(string id)
        {
            Placed.Remove(id);
        }

        /// <summary>Takes pets at home out of the world, keeping their records.</summary>
        ///
        /// <remarks>
        ///     Pets are placed again from their records.
        /// </remarks>
        public static void OnLogout(Player player)
        {
            bool removed = false;
            foreach (CompanionRecord pet in PetRoster.Pets(player))
            {
                // Only pets whose home is this world have objects here to remove.
                if (pet.HomeWorld != ZNet.instance.GetWorldUID())
                {
                    continue;
                }

                ZDO zdo = Find(player, pet);
                if (zdo == null)
                {
                    continue;
                }

                // The snapshot is taken before despawning, so the record holds the pet's last
                // state and place.
                Snapshot(zdo, pet);
                CompanionSpawner.Despawn(zdo, flush: false);
                removed = true;
            }

            if (removed)
            {
                // Destroy notices are sent once, after the loop, and only if something was
                // removed.
                ZDOMan.instance.SendDestroyed();
            }

            PetRoster.Save(player);
            // The objects are gone, so every mapping is stale.
            Placed.Clear();
        }

        private static void Snapshot(ZDO zdo, CompanionRecord record)
        {
            CompanionSpawner.Snapshot(zdo, record);
            // GuardPoint falls back to the pet's current position when no guard point was stored.
            record.HomePosition = CompanionZdo.GuardPoint(zdo);
        }

        /// <summary>Brings a recorded pet out into the home world again.</summary>
        private static bool Place(Player player, CompanionRecord record)
        {
            ZDO zdo = CompanionSpawner.Spawn(record, player, record.HomePosition);
            if (zdo == null)
            {
                return false;
            }

            CompanionZdo.SetHome(zdo, true);
            // A Stay order at the home position also records the id of any bed there, so the pet
            // follows that bed.
            CompanionZdo.SetOrder(zdo, CompanionOrder.Stay, record.HomePosition);
            Placed[record.Id] = zdo.m_uid;
            return true;
        }

        /// <summary>
        /// Only ids in Placed are looked up. A null result leads Update to place the pet again.
        /// </summary>
        private static ZDO Find(Player player, CompanionRecord record)
        {
            if (Placed.TryGetValue(record.Id, out ZDOID uid))
            {
                ZDO zdo = ZDOMan.instance.GetZDO(uid);
                if (IsThisSpawn(zdo, player, record))
                {
                    return zdo;
                }

                Placed.Remove(record.Id);
            }

            return null;
        }

        /// <summary>
        /// The spawn string tells apart two objects for the same pet id, so only the copy the
        /// record names matches.
        /// </summary>
        private static bool IsThisSpawn(ZDO zdo, Player player, CompanionRecord record) =>
            zdo != null
            && zdo.IsValid()
            && CompanionZdo.IsHome(zdo)
            && CompanionZdo.Owner(zdo) == player.GetPlayerID()
            && CompanionZdo.CompanionId(zdo) == record.Id
            && CompanionZdo.Spawn(zdo) == record.Spawn;
    }
}
