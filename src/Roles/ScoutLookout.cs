/*
 * Marks hostile creatures near a scout's post and warns the player when new ones arrive. Each
 * Watch call scans every character and stamps each hostile one within range into the shared Seen
 * table, with the time and a trophy flag. It also compares that scout's current set of enemy IDs
 * with the set from its previous call to detect arrivals. Spotted is the read side: it drops stale
 * or dead entries and returns a snapshot, so a creature stays listed only while some scout keeps
 * re-marking it.
 */
using System.Collections.Generic;
using BondedCompanion.Behaviour;
using BondedCompanion.Companion;
using UnityEngine;

namespace BondedCompanion.Roles
{
    /// <summary>
    /// A scout's lookout: enemies near its post get marked, and it will warn about new arrivals.
    /// </summary>
    internal static class ScoutLookout
    {
        /// <summary>
        /// An entry not refreshed by any Watch call within this many seconds is pruned by Spotted.
        /// </summary>
        private const float SpottedFor = 1.5f;
        private const float WarnInterval = 30f;

        /// <summary>
        /// Shared by every scout and keyed by the creature itself, so two scouts watching one
        /// creature write to a single entry.
        /// </summary>
        private static readonly Dictionary<Character, (float since, bool trophy)> Seen = [];
        /// <summary>
        /// Per scout uid, the enemy IDs found on that scout's last Watch call.
        /// </summary>
        private static readonly Dictionary<ZDOID, HashSet<ZDOID>> Known = [];
        /// <summary>
        /// Starts at MinValue so the first arrival warns at once. The cooldown is one timer for all
        /// scouts together.
        /// </summary>
        private static float _lastWarning = float.MinValue;

        /// <summary>Marks enemies near the post and warns once about new arrivals.</summary>
        public static void Watch(Player player, ZDO scout, Vector3 home, float range)
        {
            bool anyNew = false;
            bool trophy = RolePerks.ShowsTrophies(scout);
            // On a scout's first call before is null, so every enemy it finds counts as new.
            Known.TryGetValue(scout.m_uid, out var before);
            var now = new HashSet<ZDOID>();

            foreach (var character in Character.GetAllCharacters())
            {
                if (!IsEnemy(player, character) || Vector3.Distance(character.transform.position, home) > range)
                {
                    continue;
                }

                // The trophy flag stays set if a trophy scout marked the creature within
                // SpottedFor, even when this scout shows no trophies. Because since is restamped
                // each time, a plain scout re-marking every second keeps an earlier trophy flag
                // alive indefinitely.
                Seen[character] = (Time.time,
                    trophy || Seen.TryGetValue(character, out var s) && s.trophy && Time.time - s.since <= SpottedFor);
                CombatModes.Alert(character);

                var id = character.GetZDOID();
                now.Add(id);
                anyNew |= before == null || !before.Contains(id);
            }

            // Replacing the set means an enemy that leaves and comes back counts as new again.
            Known[scout.m_uid] = now;
            // An arrival blocked by the cooldown is not queued: Known already holds it, so it will
            // not warn later.
            if (anyNew && Time.time - _lastWarning >= WarnInterval)
            {
                _lastWarning = Time.time;
                player.Message(MessageHud.MessageType.Center,
                    Localization.instance.Localize("$bondedcompanion_scout_lookout", CompanionText.Name(scout)));
            }
        }

        /// <summary>Everything currently spotted, and whether to show its trophy.</summary>
        public static IEnumerable<(Character creature, bool trophy)> Spotted()
        {
            // Expired keys are collected first because a Dictionary cannot be modified while it is
            // being enumerated.
            List<Character> expired = null;
            foreach (var pair in Seen)
            {
                // The null test uses Unity's equality, so it also catches creatures whose objects
                // were destroyed.
                if (pair.Key == null || pair.Key.IsDead() || Time.time - pair.Value.since > SpottedFor)
                {
                    (expired ??= []).Add(pair.Key);
                }
            }

            if (expired != null)
            {
                foreach (var character in expired)
                {
                    Seen.Remove(character);
                }
            }

            // The result is a fresh list, so later Watch calls do not change what the caller
            // holds.
            var list = new List<(Character, bool)>();
            foreach (var pair in Seen)
            {
                list.Add((pair.Key, pair.Value.trophy));
            }

            return list;
        }

        /// <summary>
        /// Players, tamed creatures, the dead and the AnimalsVeg faction never count, even when
        /// BaseAI reports them as enemies.
        /// </summary>
        private static bool IsEnemy(Player player, Character other) =>
            other != null && !other.IsDead() && !other.IsPlayer() && !other.IsTamed() &&
            other.GetFaction() != Character.Faction.AnimalsVeg && BaseAI.IsEnemy(player, other);
    }
}
