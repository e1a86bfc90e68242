/*
 * Tags the offspring of companions with the owning player's ID and later turns tagged tamed
 * creatures into that player's companions. Each step is wrapped by a Before and an After call that
 * share _bornTo and _bornAt. Before records the owner and the place; After finds the new creature
 * or egg near that place and writes the tag to its ZDO. The tag travels through birth, hatching
 * and growing up. Take empties the stored owner after each After, so the calls must come in pairs.
 */
using System.Globalization;
using BondedCompanion.Companion;
using BondedCompanion.Care;
using HarmonyLib;
using UnityEngine;

namespace BondedCompanion.Taming
{
    /// <summary>
    /// Passes a companion's owner on to its offspring: when a companion gives birth or lays an egg, the newborn or
    /// egg gets the <c>born to</c> ZDO key; a hatching egg or a growing creature hands the key on to what it
    /// becomes. The owner's <see cref="Update"/> then bonds a tagged tamed creature.
    /// Hatching and maturing run vanilla code, hence the small hooks bracketing it.
    /// </summary>
    internal static class Breeding
    {
        /// <summary>
        /// Radius in world units within which the new creature or egg must lie from the recorded
        /// spot.
        /// </summary>
        private const float BirthRange = 4f;
        private static readonly int BornToKey = "bondedcompanion_born_to".GetStableHashCode();

        /// <summary>How recently a creature must have spawned to count as the newborn.</summary>
        private const double NewbornSeconds = 2.0;

        private const float AdoptSeconds = 2f;

        /// <summary>
        /// The owner carried from a Before call to its After; zero means there is nothing to pass
        /// on.
        /// </summary>
        private static long _bornTo;
        private static Vector3 _bornAt;
        private static float _nextAdopt;

        public static void BeforeProcreate(Procreation procreation)
        {
            _bornTo = 0;
            ZDO mother = OwnedZdo(procreation.m_nview);
            // Only a companion that is pregnant and due delivers this call.
            if (mother != null && CompanionZdo.IsCompanion(mother) && procreation.IsPregnant()
                && procreation.IsDue())
            {
                _bornTo = CompanionZdo.Owner(mother);
                _bornAt = procreation.transform.position;
            }
        }

        public static void AfterProcreate()
        {
            // Take clears the stored owner, so a later After with no matching Before passes
            // nothing.
            long owner = Take();
            if (owner == 0L)
            {
                return;
            }

            // A fresh young creature is tried first; only when none qualifies is an egg near the
            // mother looked for.
            ZNetView newborn = Newborn(young: true);
            if (newborn != null)
            {
                newborn.GetZDO().Set(BornToKey, owner);
                return;
            }

            // Newest first, so an older untagged egg nearby is passed over for the one just laid.
            for (int i = ItemDrop.s_instances.Count - 1; i >= 0; i--)
            {
                ItemDrop drop = ItemDrop.s_instances[i];
                ZNetView view = drop != null ? drop.m_nview : null;
                // The egg must be owned here, have an EggGrow, carry no tag yet and lie within
                // BirthRange; the newest match is tagged.
                if (view != null && view.IsValid() && view.IsOwner()
                    && drop.GetComponent<EggGrow>() != null
                    && view.GetZDO().GetLong(BornToKey, 0L) == 0
                    && Vector3.Distance(drop.transform.position, _bornAt) <= BirthRange)
                {
                    view.GetZDO().Set(BornToKey, owner);
                    return;
                }
            }
        }

        public static void BeforeEggGrow(EggGrow egg) => Note(egg.m_nview, egg.transform.position);

        public static void AfterEggGrow() => PassOn(young: true);

        public static void BeforeGrowUpdate(Growup growup) => Note(growup.m_nview, growup.transform.position);

        public static void AfterGrowUpdate() => PassOn(young: false);

        /// <summary>
        /// Every couple of seconds, bonds one loaded tamed creature tagged for the local player that is not yet a
        /// companion: claims it, clears the tag and tells the player whether the bond took.
        /// </summary>
        public static void Update(Player player)
        {
            // Runs at most once every AdoptSeconds and bonds at most one creature per run.
            if (Time.time < _nextAdopt)
            {
                return;
            }

            _nextAdopt = Time.time + AdoptSeconds;
            long localId = player.GetPlayerID();
            foreach (Character character in Character.GetAllCharacters())
            {
                ZNetView view = character.m_nview;
                if (view == null || !view.IsValid() || view.GetZDO().GetLong(BornToKey, 0L) != localId
                    || !character.IsTamed() || !character.TryGetComponent(out Tameable tameable)
                    || CompanionZdo.IsCompanion(view.GetZDO()))
                {
                    continue;
                }

                string name = tameable.GetHoverName();
                bool bonded = Bonding.BondAtHome(player, tameable, Bond.XpForLevel(1));
                // Ownership is claimed and the tag reset whether or not the bond took, so a
                // creature that found no room is not tried again.
                view.ClaimOwnership();
                view.GetZDO().Set(BornToKey, 0L);
                player.Message(MessageHud.MessageType.Center,
                    Localization.instance.Localize(bonded ? "$bondedcompanion_born_bonded"
                        : "$bondedcompanion_born_no_room", name));
                return;
            }
        }

        /// <summary>Growing young show how close they are to maturity.</summary>
        public static string HoverText(Character character, string vanilla)
        {
            // Fills in text only when vanilla gives none, and only for a tamed young creature.
            if (!string.IsNullOrEmpty(vanilla) || !character.IsTamed() || !Species.IsYoung(character.gameObject))
            {
                return vanilla;
            }

            // Growth is floored to a whole percent, so 0.476 shows 47.
            string percent = Mathf.FloorToInt(Species.Growth(character.gameObject) * 100f)
                .ToString(CultureInfo.InvariantCulture);
            string hover = character.GetHoverName() + "\n"
                           + Localization.instance.Localize("$bondedcompanion_growing", percent);
            Player player = Player.m_localPlayer;
            ZNetView view = character.m_nview;
            if (player != null && view != null && view.IsValid()
                && view.GetZDO().GetLong(BornToKey, 0L) == player.GetPlayerID())
            {
                hover += "\n" + Localization.instance.Localize("<color=#a0e0ff>$bondedcompanion_born_to_you</color>");
            }

            return hover;
        }

        private static void Note(ZNetView nview, Vector3 at)
        {
            ZDO zdo = OwnedZdo(nview);
            // Reads the tag from the egg or young that is about to change. When that is untagged
            // or not owned here, the owner is zero and PassOn writes nothing.
            _bornTo = zdo != null ? zdo.GetLong(BornToKey, 0L) : 0L;
            _bornAt = at;
        }

        private static void PassOn(bool young)
        {
            long owner = Take();
            ZNetView newborn = owner != 0L ? Newborn(young) : null;
            if (newborn != null)
            {
                newborn.GetZDO().Set(BornToKey, owner);
            }
        }

        private static long Take()
        {
            long owner = _bornTo;
            _bornTo = 0L;
            return owner;
        }

        /// <summary>
        /// young is true for a birth or a hatch, and false for a grown creature replacing its young
        /// form.
        /// </summary>
        private static ZNetView Newborn(bool young)
        {
            foreach (Character character in Character.GetAllCharacters())
            {
                ZNetView view = character.m_nview;
                BaseAI ai = character.GetBaseAI();
                if (view != null && view.IsValid() && view.IsOwner() && ai != null && character.IsTamed()
                    && Species.IsYoung(character.gameObject) == young
                    && view.GetZDO().GetLong(BornToKey, 0L) == 0
                    && !CompanionZdo.IsCompanion(view.GetZDO())
                    && Vector3.Distance(character.transform.position, _bornAt) <= BirthRange
                    && ai.GetTimeSinceSpawned().TotalSeconds <= NewbornSeconds)
                {
                    return view;
                }
            }

            return null;
        }

        private static ZDO OwnedZdo(ZNetView nview) =>
            nview != null && nview.IsValid() && nview.IsOwner() ? nview.GetZDO() : null;
    }
}
