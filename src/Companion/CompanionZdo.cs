/*
 * Reads and writes a pet's state on its networked record (ZDO), with each field under a hashed
 * key. A nonzero owner is what marks a record as a pet. Unset fields read back as defaults: a zero
 * owner, an empty string, the record's own position for the guard point, and a zero vector for "no
 * bed". Bed positions are paired with the id of the bed standing there, so FollowMovedBeds can
 * move a stored position when that bed moves.
 */
using BondedCompanion.Care;
using UnityEngine;

namespace BondedCompanion.Companion
{
    /// <summary>Reads and writes a pet's keys.</summary>
    ///
    /// <remarks>
    ///     Who owns the pet, what it is called, what it was last. Shared
    ///     by the spawner, the keeper and the home keeper.
    /// </remarks>
    internal static class CompanionZdo
    {
        private static readonly int OwnerKey = "bondedcompanion_owner".GetStableHashCode();
        private static readonly int OwnerCharacterUserKey = "bondedcompanion_owner_char_user".GetStableHashCode();
        private static readonly int OwnerCharacterIdKey = "bondedcompanion_owner_char_id".GetStableHashCode();
        private static readonly int OwnerNameKey = "bondedcompanion_owner_name".GetStableHashCode();
        private static readonly int CompanionIdKey = "bondedcompanion_id".GetStableHashCode();
        private static readonly int SpawnKey = "bondedcompanion_spawn".GetStableHashCode();
        private static readonly int OrderKey = "bondedcompanion_order".GetStableHashCode();
        private static readonly int GuardPointKey = "bondedcompanion_guard_point".GetStableHashCode();
        private static readonly int CombatModeKey = "bondedcompanion_combat_mode".GetStableHashCode();
        private static readonly int InjuredUntilKey = "bondedcompanion_injured_until".GetStableHashCode();
        private static readonly int HomeKey = "bondedcompanion_home".GetStableHashCode();
        private static readonly int BedKey = "bondedcompanion_bed".GetStableHashCode();
        private static readonly int GuardBedKey = "bondedcompanion_guard_bed".GetStableHashCode();
        private static readonly int BedIdKey = "bondedcompanion_bed_id".GetStableHashCode();
        public static readonly int PlayerSpawnKey = "bondedcompanion_player_spawn".GetStableHashCode();

        /// <summary>
        /// Clear writes the owner back to 0, so a cleared record stops counting as a pet here.
        /// </summary>
        public static bool IsCompanion(this ZDO zdo) => zdo != null && zdo.GetLong(OwnerKey, 0L) != 0L;

        public static long Owner(this ZDO zdo) => zdo.GetLong(OwnerKey, 0L);

        /// <summary>
        /// The character id is split over two long fields, user and id. The id was widened from
        /// uint when stored and is narrowed back here.
        /// </summary>
        public static ZDOID OwnerCharacter(ZDO zdo) =>
            new ZDOID(zdo.GetLong(OwnerCharacterUserKey, 0L), (uint)zdo.GetLong(OwnerCharacterIdKey, 0L));

        public static string OwnerName(ZDO zdo) => zdo.GetString(OwnerNameKey, "");

        public static string CompanionId(ZDO zdo) => zdo.GetString(CompanionIdKey, "");

        public static string Spawn(ZDO zdo) => zdo.GetString(SpawnKey, "");

        public static CompanionOrder Order(this ZDO zdo) => (CompanionOrder)zdo.GetInt(OrderKey, (int)CompanionOrder.Follow);

        /// <summary>
        /// With no guard point stored, the pet's current position is returned, so a caller always
        /// gets a usable point.
        /// </summary>
        public static Vector3 GuardPoint(ZDO zdo) => zdo.GetVec3(GuardPointKey, zdo.GetPosition());

        /// <summary>
        /// An unset mode reads as 1.
        /// </summary>
        public static CombatMode Combat(ZDO zdo) => (CombatMode)zdo.GetInt(CombatModeKey, (int)CombatMode.Defensive);

        public static long InjuredUntil(ZDO zdo) => zdo.GetLong(InjuredUntilKey, 0L);

        /// <summary>
        /// Only a nonzero value is checked, not whether that time has passed. The pet counts as
        /// injured until the value is set back to 0.
        /// </summary>
        public static bool IsInjured(this ZDO zdo) => zdo != null && zdo.GetLong(InjuredUntilKey, 0L) != 0L;

        public static bool IsHome(ZDO zdo) => zdo != null && zdo.GetBool(HomeKey, false);

        /// <summary>
        /// Vector3.zero stands for "no bed"; FollowMovedBeds and BedIdAt both skip it.
        /// </summary>
        public static Vector3 Bed(ZDO zdo) => zdo.GetVec3(BedKey, Vector3.zero);

        /// <summary>Marks a pet as a pet at home.</summary>
        ///
        /// <remarks>
        ///     A pet at home costs no follower slot and comes to no pet
        ///     call, so a home is kept clear of one on the map.
        /// </remarks>
        public static void SetHome(ZDO zdo, bool home) => zdo.Set(HomeKey, home);

        /// <summary>Sets the bed a pet is resting at.</summary>
        ///
        /// <remarks>
        ///     The id of the bed at that position is kept with it, so the
        ///     bed can be followed if it moves.
        /// </remarks>
        public static void SetBed(ZDO zdo, Vector3 bed)
        {
            // Setting the same position again keeps the stored id, with no new bed lookup.
            if (Bed(zdo) == bed)
            {
                return;
            }

            zdo.Set(BedKey, bed);
            // BedIdAt gives "" where no bed stands or for the zero vector, so clearing the bed
            // also clears its id.
            zdo.Set(BedIdKey, BedIdAt(bed));
        }

        /// <summary>Keeps each bed a pet holds where the bed now is.</summary>
        ///
        /// <remarks>
        ///     Each bed keeps its id, so a recorded position that no longer
        ///     stands over the bed it named is followed. A position with no
        ///     id gets one, or a move would be none it could see.
        /// </remarks>
        public static void FollowMovedBeds(ZDO zdo)
        {
            // The guard point is followed through its own id key, separate from the resting bed's.
            if (FollowBed(zdo, GuardBedKey, GuardPoint(zdo), out Vector3 guardBed))
            {
                zdo.Set(GuardPointKey, guardBed);
            }

            Vector3 bed = Bed(zdo);
            // The resting bed is followed only when one is set; a zero position means the pet
            // holds no bed.
            if (bed != Vector3.zero
                && FollowBed(zdo, BedIdKey, bed, out Vector3 resting))
            {
                zdo.Set(BedKey, resting);
            }
        }

        // A position that names a bed by id keeps that id if the bed
        // moves. Returns where the position should now be, and whether
        // it is anywhere new. One with no id yet is given the id of the
        // bed that sits on it now, or the next move would be none it could see.
        private static bool FollowBed(
            ZDO zdo, int idKey, Vector3 was, out Vector3 now)
        {
            // Every path that returns false leaves the position unchanged.
            now = was;
            string id = zdo.GetString(idKey, "");
            if (id.Length == 0)
            {
                id = BedIdAt(was);
                if (id.Length > 0)
                {
                    zdo.Set(idKey, id);
                }

                // On a first sighting only the id is recorded, so a move can be detected from the
                // next call on.
                return false;
            }

            // If no bed with that id is found, the position stays where it was.
            CompanionBed followed = CompanionBed.WithId(id, was);
            now = followed != null ? followed.transform.position : was;
            // Squared distance against 0.01 means a move of more than 0.1 units. A bed nudged 0.05
            // gives 0.0025 and is ignored; one moved 0.2 gives 0.04 and is followed.
            return (now - was).sqrMagnitude > 0.01f;
        }

        private static string BedIdAt(Vector3 position)
        {
            // The zero vector means no bed, so no lookup is made for it.
            CompanionBed bed = position == Vector3.zero ? null : CompanionBed.At(position);
            return bed != null ? bed.Id : "";
        }

        /// <summary>
        /// Writing the player's id as owner makes IsCompanion true for this record.
        /// </summary>
        public static void SetOwner(ZDO zdo, Player player, string companionId, string spawn)
        {
            zdo.Set(OwnerKey, player.GetPlayerID());
            SetOwnerCharacter(zdo, player);
            zdo.Set(CompanionIdKey, companionId);
            zdo.Set(SpawnKey, spawn);
        }

        /// <summary>Records the owner's character, for use elsewhere.</summary>
        ///
        /// <remarks>
        ///     A pet in a dungeon or another player's world cannot check
        ///     its owner's roster, so it keeps the character it came from.
        /// </remarks>
        public static void SetOwnerCharacter(ZDO zdo, Player player)
        {
            ZDOID id = player.GetZDOID();
            zdo.Set(OwnerCharacterUserKey, id.UserID);
            zdo.Set(OwnerCharacterIdKey, (long)id.ID);
            zdo.Set(OwnerNameKey, player.GetPlayerName());
        }

        /// <summary>
        /// Every pet field goes back to its unset value, and combat mode is written explicitly as
        /// Offensive.
        /// </summary>
        public static void Clear(ZDO zdo)
        {
            zdo.Set(OwnerKey, 0L);
            zdo.Set(OwnerCharacterUserKey, 0L);
            zdo.Set(OwnerCharacterIdKey, 0L);
            zdo.Set(OwnerNameKey, "");
            zdo.Set(CompanionIdKey, "");
            zdo.Set(SpawnKey, "");
            zdo.Set(OrderKey, (int)CompanionOrder.Follow, false);
            zdo.Set(CombatModeKey, (int)CombatMode.Offensive, false);
            zdo.Set(InjuredUntilKey, 0L);
            zdo.Set(HomeKey, false);
            zdo.Set(BedKey, Vector3.zero);
        }

        /// <summary>
        /// The guard point takes the id of any bed standing on it, so a pet told to guard a bed
        /// follows that bed. Any resting bed is dropped, which clears both its position and its id.
        /// </summary>
        public static void SetOrder(ZDO zdo, CompanionOrder order, Vector3 guardPoint)
        {
            zdo.Set(OrderKey, (int)order, false);
            zdo.Set(GuardPointKey, guardPoint);
            zdo.Set(GuardBedKey, BedIdAt(guardPoint));
            SetBed(zdo, Vector3.zero);
        }

        public static void SetCombat(ZDO zdo, CombatMode mode)
        {
            zdo.Set(CombatModeKey, (int)mode, false);
        }

        public static void SetInjuredUntil(ZDO zdo, long ticks)
        {
            zdo.Set(InjuredUntilKey, ticks);
        }
    }
}
