/*
 * Routes death and damage through Injury and cleans up after deaths. The CheckDeath prefix returns
 * Injury's answer, and a false answer skips vanilla's death check for that call. The ApplyDamage
 * prefix skips damage altogether for injured creatures. Three separate OnDeath prefixes let
 * Injury, Bond and HomeJobs each react before vanilla's own death handling runs, all inside their
 * own SlowCalls.Time scopes.
 */
using BondedCompanion.Behaviour;
using BondedCompanion.Care;
using BondedCompanion.Companion;
using BondedCompanion.Core;
using BondedCompanion.Roles;
using BondedCompanion.Taming;
using HarmonyLib;

namespace BondedCompanion.Patches;

// Whether a creature that would die does so is left to Injury.BeforeCheckDeath.
[HarmonyPatch(typeof(Character), nameof(Character.CheckDeath))]
[Feature("Injury")]
internal static class Character_CheckDeath_Patch
{
    private static bool Prefix(Character __instance)
    {
        using var _t = SlowCalls.Time("Character_CheckDeath");
        // True lets vanilla run its death check; false skips it for this call.
        return Injury.BeforeCheckDeath(__instance);
    }
}

// And the clean-up once a creature really is gone.
[HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
internal static class Character_OnDeath_Patch
{
    private static void Prefix(Character __instance)
    {
        using var _t = SlowCalls.Time("Character_OnDeath");
        // A prefix, so Injury sees the character before vanilla's OnDeath runs.
        Injury.OnDeath(__instance);
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
[Feature("Care")]
internal static class Character_OnDeath_BondPatch
{
    private static void Prefix(Character __instance)
    {
        using var _t = SlowCalls.Time("Character_OnDeath_Bond");
        Bond.OnDeath(__instance);
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
[Feature("Roles")]
internal static class Character_OnDeath_HomeJobsPatch
{
    private static void Prefix(Character __instance)
    {
        using var _t = SlowCalls.Time("Character_OnDeath_HomeJobs");
        HomeJobs.OnDeath(__instance);
    }
}

// An injured creature takes no further damage.
[HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
[Feature("Injury")]
internal static class Character_ApplyDamage_InjuryPatch
{
    private static bool Prefix(Character __instance)
    {
        using var _t = SlowCalls.Time("Character_ApplyDamage_Injury");
        // Returning false skips ApplyDamage for an injured creature, so no damage of any kind
        // lands on it.
        return !Injury.IsInjured(__instance);
    }
}
