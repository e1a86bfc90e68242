/*
 * Drives a forager pet to gather wild plants around a centre, one AI step at a time. Steer is the
 * entry point for a following forager and uses the owner as the centre. Gather keeps a per-pet
 * Fetch with the current target, when it was chosen and when the next search may run; it moves the
 * pet there and calls Pick once in reach. Find searches with a physics overlap and skips targets
 * in the shared Ignored list. Pick stows the yield in the pet's pouch and marks the pickable
 * picked for everyone. All state sits in static collections shared by every forager.
 */
using System.Collections.Generic;
using System.Linq;
using BondedCompanion.Companion;
using BondedCompanion.Gear;
using UnityEngine;

namespace BondedCompanion.Roles
{
    /// <summary>
    ///     A forager's walk: while it follows its owner it goes after the wild plants around
    ///     them, picks them and stows what it gets in its pouch.
    /// </summary>
    internal static class Scavenging
    {
        /// <summary>
        ///     How far past its gathering range a forager may stray from the centre before it
        ///     lets go of what it's after.
        /// </summary>
        private const float LeashMargin = 8f;

        /// <summary>
        ///     How long a forager gets on a target before it's given up as unreachable.
        /// </summary>
        private const float GiveUpSeconds = 8f;

        /// <summary>
        /// After a target is abandoned at GiveUpSeconds, Find skips it for this long.
        /// </summary>
        private const float IgnoreSeconds = 60f;
        /// <summary>
        /// Added to the pet's radius to give the flat distance within which it picks.
        /// </summary>
        private const float PickReach = 1.2f;
        /// <summary>
        /// While a pet has no target, it searches at most once a second.
        /// </summary>
        private const float SearchInterval = 1f;

        /// <summary>
        ///     The layers searched for pickables.
        /// </summary>
        private static int _mask;

        /// <summary>
        /// A shared overlap buffer, so one search sees at most 256 colliders; any beyond that are
        /// missed.
        /// </summary>
        private static readonly Collider[] Hits = new Collider[256];

        /// <summary>
        ///     What each walking forager is after, keyed by ZDOID.
        /// </summary>
        private static readonly Dictionary<ZDOID, Fetch> Fetching = new Dictionary<ZDOID, Fetch>();

        /// <summary>
        ///     Targets given up on, with the time until which they're left alone.
        /// </summary>
        private static readonly Dictionary<Pickable, float> Ignored = new Dictionary<Pickable, float>();

        /// <summary>
        ///     Foragers that have been told their pouch is full and not found room since,
        ///     so a full pouch is said once rather than every search.
        /// </summary>
        private static readonly HashSet<ZDOID> ToldFull = new HashSet<ZDOID>();

        /// <summary>
        /// Per-pet gathering state: Since is when the target was chosen and starts its give-up
        /// timer, and NextSearch spaces out searches.
        /// </summary>
        private sealed class Fetch
        {
            public Pickable Target;
            public float Since;
            public float NextSearch;
        }

        /// <summary>
        ///     Steers a following forager to gather around its owner; true while it's busy with that.
        /// </summary>
        public static bool Steer(BaseAI ai, ZDO zdo, GameObject owner, float dt)
        {
            // Any other role or order clears the fetch and leaves the pet to its normal AI.
            if (RolePerks.ActiveRole(zdo) != PetRole.Forager || CompanionZdo.Order(zdo) != CompanionOrder.Follow)
            {
                Forget(zdo);
                return false;
            }

            float range = RolePerks.ForagerRange(zdo);
            // The leash is the range plus 8 m, e.g. a range of 12 lets the pet stray 20 m from its
            // owner before it drops a target.
            return Gather(ai, zdo, owner.transform.position, range, range + LeashMargin, dt);
        }

        /// <summary>
        ///     Drops a forager's fetch, so the next time it gathers it starts fresh.
        /// </summary>
        public static void Forget(ZDO zdo)
        {
            Fetching.Remove(zdo.m_uid);
        }

        /// <summary>
        ///     One step of gathering around a centre: finds the nearest pick within range, goes
        ///     there and stows it. Returns whether the pet is busy with that.
        /// </summary>
        public static bool Gather(BaseAI ai, ZDO zdo, Vector3 centre, float range, float leash,
            float dt)
        {
            ZDOID key = zdo.m_uid;
            // Without a Character the pet's state is dropped and it is not steered.
            if (!ai.TryGetComponent(out Character pet))
            {
                Fetching.Remove(key);
                return false;
            }

            if (!Fetching.TryGetValue(key, out Fetch fetch))
            {
                fetch = new Fetch();
                Fetching[key] = fetch;
            }

            // Let go of a target that's gone or picked, taken too long, or when the pet has
            // strayed past its leash; one that took too long is left alone for a while.
            if (fetch.Target == null || !IsGatherable(fetch.Target)
                                     || Time.time - fetch.Since > GiveUpSeconds
                                     || Vector3.Distance(centre, pet.transform.position) > leash)
            {
                // The plain null check and Unity's bool check together skip a destroyed pickable;
                // a timeout puts a target in Ignored here, a pick or a leash break does not.
                if (fetch.Target != null && fetch.Target && Time.time - fetch.Since > GiveUpSeconds)
                {
                    Ignored[fetch.Target] = Time.time + IgnoreSeconds;
                }

                fetch.Target = null;
                if (Time.time < fetch.NextSearch)
                {
                    // Between searches the pet is released to its other AI for this step.
                    return false;
                }

                fetch.NextSearch = Time.time + SearchInterval;
                fetch.Target = Find(pet, centre, range);
                // Since restarts with each search, so the 8 s timeout counts per target.
                fetch.Since = Time.time;

                if (fetch.Target == null)
                {
                    return false;
                }
            }

            Vector3 point = fetch.Target.transform.position;
            // The flat distance ignores height; e.g. a pet of radius 0.5 picks within 1.7 m.
            float distance = Utils.DistanceXZ(point, pet.transform.position);
            if (distance <= pet.GetRadius() + PickReach)
            {
                Pick(pet, fetch.Target);
                fetch.Target = null;
                // The pet stops at the picked plant; the next step searches again once
                // SearchInterval allows.
                ai.StopMoving();
                return true;
            }

            // Run while it's still a way off, walk the last stretch.
            ai.MoveTo(dt, point, 0f, distance > 6f);
            return true;
        }

        private static Pickable Find(Character pet, Vector3 centre, float range)
        {
            // Clear out expired or destroyed entries once the list grows.
            if (Ignored.Count > 100)
            {
                // The keys are collected first, because the dictionary cannot be changed while it
                // is being enumerated.
                List<Pickable> gone = new List<Pickable>();
                foreach (KeyValuePair<Pickable, float> entry in Ignored)
                {
                    if (entry.Key == null || Time.time >= entry.Value)
                    {
                        gone.Add(entry.Key);
                    }
                }

                gone.ForEach(key => Ignored.Remove(key));
            }

            // The mask is computed on first use; 0 means it has not been computed yet.
            if (_mask == 0)
            {
                _mask = LayerMask.GetMask("item", "Default_small", "Default", "piece_nonsolid");
            }

            // The search is around the centre (the owner), but the choice below goes by distance
            // from the pet.
            int count = Physics.OverlapSphereNonAlloc(centre, range, Hits, _mask,
                QueryTriggerInteraction.Collide);
            Pickable chosen = null;
            float nearest = float.MaxValue;
            bool sawOne = false;
            for (int i = 0; i < count; i++)
            {
                Pickable pickable = Hits[i].GetComponentInParent<Pickable>();
                // The check against chosen skips a second collider of the current best; an ignored
                // pickable is skipped until its time runs out.
                if (pickable == null || pickable == chosen || !IsGatherable(pickable)
                    || Ignored.TryGetValue(pickable, out float until) && Time.time < until)
                {
                    continue;
                }

                // A pickable the pouch cannot take still records that something was there.
                if (!Pouch.HasRoom(pet, pickable.m_itemPrefab))
                {
                    sawOne = true;
                    continue;
                }

                // The one nearest to the pet.
                float from = Vector3.Distance(pickable.transform.position, pet.transform.position);
                if (from < nearest)
                {
                    chosen = pickable;
                    nearest = from;
                }
            }

            // Something was there but the pouch has no room for it: say so once, until the
            // forager finds something it can take again.
            ZDOID id = pet.GetZDOID();
            // ToldFull.Add is true only the first time, so the full-pouch message shows once; a
            // search that sees nothing at all leaves the flag as it is.
            if (chosen == null && sawOne && ToldFull.Add(id))
            {
                Tell(pet, "$bondedcompanion_pouch_full");
            }
            else if (chosen != null)
            {
                ToldFull.Remove(id);
            }

            return chosen;
        }

        private static bool IsGatherable(Pickable pickable)
        {
            // Aggravating pickables (positive m_aggravateRange) and ones with no item are never
            // gathered, along with picked, disabled or non-positive-respawn ones.
            if (pickable == null || pickable.m_picked || pickable.m_enabled == 0
                || pickable.m_respawnTimeMinutes <= 0f || pickable.m_aggravateRange > 0f
                || pickable.m_itemPrefab == null)
            {
                return false;
            }

            Floating tar = pickable.m_tarPreventsPicking ? pickable.GetComponent<Floating>() : null;
            return pickable.m_nview != null && pickable.m_nview.IsValid()
                   && (tar == null || !tar.IsInTar());
        }

        private static void Pick(Character pet, Pickable pickable)
        {
            // The same amount a pick by hand would give.
            int amount = pickable.m_dontScale
                ? pickable.m_amount
                : Mathf.Max(pickable.m_minAmountScaled, Game.instance.ScaleDrops(pickable.m_itemPrefab, pickable.m_amount));
            // Unscaled pickables give the raw m_amount; otherwise the amount is the larger of
            // m_minAmountScaled and the game's scaled amount, e.g. a minimum of 1 and a scaled 0
            // give 1. If that doesn't fit in the pouch, nothing is taken and the pickable stays
            // unpicked and ignored.
            if (!Pouch.Add(pet, pickable.m_itemPrefab, amount))
            {
                // Left alone for a while, so the next search passes it over, and the full pouch is
                // said once, as Find does.
                Ignored[pickable] = Time.time + IgnoreSeconds;
                if (ToldFull.Add(pet.GetZDOID()))
                {
                    Tell(pet, "$bondedcompanion_pouch_full");
                }

                return;
            }

            if (!pickable.m_extraDrops.IsEmpty())
            {
                foreach (ItemDrop.ItemData drop in pickable.m_extraDrops.GetDropListItems())
                {
                    // Extras that don't fit in the pouch drop beside the pickable.
                    if (drop.m_dropPrefab == null || Pouch.Add(pet, drop.m_dropPrefab, drop.m_stack))
                    {
                        // Extras with no drop prefab are skipped: they are neither stowed nor
                        // dropped.
                        continue;
                    }

                    ItemDrop.DropItem(drop, drop.m_stack, pickable.transform.position + Vector3.up,
                        Quaternion.identity);
                }
            }

            pickable.m_pickEffector.Create(pickable.transform.position, Quaternion.identity);
            // The picked state goes to every client by RPC after the pick effect plays at the
            // spot.
            pickable.m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetPicked", true);
        }

        private static void Tell(Character pet, string token)
        {
            Player player = Player.m_localPlayer;
            ZNetView nview = pet.m_nview;
            // Only the local player, and only if they own the pet, gets the message.
            if (player == null || nview == null || !nview.IsValid()
                || CompanionZdo.Owner(nview.GetZDO()) != player.GetPlayerID())
            {
                return;
            }

            player.Message(MessageHud.MessageType.TopLeft,
                Localization.instance.Localize(token, CompanionText.Name(nview.GetZDO())));
        }
    }
}
