/*
 * Reports whether a creature is still growing and how far along it is, from the game's growth
 * component and the creature's age since spawning.
 */
using UnityEngine;

namespace BondedCompanion.Companion
{
    /// <summary>Which part of a creature's life it is in, for whichever creature it is.</summary>
    ///
    /// <remarks>
    ///     Keeps the game's growth component out of the rest of the code.
    /// </remarks>
    internal static class Species
    {
        /// <summary>
        /// Any creature that still carries a growth component counts as young.
        /// </summary>
        public static bool IsYoung(GameObject creature) =>
            creature != null && creature.GetComponent<Growup>() != null;

        /// <summary>How grown a creature is, from 0 a newborn to 1 an adult.</summary>
        public static float Growth(GameObject creature)
        {
            var growth = creature != null ? creature.GetComponent<Growup>() : null;
            var ai = creature != null ? creature.GetComponent<BaseAI>() : null;
            // With a grow time of 3000 seconds and 750 seconds since spawning, the result is 0.25.
            // Without the components or a grow time, it is 1.
            return growth == null || ai == null || growth.m_growTime <= 0f
                ? 1f
                : Mathf.Clamp01((float)ai.GetTimeSinceSpawned().TotalSeconds / growth.m_growTime);
        }
    }
}
