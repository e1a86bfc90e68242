/*
 * Keeps tamed creatures and built pieces from harming each other through three Harmony hooks, each
 * timed by a SlowCalls.Time scope that is disposed when the hook returns. The two damage prefixes
 * return false to skip the vanilla damage RPC entirely when BaseSafety reports a tame's hit on a
 * built piece. The area-damage postfix can only turn a true result into false.
 */
using BondedCompanion.Behaviour;
using BondedCompanion.Core;
using HarmonyLib;
using UnityEngine;

namespace BondedCompanion.Patches;

// Hits from tames on built pieces are dropped.
[HarmonyPatch(typeof(WearNTear), nameof(WearNTear.RPC_Damage))]
[Feature("Base safety")]
internal static class WearNTear_RPC_Damage_Patch
{
    private static bool Prefix(WearNTear __instance, HitData hit)
    {
        using var _t = SlowCalls.Time("WearNTear_RPC_Damage");
        return !BaseSafety.IsTameHitOnBuilt(__instance.m_piece, hit);
    }
}

[HarmonyPatch(typeof(Destructible), nameof(Destructible.RPC_Damage))]
[Feature("Base safety")]
internal static class Destructible_RPC_Damage_Patch
{
    private static bool Prefix(Destructible __instance, HitData hit)
    {
        using var _t = SlowCalls.Time("Destructible_RPC_Damage");
        // Destructible has no piece field, so the Piece is looked up on the same object; when
        // there is none, null is passed on to BaseSafety.
        return !BaseSafety.IsTameHitOnBuilt(__instance.GetComponent<Piece>(), hit);
    }
}

// And area damage from built fires doesn't hit tames.
[HarmonyPatch(typeof(Aoe), nameof(Aoe.ShouldHit))]
[Feature("Base safety")]
internal static class Aoe_ShouldHit_Patch
{
    private static void Postfix(Aoe __instance, Collider collider, ref bool __result)
    {
        using var _t = SlowCalls.Time("Aoe_ShouldHit");
        // The BaseSafety check runs only for hits that vanilla would already apply.
        if (__result && BaseSafety.IsBuiltFireOnTame(__instance, collider))
            __result = false;
    }
}
