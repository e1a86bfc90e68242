/*
 * Lets hungry, unalerted wild tameable creatures walk to food they have found. Before runs ahead
 * of the food step and returns true only when it cleared the flee flag; that result must be handed
 * to After, which sets the flag back.
 */
using HarmonyLib;
using UnityEngine;

namespace BondedCompanion.Taming
{
    /// <summary>
    /// Hungry wild tameable monsters that are not alerted go after food in sight: vanilla <c>DoConsumeItem</c>
    /// does not move to the food while <c>m_fleeIfNotAlerted</c> is set, so the flag is cleared around that call
    /// and restored afterwards. Without a target yet, the next food search is brought forward.
    /// </summary>
    internal static class GoForFood
    {
        private const float SearchSeconds = 2f;

        public static bool Before(MonsterAI ai)
        {
            Tameable tameable = ai.m_tamable;
            Character character = ai.m_character;
            if (tameable == null || character == null || character.IsTamed()
                || ai.m_consumeItems == null || ai.m_consumeItems.Count == 0
                || ai.IsAlerted() || !tameable.IsHungry())
            {
                return false;
            }

            // No target yet: bring the next food search forward.
            if (ai.m_consumeTarget == null)
            {
                // Raises the timer to within SearchSeconds of the interval and never lowers it:
                // with an interval of 10 and a timer of 3, the timer becomes 8.
                ai.m_consumeSearchTimer = Mathf.Max(ai.m_consumeSearchTimer, ai.m_consumeSearchInterval - SearchSeconds);
                return false;
            }

            if (!ai.m_fleeIfNotAlerted)
            {
                return false; // Nothing to put off.
            }

            ai.m_fleeIfNotAlerted = false;
            return true;
        }

        /// <summary>Restores the flee flag that <see cref="Before"/> cleared.</summary>
        public static void After(MonsterAI ai, bool putOff)
        {
            if (putOff)
            {
                ai.m_fleeIfNotAlerted = true;
            }
        }
    }
}
