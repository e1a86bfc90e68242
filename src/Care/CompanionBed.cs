/*
 * Makes a placed piece into a companion bed that a player claims or releases by using it. The
 * claim lives on the bed's ZDO and only the ZDO owner changes it, through an RPC. Every enabled
 * bed adds itself to a static list. The static lookups scan that list to find the bed under a
 * position, the bed at a position, a bed by its lasting id, or the nearest free or claimed bed for
 * a species. A companion is tied to its bed only through its stored bed position, so a bed is in
 * use when such a position lies within half a unit of it.
 */
using System;
using BondedCompanion.Prefabs;
using UnityEngine;

namespace BondedCompanion.Care
{
    // A bed for one species of companion, which a player can claim for their own companions.
    internal sealed class CompanionBed : MonoBehaviour, Hoverable, Interactable
    {
        private const string ClaimRpc = "BondedCompanion_ClaimBed";

        /// <summary>
        /// Two positions closer than this count as the same bed, both when matching a companion's
        /// stored bed position and in At.
        /// </summary>
        private const float SameBed = 0.5f;

        private static readonly int ClaimedByKey = "bondedcompanion_bed_owner".GetStableHashCode();

        private static readonly int ClaimedNameKey = "bondedcompanion_bed_owner_name".GetStableHashCode();

        // A lasting identity for the bed, so it can be found again by it.
        private static readonly int IdKey = "bondedcompanion_bed_id".GetStableHashCode();

        private ZNetView _nview;

        private Piece _piece;

        /// <summary>
        /// Half the bed's footprint, widened by 0.3 in Reach, with a floor of 1.6; example:
        /// HalfSize 2 gives a reach of 2.3, HalfSize 1 gives 1.6.
        /// </summary>
        public float HalfSize;

        /// <summary>
        /// Compared with the creature prefab name without regard to case, so it must hold a species
        /// prefab name for the bed to be found.
        /// </summary>
        public string Species = "";

        // How far from its centre still counts as being on it.
        public float Reach => Mathf.Max(1.6f, HalfSize + 0.3f);

        // Whose bed it is, 0 when it is anyone's. Only one player can hold it at a time.
        public long ClaimedBy => IsValid ? _nview.GetZDO().GetLong(ClaimedByKey) : 0L;

        public string ClaimedName => IsValid ? _nview.GetZDO().GetString(ClaimedNameKey) : "";

        public string Id
        {
            get
            {
                if (!IsValid) return "";
                ZDO zdo = _nview.GetZDO();
                string id = zdo.GetString(IdKey);
                // Only the ZDO owner writes a new id; on other machines an empty string is
                // returned until the owner's id arrives.
                if (id.Length == 0 && _nview.IsOwner())
                {
                    id = Guid.NewGuid().ToString("N");
                    zdo.Set(IdKey, id);
                }
                return id;
            }
        }

        private bool IsValid => _nview != null && _nview.IsValid();

        public bool IsFor(string species)
        {
            return IsValid && string.Equals(Species, species, StringComparison.OrdinalIgnoreCase);
        }

        // Checked a little above the bed itself.
        public bool IsSheltered()
        {
            return Cover.IsUnderRoof(transform.position + Vector3.up * 0.5f);
        }

        // Another companion has this bed as its own - not the given one. When keeping, only a
        // companion that comes before the given one counts.
        public bool IsInUse(ZDO pet, bool keeping = false)
        {
            // Scans only characters loaded on this machine, so only those companions can make a
            // bed count as taken.
            foreach (Character character in Character.GetAllCharacters())
            {
                ZDO occupant = character.m_nview != null && character.m_nview.IsValid() ? character.m_nview.GetZDO() : null;
                if (occupant == null || occupant == pet || !Companion.CompanionZdo.IsCompanion(occupant)) continue;
                // With keeping, only companions ordered before the given one count, so of two
                // companions tied to one bed, the one with the lower id sees it free and the other
                // sees it in use.
                if (keeping && !ComesFirst(occupant.m_uid, pet.m_uid)) continue;
                Vector3 bed = Companion.CompanionZdo.Bed(occupant);
                // A zero position means the occupant has no bed set.
                if (bed != Vector3.zero && Vector3.Distance(bed, transform.position) < SameBed) return true;
            }
            return false;
        }

        private static bool ComesFirst(ZDOID a, ZDOID b)
        {
            // Orders by user id, then by id, which gives every pair of companions the same order
            // on every machine.
            return a.UserID != b.UserID ? a.UserID < b.UserID : a.ID < b.ID;
        }

        /// <summary>
        /// Filled and emptied by OnEnable and OnDisable, so it holds only beds active in the scene;
        /// destroyed entries are skipped by the null checks in the lookups.
        /// </summary>
        private static readonly System.Collections.Generic.List<CompanionBed> Loaded = new System.Collections.Generic.List<CompanionBed>();

        public static CompanionBed Under(Vector3 position, string species)
        {
            foreach (CompanionBed bed in Loaded)
            {
                if (bed == null || !bed.IsFor(species)) continue;
                // Horizontal distance only, so a companion lying on top of a raised bed still
                // counts; height is checked separately below.
                if (Utils.DistanceXZ(bed.transform.position, position) > bed.Reach) continue;
                // A bed a floor above or below does not count.
                if (Mathf.Abs(bed.transform.position.y - position.y) >= 1.5f) continue;
                return bed;
            }
            return null;
        }

        // The loaded bed standing at this position.
        public static CompanionBed At(Vector3 position)
        {
            foreach (CompanionBed bed in Loaded)
            {
                if (bed != null && bed.IsValid && Vector3.Distance(bed.transform.position, position) < SameBed) return bed;
            }
            return null;
        }

        // The loaded bed with this identity, the nearest one should there be more than one.
        public static CompanionBed WithId(string id, Vector3 near)
        {
            CompanionBed best = null;
            float bestDistance = float.MaxValue;
            foreach (CompanionBed bed in Loaded)
            {
                // Reading Id here can assign a new id when this machine owns a bed that has none.
                if (bed == null || bed.Id != id) continue;
                float distance = Vector3.Distance(bed.transform.position, near);
                if (distance >= bestDistance) continue;
                bestDistance = distance;
                best = bed;
            }
            return best;
        }

        // The nearest loaded bed of this species claimed by this owner, within range.
        public static CompanionBed NearestClaimed(Vector3 near, string species, long owner, float range)
        {
            CompanionBed best = null;
            // Starting at the range means a bed at or beyond it never wins, and null comes back
            // when none lies inside.
            float bestDistance = range;
            foreach (CompanionBed bed in Loaded)
            {
                if (bed == null || !bed.IsFor(species) || bed.ClaimedBy != owner) continue;
                float distance = Vector3.Distance(bed.transform.position, near);
                if (distance >= bestDistance) continue;
                bestDistance = distance;
                best = bed;
            }
            return best;
        }

        // The same, but also for beds that are not loaded on this client - those are only a ZDO,
        // not a CompanionBed.
        public static bool NearestClaimedAnywhere(Vector3 near, string species, long owner, float range, out Vector3 position)
        {
            CompanionBed loaded = NearestClaimed(near, species, owner, range);
            if (loaded != null)
            {
                position = loaded.transform.position;
                return true;
            }

            // Unloaded beds are matched on the raw ZDOs by the prefab hash BedPrefabs gives for
            // this species and by the stored claim.
            int prefab = BedPrefabs.PrefabName(species).GetStableHashCode();
            position = Vector3.zero;
            float bestDistance = range;
            // Walks every ZDO known on this machine, so the cost grows with all of the world it
            // has seen.
            foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values)
            {
                if (zdo.GetPrefab() != prefab || zdo.GetLong(ClaimedByKey) != owner) continue;
                float distance = Vector3.Distance(zdo.GetPosition(), near);
                if (distance >= bestDistance) continue;
                bestDistance = distance;
                position = zdo.GetPosition();
            }
            // bestDistance only falls below range when a match was found, so this is true exactly
            // when position was set.
            return bestDistance < range;
        }

        // The nearest bed this pet can sleep in: one its owner claimed first, otherwise the nearest
        // unclaimed one that nobody else is using.
        public static CompanionBed FindFree(ZDO pet, Vector3 near, float range, bool requireRoof = true)
        {
            // The species is the pet's prefab name, the same string beds hold in Species.
            GameObject prefab = ZNetScene.instance.GetPrefab(pet.GetPrefab());
            if (prefab == null) return null;

            long owner = Companion.CompanionZdo.Owner(pet);
            string species = prefab.name;
            CompanionBed ownBed = null;
            CompanionBed borrowed = null;
            float ownRange = range;
            float borrowedRange = range;
            foreach (CompanionBed bed in Loaded)
            {
                if (bed == null || !bed.IsFor(species)) continue;
                long claimed = bed.ClaimedBy;
                bool mine = claimed == owner;
                float distance = Vector3.Distance(bed.transform.position, near);
                // Own and unclaimed beds are each measured against the nearest of their own kind.
                if (claimed != 0 && !mine || distance >= (mine ? ownRange : borrowedRange)) continue;
                if (requireRoof && !bed.IsSheltered()) continue;
                // Checked last because it scans every character.
                if (bed.IsInUse(pet)) continue;
                if (mine)
                {
                    ownRange = distance;
                    ownBed = bed;
                }
                else
                {
                    borrowedRange = distance;
                    borrowed = bed;
                }
            }
            // A pet with owner 0 treats unclaimed beds as its own, since then claimed equals
            // owner.
            return ownBed ?? borrowed;
        }

        public string GetHoverText()
        {
            if (!IsValid) return "";
            Player player = Player.m_localPlayer;
            long claimed = ClaimedBy;
            string text = $"{GetHoverName()}\n{(claimed == 0 ? "$bondedcompanion_bed_free" : Localization.instance.Localize("$bondedcompanion_bed_claimed", ClaimedName))}";
            // The use prompt shows only when the bed is free or the local player holds it, the
            // same cases Interact acts on.
            if (claimed == 0 || player != null && claimed == player.GetPlayerID())
            {
                text += $"\n[<color=yellow><b>$KEY_Use</b></color>] {(claimed == 0 ? "$bondedcompanion_bed_claim" : "$bondedcompanion_bed_unclaim")}";
            }
            return Localization.instance.Localize(text);
        }

        public string GetHoverName()
        {
            return _piece != null ? Localization.instance.Localize(_piece.m_name) : "";
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // A held key does nothing, so one press toggles the claim once.
            if (hold || !(user is Player player) || !IsValid) return false;

            long claimed = ClaimedBy;
            if (claimed != 0L && claimed != player.GetPlayerID())
            {
                player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$bondedcompanion_bed_taken", ClaimedName));
                return false;
            }

            // The message is picked from the claim as read before the RPC, because the owner
            // applies the change afterwards, possibly on another machine.
            _nview.InvokeRPC(ClaimRpc, player.GetPlayerID(), player.GetPlayerName());
            player.Message(MessageHud.MessageType.Center, claimed == 0L ? "$bondedcompanion_bed_claimed_msg" : "$bondedcompanion_bed_unclaimed_msg");
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        private void RPC_Claim(long _, long playerId, string name)
        {
            // Only the ZDO owner writes the claim, so requests from several players are applied
            // there one at a time.
            if (!_nview.IsOwner()) return;
            ZDO zdo = _nview.GetZDO();
            long claimed = zdo.GetLong(ClaimedByKey);
            if (claimed == playerId)
            {
                zdo.Set(ClaimedByKey, 0L);
                zdo.Set(ClaimedNameKey, "");
            }
            else if (claimed == 0L)
            {
                // A bed held by another player is left unchanged, so one claim cannot replace
                // another.
                zdo.Set(ClaimedByKey, playerId);
                zdo.Set(ClaimedNameKey, name);
            }
        }

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _piece = GetComponent<Piece>();
            if (_nview != null && _nview.GetZDO() != null)
            {
                _nview.Register<long, string>(ClaimRpc, RPC_Claim);
                // Reading the id makes an owning machine assign one as soon as the bed exists.
                _ = Id;
            }
        }
        private void OnEnable() { Loaded.Add(this); }
        private void OnDisable() { Loaded.Remove(this); }
    }
}
