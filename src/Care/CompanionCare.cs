/*
 * Runs a companion's care about once a second from the AI update. A last-tick time for each
 * companion is kept in memory. Each tick holds the timers inside pausing home areas, then runs
 * resting, extra healing, a max-health check and bond growth with the elapsed seconds.
 * AfterSetupMaxHealth scales max health by the product of several factors and records that product
 * on the ZDO. RefreshMaxHealth compares against the recorded product and sets max health up again
 * when it has changed.
 */
using System.Collections.Generic;
using BondedCompanion.Gear;
using HarmonyLib;
using UnityEngine;

namespace BondedCompanion.Care
{
    // Ticks a companion's care about once a second of game time. The first call for a companion
    // only records the time and extends its diet.
    internal static class CompanionCare
    {
        private const float TickInterval = 1f;

        private const float RestingRegen = 5f;

        /// <summary>
        /// Keyed by ZDO id and kept in memory only, so after a restart each companion's first call
        /// again only records the time and extends the diet.
        /// </summary>
        private static readonly Dictionary<ZDOID, float> LastTick = new Dictionary<ZDOID, float>();

        public static void Update(MonsterAI ai, ZDO zdo)
        {
            float now = Time.time;
            if (!LastTick.TryGetValue(zdo.m_uid, out float last))
            {
                LastTick[zdo.m_uid] = now;
                Diet.Extend(ai, Utils.GetPrefabName(ai.gameObject));
                return;
            }

            float elapsed = now - last;
            // Calls inside one second return without moving the last tick, so the elapsed time
            // builds up until it reaches a second.
            if (elapsed < TickInterval) return;
            LastTick[zdo.m_uid] = now;
            // A hitch counts for at most five seconds.
            elapsed = Mathf.Min(elapsed, 5f);

            // Where the home area pauses time, the timers are held.
            if (HomeBubbleCompat.PausesTimersAt(ai.transform.position)) HoldTimers(zdo, elapsed);

            // Re-set every tick, so a change in toughness takes effect right away.
            ai.m_character.m_regenAllHPTime = Toughness.FullHealSeconds(zdo);

            // Resting runs before healing because its result multiplies the regeneration.
            bool resting = Resting.Update(ai, zdo, elapsed);
            Regenerate(ai.m_character, zdo, elapsed, resting);
            // Checked every tick, so an expiring food tier or a rising bond level changes max
            // health within about a second.
            RefreshMaxHealth(ai.m_character, zdo);

            // Time spent together grows the bond.
            Bond.AddTimeTogether(ai, zdo, elapsed);
            PetCharms.RegenerateMountStamina(ai.m_character, elapsed);
        }

        // Toughness, bond level, food and charms, all multiplied together.
        public static float MaxHealthFactor(Character character, ZDO zdo)
        {
            int tier = CareZdo.WellFedTier(zdo);
            // Example: factors 1.2, 1.1, 1.5 and 1 give 1.98, so 100 base health becomes 198.
            return Toughness.HealthFactor(character) * Bond.HealthFactor(Bond.Level(zdo)) * Feeding.HealthFactor(tier) * PetCharms.StrengthFactor(zdo);
        }

        // Each effect on its own, multiplied rather than summed.
        public static float DamageFactor(ZDO zdo)
        {
            return Bond.DamageFactor(Bond.Level(zdo)) * Resting.DamageFactor(CareZdo.IsRested(zdo)) * PetCharms.StrengthFactor(zdo);
        }

        // How much of the damage dealt to a companion it actually takes.
        public static float DamageTakenFactor(ZDO zdo)
        {
            return Resting.DamageTakenFactor(CareZdo.IsRested(zdo));
        }

        // Scales the max health the game just set up by this mod's factor, and records the factor.
        public static void AfterSetupMaxHealth(Character character)
        {
            ZNetView nview = character.m_nview;
            // Acts only on the owning machine and only for companions; everywhere else the game's
            // own value stands.
            if (nview == null || !nview.IsValid() || !nview.IsOwner() || !Companion.CompanionZdo.IsCompanion(nview.GetZDO()))
                return;

            float factor = MaxHealthFactor(character, nview.GetZDO());
            CareZdo.SetHealthFactor(nview.GetZDO(), factor);
            // The factor is stored even when it is 1, so RefreshMaxHealth always has a value to
            // compare against.
            if (!Mathf.Approximately(factor, 1f))
                character.SetMaxHealth(character.GetMaxHealth() * factor);
        }

        // Sets max health up again once the factor differs from the one last applied.
        private static void RefreshMaxHealth(Character character, ZDO zdo)
        {
            // The 0.001 tolerance keeps float noise from setting max health up again on every
            // tick.
            if (Mathf.Abs(MaxHealthFactor(character, zdo) - CareZdo.HealthFactor(zdo)) <= 0.001f) return;
            // The game's set-up lowers health to the unscaled max; the health from before is put
            // back only where it was lowered, never above the new max, so full health stays full.
            float health = character.GetHealth();
            character.SetupMaxHealth();
            if (character.GetHealth() < health) character.SetHealth(Mathf.Min(health, character.GetMaxHealth()));
        }

        // Healing on top of the base regeneration, from food, contentment, resting and charms.
        private static void Regenerate(Character character, ZDO zdo, float seconds, bool resting)
        {
            // Example: tier 2, content, resting, with a charm factor of 1, give 3 x 2 x 5 = 30.
            float multiplier = (1f + CareZdo.WellFedTier(zdo)) * (CareZdo.IsContent(zdo) ? 2f : 1f) * (resting ? RestingRegen : 1f) * PetCharms.HealthRegen(character);
            // Nothing extra for an injured companion or one already at full health.
            if (multiplier <= 1f || Companion.CompanionZdo.IsInjured(zdo) || character.GetHealth() >= character.GetMaxHealth()) return;

            // One base heal's rate times whatever the multiplier adds on top of it
            float amount = character.GetMaxHealth() / character.m_regenAllHPTime * (multiplier - 1f) * seconds;
            // Example: max health 200, a full heal in 100 seconds and a multiplier of 3 heal 200 /
            // 100 x 2 x 1 = 4 points over one second.
            character.Heal(amount, false);
        }

        // Pushes out every running timer by the time being held.
        private static void HoldTimers(ZDO zdo, float seconds)
        {
            long pause = CareZdo.Hold(zdo, seconds);
            int tier = CareZdo.WellFedTier(zdo);
            // Each timer is pushed out only while it still runs, so an expired one keeps its old
            // value and stays expired.
            if (tier > 0) CareZdo.SetWellFed(zdo, tier, CareZdo.WellFedUntil(zdo) + pause);
            if (CareZdo.IsRested(zdo)) CareZdo.SetRestedUntil(zdo, CareZdo.RestedUntil(zdo) + pause);
            if (CareZdo.IsContent(zdo)) CareZdo.SetContentUntil(zdo, CareZdo.ContentUntil(zdo) + pause);
        }
    }
}
