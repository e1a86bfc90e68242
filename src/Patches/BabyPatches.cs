/*
 * Brackets three vanilla breeding updates with Breeding calls and rewrites every character's hover
 * text. Each Before call receives the instance in a prefix, and its After partner runs in the
 * postfix with no arguments. Whatever passes between the two therefore lives in Breeding and
 * depends on the pair running in that order around the same vanilla call. The hover postfix hands
 * vanilla's text to Breeding and shows whatever comes back.
 */
using BondedCompanion.Companion;
using BondedCompanion.Core;
using BondedCompanion.Roles;
using BondedCompanion.Taming;
using HarmonyLib;

namespace BondedCompanion.Patches;

// Breeding hooks: procreation, eggs hatching, young growing up, and the hover text.
[HarmonyPatch(typeof(Procreation), nameof(Procreation.Procreate))]
[Feature("Babies")]
internal static class Procreation_Procreate_Patch
{
    private static void Prefix(Procreation __instance)
    {
        using var _t = SlowCalls.Time("Procreation_Procreate");
        Breeding.BeforeProcreate(__instance);
    }

    /// <summary>
    /// Takes no instance, so it can rely only on what Breeding kept from the matching prefix.
    /// </summary>
    private static void Postfix()
    {
        using var _t = SlowCalls.Time("Procreation_Procreate");
        Breeding.AfterProcreate();
    }
}

[HarmonyPatch(typeof(EggGrow), nameof(EggGrow.GrowUpdate))]
[Feature("Babies")]
internal static class EggGrow_GrowUpdate_Patch
{
    private static void Prefix(EggGrow __instance)
    {
        using var _t = SlowCalls.Time("EggGrow_GrowUpdate");
        Breeding.BeforeEggGrow(__instance);
    }

    private static void Postfix()
    {
        using var _t = SlowCalls.Time("EggGrow_GrowUpdate");
        Breeding.AfterEggGrow();
    }
}

[HarmonyPatch(typeof(Growup), nameof(Growup.GrowUpdate))]
[Feature("Babies")]
internal static class Growup_GrowUpdate_Patch
{
    private static void Prefix(Growup __instance)
    {
        using var _t = SlowCalls.Time("Growup_GrowUpdate");
        Breeding.BeforeGrowUpdate(__instance);
    }

    private static void Postfix()
    {
        using var _t = SlowCalls.Time("Growup_GrowUpdate");
        Breeding.AfterGrowUpdate();
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.GetHoverText))]
[Feature("Babies")]
internal static class Character_GetHoverText_Patch
{
    private static void Postfix(Character __instance, ref string __result)
    {
        using var _t = SlowCalls.Time("Character_GetHoverText");
        // Breeding's return value replaces vanilla's text outright, for every character, not only
        // tames.
        __result = Breeding.HoverText(__instance, __result);
    }
}
