/*
 * Applies companion care to health and to damage in both directions. After vanilla sets up max
 * health, CompanionCare adjusts it. Before damage lands, Toughness sees the hit and companions
 * have it scaled by their damage-taken factor. Damage RPCs are bracketed by Toughness Before and
 * After calls, and attacks a companion makes are scaled by its damage factor. Companion status is
 * read from the creature's ZDO, so a creature without a network view or a ZDO is left untouched.
 */
using BondedCompanion.Care;
using BondedCompanion.Companion;
using BondedCompanion.Core;
using HarmonyLib;
using UnityEngine;

namespace BondedCompanion.Patches;

[HarmonyPatch(typeof(Character), nameof(Character.SetupMaxHealth))]
[Feature("Care")]
internal static class Character_SetupMaxHealth_Patch
{
    private static void Postfix(Character __instance)
    {
        using var _t = SlowCalls.Time("Character_SetupMaxHealth");
        CompanionCare.AfterSetupMaxHealth(__instance);
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
[Feature("Care")]
internal static class Character_ApplyDamage_CarePatch
{
    /// <summary>
    /// High priority puts this prefix ahead of normal-priority ApplyDamage prefixes, such as the
    /// injury check.
    /// </summary>
    [HarmonyPriority(Priority.High)]
    private static void Prefix(Character __instance, HitData hit)
    {
        using var _t = SlowCalls.Time("Character_ApplyDamage_Care");
        Toughness.BeforeApplyDamage(__instance, hit);

        var zdo = __instance.m_nview != null ? __instance.m_nview.GetZDO() : null;
        if (zdo != null && CompanionZdo.IsCompanion(zdo))
            hit.ApplyModifier(CompanionCare.DamageTakenFactor(zdo));
    }

}

[HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
[Feature("Care")]
internal static class Character_RPC_Damage_ToughnessPatch
{
    private static void Prefix(Character __instance)
    {
        using var _t = SlowCalls.Time("Character_RPC_Damage_Toughness");
        Toughness.BeforeDamage(__instance);
    }

    /// <summary>
    /// Takes no instance, so it pairs with the BeforeDamage call made in the prefix of the same
    /// RPC.
    /// </summary>
    private static void Postfix()
    {
        using var _t = SlowCalls.Time("Character_RPC_Damage_Toughness");
        Toughness.AfterDamage();
    }
}

[HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyAttack))]
[Feature("Care")]
internal static class SEMan_ModifyAttack_Patch
{
    private static void Postfix(SEMan __instance, ref HitData hitData)
    {
        using var _t = SlowCalls.Time("SEMan_ModifyAttack");
        var zdo = __instance.m_character != null && __instance.m_character.m_nview != null
            ? __instance.m_character.m_nview.GetZDO()
            : null;

        if (zdo != null && CompanionZdo.IsCompanion(zdo))
            hitData.m_damage.Modify(CompanionCare.DamageFactor(zdo));
    }
}
