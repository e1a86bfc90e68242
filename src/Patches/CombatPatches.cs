/*
 * Harmony hooks that feed hits, movement speed and hostility checks into the companion combat and
 * injury logic. ApplyDamage is observed in a prefix, so CombatModes sees each hit before the game
 * applies it. The jog and run speed factors are scaled after the game computes them, and IsEnemy
 * is forced to false when either side is injured. Game.Start registers the handler for the death
 * RPC. Every body runs inside a SlowCalls timing scope named after its hook.
 */
using HarmonyLib;
using BondedCompanion.Behaviour;
using BondedCompanion.Core;

namespace BondedCompanion.Patches
{
    // Tracks which ally took a hit - the basis for defensive threat
    // response. Observes only; the game decides the damage.
    [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
    [Feature("Combat modes")]
    internal static class Character_ApplyDamage_ThreatPatch
    {
        /// <summary>
        /// The same HitData also passes through the gear and role prefixes on ApplyDamage, which
        /// may change it; this one only reads it.
        /// </summary>
        private static void Prefix(Character __instance, HitData hit)
        {
            using (SlowCalls.Time("Character_ApplyDamage_Threat"))
                CombatModes.OnDamaged(__instance, hit);
        }
    }

    // Injury slows jogging and running.
    [HarmonyPatch(typeof(Character), nameof(Character.GetJogSpeedFactor))]
    [Feature("Injury")]
    internal static class Character_GetJogSpeedFactor_Patch
    {
        private static void Postfix(Character __instance, ref float __result)
        {
            // The result is multiplied, so a SpeedFactor of 0.5 turns a game factor of 1.2 into
            // 0.6, and a factor of 1 leaves the game's value unchanged.
            using (SlowCalls.Time("Character_GetJogSpeedFactor"))
                __result *= Injury.SpeedFactor(__instance);
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.GetRunSpeedFactor))]
    [Feature("Injury")]
    internal static class Character_GetRunSpeedFactor_Patch
    {
        private static void Postfix(Character __instance, ref float __result)
        {
            using (SlowCalls.Time("Character_GetRunSpeedFactor"))
                __result *= Injury.SpeedFactor(__instance);
        }
    }

    // An injured character is no one's enemy: it neither is attacked
    // nor attacks.
    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), typeof(Character), typeof(Character))]
    [Feature("Injury")]
    internal static class BaseAI_IsEnemy_Patch
    {
        private static void Postfix(Character a, Character b, ref bool __result)
        {
            // This only ever turns true into false; a pair the game already treats as non-hostile
            // is never made hostile.
            using (SlowCalls.Time("BaseAI_IsEnemy"))
                if (__result && (Injury.IsInjured(a) || Injury.IsInjured(b)))
                    __result = false;
        }
    }

    // Registers the RPC that reports a companion's death.
    [HarmonyPatch(typeof(Game), "Start")]
    internal static class Game_Start_Patch
    {
        /// <summary>
        /// The handler runs on every Game.Start, and callers of BondedCompanion_Died must send a
        /// long and two strings to match these type arguments.
        /// </summary>
        private static void Postfix() =>
            ZRoutedRpc.instance.Register<long, string, string>(
                "BondedCompanion_Died", Injury.RPC_Died);
    }
}
