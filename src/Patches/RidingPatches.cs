/*
 * Hooks that let a rider steer a tamed pet through its saddle. The saddle's wake, mount response,
 * interaction and dismount are reported to RideControls. Prefixes on ApplyControlls and Interact
 * may replace the game's saddle logic, and the rider's jump and attack flags are filtered by
 * reference in SetControls. While a pet is ridden, BeforeIdle can suppress both its idle movement
 * and its follow. The file also adds riding key hints, lets role perks see pickups through
 * Pickable.Interact, and lets a pouch set the container auto-close distance for one
 * InventoryGui.Update.
 */
using HarmonyLib;
using UnityEngine;
using BondedCompanion.Core;
using BondedCompanion.Riding;
using BondedCompanion.Roles;

namespace BondedCompanion.Patches
{
    // Riding controls are set up when a saddle wakes.
    [HarmonyPatch(typeof(Sadle), "Awake")]
    [Feature("Riding")]
    internal static class Sadle_Awake_Patch
    {
        private static void Postfix(Sadle __instance)
        {
            using (SlowCalls.Time("Sadle_Awake"))
                RideControls.AfterAwake(__instance);
        }
    }

    // Runs once the saddle's mount request has been answered.
    [HarmonyPatch(typeof(Sadle), "RPC_RequestRespons")]
    [Feature("Riding")]
    internal static class Sadle_RPC_RequestRespons_Patch
    {
        private static void Postfix(Sadle __instance, bool granted)
        {
            // AfterMounted receives the answer whether the request was granted or refused.
            using (SlowCalls.Time("Sadle_RPC_RequestRespons"))
                RideControls.AfterMounted(__instance, granted);
        }
    }

    // Drives a mounted pet: the rider's move/look input goes straight to the pet.
    [HarmonyPatch(typeof(Sadle), "ApplyControlls")]
    [Feature("Riding")]
    internal static class Sadle_ApplyControlls_Patch
    {
        private static bool Prefix(Sadle __instance, Vector3 moveDir, Vector3 lookDir,
                                   bool run, bool autoRun, bool block)
        {
            // True lets the game's ApplyControlls run afterwards. False means RideControls handled
            // the input and the game's version is skipped.
            using (SlowCalls.Time("Sadle_ApplyControlls"))
                return RideControls.ApplyControls(__instance, moveDir, lookDir,
                                                  run, autoRun, block);
        }
    }

    // Filters the rider's jump and attack inputs while riding.
    [HarmonyPatch(typeof(Player), "SetControls")]
    [Feature("Riding")]
    internal static class Player_SetControls_RidingPatch
    {
        private static void Prefix(Player __instance, ref bool jump, ref bool attack, ref bool attackHold,
                                   ref bool secondaryAttack, ref bool secondaryAttackHold)
        {
            using (SlowCalls.Time("Player_SetControls_Riding"))
                RideControls.BeforeSetControls(__instance, ref jump, ref attack, ref attackHold,
                                               ref secondaryAttack, ref secondaryAttackHold);
        }
    }

    // Mounting goes through the riding controls before the game's own logic.
    [HarmonyPatch(typeof(Sadle), "Interact")]
    [Feature("Riding")]
    internal static class Sadle_Interact_Patch
    {
        private static bool Prefix(Sadle __instance, Humanoid character, bool repeat, bool alt, ref bool __result)
        {
            using (SlowCalls.Time("Sadle_Interact"))
            {
                // __result is preset to false. When BeforeMount returns false, the game's Interact
                // is skipped and the interaction reports not handled; when it returns true, the
                // game's Interact runs and sets its own result.
                __result = false;
                return RideControls.BeforeMount(__instance, character, repeat, alt);
            }
        }
    }

    // Dismounting is reported to the riding controls.
    [HarmonyPatch(typeof(Sadle), "OnUseStop")]
    [Feature("Riding")]
    internal static class Sadle_OnUseStop_Patch
    {
        private static void Postfix(Sadle __instance, Player player)
        {
            using (SlowCalls.Time("Sadle_OnUseStop"))
                RideControls.AfterDismount(__instance, player);
        }
    }

    // Prevents a mounted pet from picking its own idle wander or follow
    // targets, so it holds a stable base position while the rider moves it.
    [HarmonyPatch(typeof(BaseAI), "IdleMovement")]
    [Feature("Riding")]
    internal static class BaseAI_IdleMovement_RidingPatch
    {
        private static bool Prefix(BaseAI __instance)
        {
            using (SlowCalls.Time("BaseAI_IdleMovement_Riding"))
                return RideControls.BeforeIdle(__instance);
        }
    }

    /// <summary>
    /// Follow goes through the same BeforeIdle check as IdleMovement, so one answer governs both.
    /// </summary>
    [HarmonyPatch(typeof(BaseAI), "Follow")]
    [Feature("Riding")]
    internal static class BaseAI_Follow_RidingPatch
    {
        private static bool Prefix(BaseAI __instance)
        {
            using (SlowCalls.Time("BaseAI_Follow_Riding"))
                return RideControls.BeforeIdle(__instance);
        }
    }

    // Shows the riding key hints.
    [HarmonyPatch(typeof(KeyHints), "UpdateHints")]
    [Feature("Riding")]
    internal static class KeyHints_UpdateHints_RidingPatch
    {
        private static void Postfix(KeyHints __instance)
        {
            using (SlowCalls.Time("KeyHints_UpdateHints_Riding"))
                RideKeyHints.AfterUpdateHints(__instance);
        }
    }

    /// <summary>
    /// Role perks around harvesting: the prefix decides before the game's Interact runs, and the
    /// postfix acts on that decision afterwards.
    /// </summary>
    [HarmonyPatch(typeof(Pickable), "Interact")]
    [Feature("Roles")]
    internal static class Pickable_Interact_Patch
    {
        private static void Prefix(Pickable __instance, Humanoid character, out bool __state)
        {
            // CanPick is evaluated before the game's Interact, so it sees the pickable as it was
            // before this interaction.
            using (SlowCalls.Time("Pickable_Interact"))
                __state = RolePerks.CanPick(__instance, character);
        }

        private static void Postfix(Pickable __instance, Humanoid character, bool __state)
        {
            using (SlowCalls.Time("Pickable_Interact"))
                if (__state) RolePerks.AfterPick(__instance, (Player)character);
        }
    }

    // A pouch may set the distance at which the open container closes;
    // the original distance is restored afterwards.
    [HarmonyPatch(typeof(InventoryGui), "Update")]
    [Feature("Roles")]
    internal static class InventoryGui_Update_Patch
    {
        private static void Prefix(InventoryGui __instance, out float __state)
        {
            using (SlowCalls.Time("InventoryGui_Update"))
            {
                // The game's own distance is saved in __state and also passed to
                // Pouch.CloseDistance, which returns the distance to use for this Update.
                __state = __instance.m_autoCloseDistance;
                __instance.m_autoCloseDistance =
                    Pouch.CloseDistance(__instance.m_currentContainer, __state);
            }
        }

        private static void Finalizer(InventoryGui __instance, float __state)
        {
            // A finalizer restores the saved distance even if Update throws, so the pouch's value
            // never outlives this one call.
            using (SlowCalls.Time("InventoryGui_Update"))
                __instance.m_autoCloseDistance = __state;
        }
    }
}
