/*
 * Hooks that let role perks see hits and steer the loot of a death, and that advance petting on
 * status effect updates. Two loot paths are bracketed: CharacterDrop.OnDeath and Ragdoll.SpawnLoot
 * each open state in a prefix, and a finalizer clears it through the shared RolePerks.AfterDrop.
 * Ragdoll.Setup hands RolePerks each ragdoll together with its CharacterDrop. DropItems lets
 * RolePerks move the centre point of the drop.
 */
using HarmonyLib;
using BondedCompanion.Care;
using BondedCompanion.Core;
using BondedCompanion.Roles;
using UnityEngine;

namespace BondedCompanion.Patches
{
    // Role perks look at each hit before its damage is applied.
    [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
    [Feature("Roles")]
    internal static class Character_ApplyDamage_RolePatch
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            // As a prefix, this lets a perk change the HitData before damage lands; the gear and
            // threat prefixes on ApplyDamage see the same object.
            using (SlowCalls.Time("Character_ApplyDamage_Role"))
                RolePerks.BeforeApplyDamage(__instance, hit);
        }
    }

    // Role perks around the drops of a death.
    [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.OnDeath))]
    [Feature("Roles")]
    internal static class CharacterDrop_OnDeath_Patch
    {
        private static void Prefix(CharacterDrop __instance)
        {
            using (SlowCalls.Time("CharacterDrop_OnDeath"))
                RolePerks.BeforeDrop(__instance);
        }

        // A finalizer, so the state set in the prefix is cleared on every
        // path out.
        private static void Finalizer()
        {
            using (SlowCalls.Time("CharacterDrop_OnDeath"))
                RolePerks.AfterDrop();
        }
    }

    // Every death path builds a ragdoll around its CharacterDrop.
    [HarmonyPatch(typeof(Ragdoll), nameof(Ragdoll.Setup))]
    [Feature("Roles")]
    internal static class Ragdoll_Setup_Patch
    {
        private static void Postfix(Ragdoll __instance, CharacterDrop characterDrop)
        {
            using (SlowCalls.Time("Ragdoll_Setup"))
                RolePerks.AfterRagdollSetup(__instance, characterDrop);
        }
    }

    [HarmonyPatch(typeof(Ragdoll), nameof(Ragdoll.SpawnLoot))]
    [Feature("Roles")]
    internal static class Ragdoll_SpawnLoot_Patch
    {
        private static void Prefix(Ragdoll __instance)
        {
            // The prefix opens state for the ragdoll's loot, just as BeforeDrop does for
            // CharacterDrop.OnDeath.
            using (SlowCalls.Time("Ragdoll_SpawnLoot"))
                RolePerks.BeforeRagdollLoot(__instance);
        }

        // A finalizer, so the state set in the prefix is cleared on every
        // path out.
        private static void Finalizer()
        {
            using (SlowCalls.Time("Ragdoll_SpawnLoot"))
                RolePerks.AfterDrop();
        }
    }

    [HarmonyPatch(typeof(CharacterDrop), "DropItems")]
    [Feature("Roles")]
    internal static class CharacterDrop_DropItems_Patch
    {
        // Role perks may move where the items are dropped.
        private static void Prefix(ref Vector3 centerPos)
        {
            using (SlowCalls.Time("CharacterDrop_DropItems"))
                RolePerks.RedirectDrop(ref centerPos);
        }
    }

    // Each status effect update also advances petting.
    [HarmonyPatch(typeof(SE_Stats), "UpdateStatusEffect")]
    [Feature("Care")]
    internal static class SE_Stats_UpdateStatusEffect_Patch
    {
        private static void Postfix(SE_Stats __instance, float dt)
        {
            // This runs after every SE_Stats update with that update's dt, and Petting gets every
            // such effect, not only those of companions.
            using (SlowCalls.Time("SE_Stats_UpdateStatusEffect"))
                Petting.AfterUpdateEffect(__instance, dt);
        }
    }
}
