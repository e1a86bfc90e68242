/*
 * Reads and writes a companion's care values on its ZDO under fixed hashed keys, so every machine
 * sees the same well-fed, rested, content, bond and health-factor state. Timers are stored as
 * absolute ticks of network time, and 0 means unset. IsActive, SecondsLeft and Until convert
 * between those ticks and seconds by asking ZNet for the current time. Hold and SecondsLeftShown
 * share a held-at tick. Repeated holds less than three seconds apart push timers out by the real
 * gap between them, and the shown countdown stays fixed at the moment of the last hold.
 */
using System;
using UnityEngine;

namespace BondedCompanion.Care
{
    // The state of a companion's care - fed, rested, content and bonded. All of it lives on the ZDO,
    // so it travels with the companion and is the same on every machine. Timed things are absolute
    // DateTime ticks of server time, so they keep running while nobody is looking.
    internal static class CareZdo
    {
        private static readonly int WellFedUntilKey = "bondedcompanion_well_fed_until".GetStableHashCode();

        private static readonly int WellFedTierKey = "bondedcompanion_well_fed_tier".GetStableHashCode();

        private static readonly int RestedUntilKey = "bondedcompanion_rested_until".GetStableHashCode();

        private static readonly int RestProgressKey = "bondedcompanion_rest_progress".GetStableHashCode();

        private static readonly int ContentUntilKey = "bondedcompanion_content_until".GetStableHashCode();

        private static readonly int BondXpKey = "bondedcompanion_bond_xp".GetStableHashCode();

        private static readonly int HeldAtKey = "bondedcompanion_held_at".GetStableHashCode();

        /// <summary>
        /// A hold older than this starts a new pause instead of continuing the last one; holds made
        /// about once a second stay well inside it.
        /// </summary>
        private static readonly long HeldTicks = TimeSpan.FromSeconds(3.0).Ticks;

        // The multiplier applied to max health at the last setup.
        private static readonly int HealthFactorKey = "bondedcompanion_health_factor".GetStableHashCode();

        public static long WellFedUntil(ZDO zdo)
        {
            return zdo.GetLong(WellFedUntilKey);
        }

        public static int WellFedTier(ZDO zdo)
        {
            // The stored tier counts only while its timer runs, so an expired meal reads as tier 0
            // without anything having to clear the tier.
            return IsActive(zdo.GetLong(WellFedUntilKey)) ? zdo.GetInt(WellFedTierKey) : 0;
        }

        public static void SetWellFed(ZDO zdo, int tier, long until)
        {
            zdo.Set(WellFedTierKey, tier);
            zdo.Set(WellFedUntilKey, until);
        }

        public static long RestedUntil(ZDO zdo)
        {
            return zdo.GetLong(RestedUntilKey);
        }

        public static bool IsRested(ZDO zdo)
        {
            return IsActive(zdo.GetLong(RestedUntilKey));
        }

        public static void SetRestedUntil(ZDO zdo, long until)
        {
            zdo.Set(RestedUntilKey, until);
        }

        public static float RestProgress(ZDO zdo)
        {
            return zdo.GetFloat(RestProgressKey);
        }

        public static void SetRestProgress(ZDO zdo, float seconds)
        {
            zdo.Set(RestProgressKey, seconds);
        }

        public static long ContentUntil(ZDO zdo)
        {
            return zdo.GetLong(ContentUntilKey);
        }

        public static bool IsContent(ZDO zdo)
        {
            return IsActive(zdo.GetLong(ContentUntilKey));
        }

        public static void SetContentUntil(ZDO zdo, long until)
        {
            zdo.Set(ContentUntilKey, until);
        }

        // The bond itself, as points earned by staying with a person - see Bond for what it means.
        public static float BondXp(ZDO zdo)
        {
            return zdo.GetFloat(BondXpKey);
        }

        public static void SetBondXp(ZDO zdo, float xp)
        {
            zdo.Set(BondXpKey, xp);
        }

        public static float HealthFactor(ZDO zdo)
        {
            // Defaults to 1, so a companion that was never set up reads as unscaled, not as zero.
            return zdo.GetFloat(HealthFactorKey, 1f);
        }

        public static void SetHealthFactor(ZDO zdo, float factor)
        {
            zdo.Set(HealthFactorKey, factor);
        }

        // Seconds left on a timer ending at this moment, never below zero.
        public static float SecondsLeft(long until)
        {
            // Example: with until 90 seconds past the current server time this returns 90; once
            // that moment has passed, the negative span is clamped to 0.
            return until == 0 ? 0f : Math.Max(0f, (float)(new DateTime(until) - ZNet.instance.GetTime()).TotalSeconds);
        }

        // Seconds left as shown: while the timers are being held, measured from the moment they
        // were last held rather than from now, so the number does not count down during a pause.
        public static float SecondsLeftShown(ZDO zdo, long until)
        {
            if (until == 0) return 0f;
            long now = ZNet.instance.GetTime().Ticks;
            long heldAt = zdo.GetLong(HeldAtKey);
            // Example: last held 1 second ago, with until 60 seconds after that hold, shows 60
            // even though only 59 remain from now.
            long time = heldAt != 0 && now - heldAt < HeldTicks ? heldAt : now;
            return Math.Max(0f, (float)TimeSpan.FromTicks(until - time).TotalSeconds);
        }

        // Records that the timers are being held now and returns how many ticks to push them out
        // by: the time since the last hold when that was recent, otherwise the given seconds.
        public static long Hold(ZDO zdo, float seconds)
        {
            long now = ZNet.instance.GetTime().Ticks;
            long heldAt = zdo.GetLong(HeldAtKey);
            zdo.Set(HeldAtKey, now);
            // Example: held at tick T and called again 1.2 seconds later, this returns 1.2 seconds
            // of ticks, so the timers gain exactly the time that passed; on a first hold, after a
            // gap of 3 seconds or more, or when the clock reads earlier than the last hold, the
            // given seconds are used.
            return heldAt == 0 || now - heldAt >= HeldTicks || now < heldAt
                ? TimeSpan.FromSeconds(seconds).Ticks
                : now - heldAt;
        }

        public static long Until(float secondsLeft)
        {
            // Zero or negative seconds give 0, the unset value, so a spent timer is stored as not
            // running.
            return secondsLeft <= 0f ? 0L : ZNet.instance.GetTime().AddSeconds(secondsLeft).Ticks;
        }

        public static void Clear(ZDO zdo)
        {
            // The health factor is not reset here; RefreshMaxHealth sees the changed product of
            // factors and sets max health up again.
            SetWellFed(zdo, 0, 0L);
            SetRestedUntil(zdo, 0L);
            SetRestProgress(zdo, 0f);
            SetContentUntil(zdo, 0L);
            SetBondXp(zdo, 0f);
        }

        // A timer is running only when it is set and the network is there to read the time from.
        private static bool IsActive(long until)
        {
            // The null check makes a timer read as not running, instead of failing, when no
            // network exists.
            return until != 0 && ZNet.instance != null && ZNet.instance.GetTime().Ticks < until;
        }
    }
}
