/*
 * Hooks on taming, feeding and interaction with tames. Hover text and interaction on a Tameable go
 * through CompanionHoverText first. An item the game refused is offered to Feeding and then to
 * PetGear. Hunger and consumed food are reported to Feeding, with the food search bracketed by a
 * prefix and a finalizer. TameProgress can replace the taming update, GoForFood brackets
 * MonsterAI.UpdateAI with state passed from prefix to postfix, and two EnemyHud.LateUpdate
 * postfixes draw the taming bars and the bond bars.
 */
using HarmonyLib;
using UnityEngine;
using BondedCompanion.Care;
using BondedCompanion.Companion;
using BondedCompanion.Core;
using BondedCompanion.Gear;
using BondedCompanion.Taming;
using BondedCompanion.UI;

namespace BondedCompanion.Patches
{
    // The hover text of a companion.
    [HarmonyPatch(typeof(Tameable), "GetHoverText")]
    [Feature("Hover text")]
    internal static class Tameable_GetHoverText_Patch
    {
        private static void Postfix(Tameable __instance, ref string __result)
        {
            using (SlowCalls.Time("Tameable_GetHoverText"))
                __result = CompanionHoverText.For(__instance, __result);
        }
    }

    // Interacting with a companion may be handled before the game's own
    // interaction; when it is, the game's is skipped.
    [HarmonyPatch(typeof(Tameable), nameof(Tameable.Interact))]
    internal static class Tameable_Interact_Patch
    {
        private static bool Prefix(Tameable __instance, Humanoid user, bool hold, bool alt, ref bool __result)
        {
            using (SlowCalls.Time("Tameable_Interact"))
            {
                // The sense is inverted: true from BeforeInteract means not handled, so the game's
                // Interact runs. Otherwise the game's is skipped and Interact reports true.
                if (CompanionHoverText.BeforeInteract(__instance, user, hold, alt)) return true;
                __result = true;
                return false;
            }
        }
    }

    // An item used on a tame feeds it or, failing that, is put on as pet gear.
    [HarmonyPatch(typeof(Tameable), nameof(Tameable.UseItem))]
    [Feature("Care")]
    internal static class Tameable_UseItem_Patch
    {
        private static void Postfix(Tameable __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            using (SlowCalls.Time("Tameable_UseItem"))
            {
                // Food first, then gear.
                if (!__result && Feeding.Feed(__instance, user, item)) __result = true;
                // Gear is reached only if both the game and Feeding declined the item, so an item
                // they accepted is never equipped.
                if (!__result && PetGear.Equip(__instance, user, item)) __result = true;
            }
        }
    }

    // Records what a tame ate.
    [HarmonyPatch(typeof(Tameable), nameof(Tameable.OnConsumedItem))]
    [Feature("Care")]
    internal static class Tameable_OnConsumedItem_Patch
    {
        private static void Postfix(Tameable __instance, ItemDrop item)
        {
            using (SlowCalls.Time("Tameable_OnConsumedItem"))
                Feeding.OnAte(__instance, item);
        }
    }

    // Wraps the game's search for food.
    [HarmonyPatch(typeof(MonsterAI), "UpdateConsumeItem")]
    [Feature("Care")]
    internal static class MonsterAI_UpdateConsumeItem_Patch
    {
        private static void Prefix(MonsterAI __instance)
        {
            // Every MonsterAI's food search passes here, not only that of tames, and
            // Feeding.BeforeLookForFood gets the AI to decide.
            using (SlowCalls.Time("MonsterAI_UpdateConsumeItem"))
                Feeding.BeforeLookForFood(__instance);
        }

        // A finalizer, so the state set in the prefix is cleared on every
        // path out.
        private static void Finalizer()
        {
            using (SlowCalls.Time("MonsterAI_UpdateConsumeItem"))
                Feeding.AfterLookForFood();
        }
    }

    // Feeding may decide whether a tame is hungry; otherwise the game's
    // answer stands.
    [HarmonyPatch(typeof(Tameable), nameof(Tameable.IsHungry))]
    [Feature("Care")]
    internal static class Tameable_IsHungry_Patch
    {
        private static void Postfix(Tameable __instance, ref bool __result)
        {
            using (SlowCalls.Time("Tameable_IsHungry"))
                __result = Feeding.IsHungry(__instance) ?? __result;
        }
    }

    // Taming progress may take the place of the game's taming update.
    [HarmonyPatch(typeof(Tameable), "TamingUpdate")]
    [Feature("Taming")]
    internal static class Tameable_TamingUpdate_Patch
    {
        private static bool Prefix(Tameable __instance)
        {
            // A false return skips the game's TamingUpdate for this tame.
            using (SlowCalls.Time("Tameable_TamingUpdate"))
                return TameProgress.BeforeTamingUpdate(__instance);
        }
    }

    // Taming bars, drawn after the enemy HUD's own update.
    [HarmonyPatch(typeof(EnemyHud), nameof(EnemyHud.LateUpdate))]
    [Feature("Taming")]
    internal static class EnemyHud_LateUpdate_Patch
    {
        private static void Postfix(EnemyHud __instance)
        {
            using (SlowCalls.Time("TamingBars"))
                TamingBars.AfterEnemyHud(__instance);
        }
    }

    // Going for food around the monster AI's update.
    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    [Feature("Taming")]
    internal static class MonsterAI_UpdateAI_GoForFood_Patch
    {
        private static void Prefix(MonsterAI __instance, out bool __state)
        {
            // __state carries Before's result to the postfix.
            using (SlowCalls.Time("GoForFood"))
                __state = GoForFood.Before(__instance);
        }

        private static void Postfix(MonsterAI __instance, bool __state)
            => GoForFood.After(__instance, __state);
    }

    // The bond bars, drawn after the enemy HUD's own update.
    [HarmonyPatch(typeof(EnemyHud), nameof(EnemyHud.LateUpdate))]
    [Feature("Pet screen")]
    internal static class EnemyHud_LateUpdate_BondBar_Patch
    {
        private static void Postfix(EnemyHud __instance)
        {
            // Bond bars draw after the game's enemy HUD update, in a timing scope of their own.
            using (SlowCalls.Time("BondBars"))
                BondBars.AfterEnemyHud(__instance);
        }
    }
}
