/*
 * Hooks that apply pet gear and charms to companions, stop the game menu from taking Escape while
 * the pet screen is open, and add a wearer line to item tooltips. The gear logic is an ApplyDamage
 * prefix, so resistances and armour change the HitData before the game subtracts health. Charms
 * gain adrenaline by two paths: a damaging hit on a companion, and any AddAdrenaline call on a
 * non-player.
 */
using HarmonyLib;
using BondedCompanion.Companion;
using BondedCompanion.Core;
using BondedCompanion.Gear;
using BondedCompanion.UI;
using UnityEngine;

namespace BondedCompanion.Patches
{
    // Pet armour: resistances first, then the worn armour plus any charm
    // bonus is applied to the hit. A companion hit by an attacker also
    // gains adrenaline for its charms.
    [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
    [Feature("Gear")]
    internal static class Character_ApplyDamage_GearPatch
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            using (SlowCalls.Time("Character_ApplyDamage_Gear"))
            {
                var nview = __instance.m_nview;
                // Players and characters without a valid network view are skipped. Only characters
                // whose ZDO marks them as companions get gear effects.
                if (!__instance.IsPlayer() && nview != null && nview.IsValid()
                    && CompanionZdo.IsCompanion(nview.GetZDO()))
                {
                    // Charm adrenaline is counted only for hits that have an attacker and positive
                    // total damage, so hits with no attacker or no damage add none.
                    if (hit.GetAttacker() != null && hit.GetTotalDamage() > 0f)
                        PetCharms.AddAdrenaline(__instance, 1f);
                    // Resistances act on the hit before armour, so armour reduces damage that has
                    // already been resisted.
                    PetGear.Resist(nview.GetZDO(), hit);
                    float plate = PetGear.Armour(nview.GetZDO())
                                  + PetCharms.ExtraArmour(__instance);
                    // When worn armour plus charm bonus totals zero or less, ApplyArmor is not
                    // called.
                    if (plate > 0f) hit.ApplyArmor(plate);
                }
            }
        }
    }

    // Adrenaline a non-player character gains also feeds its charms.
    [HarmonyPatch(typeof(Character), nameof(Character.AddAdrenaline))]
    [Feature("Gear")]
    internal static class Character_AddAdrenaline_CharmPatch
    {
        private static void Prefix(Character __instance, float v)
        {
            using (SlowCalls.Time("Character_AddAdrenaline_Charm"))
                if (!__instance.IsPlayer()) PetCharms.AddAdrenaline(__instance, v);
        }
    }

    // Escape over the pet's open screen must close only the screen.
    [HarmonyPatch(typeof(Menu), "Update")]
    [Feature("Pet screen")]
    internal static class Menu_Update_Patch
    {
        // False skips the game menu's update while the pet screen holds
        // Escape.
        private static bool Prefix()
        {
            using (SlowCalls.Time("Menu_Update"))
                return !PetScreen.HoldsEscape;
        }
    }

    // The item tooltip gains a line about who wears the item.
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
    [Feature("Gear")]
    internal static class ItemData_GetTooltip_WhoWearsPatch
    {
        private static void Postfix(ItemDrop.ItemData item, ref string __result)
        {
            using (SlowCalls.Time("ItemData_GetTooltip_WhoWears"))
            {
                // An empty line leaves the tooltip untouched. Otherwise trailing newlines are
                // trimmed, so exactly one blank line separates the tooltip from the wearer line.
                string line = WhoWears.Line(item);
                if (line.Length > 0)
                    __result = __result.TrimEnd('\n') + "\n\n" + line;
            }
        }
    }
}
