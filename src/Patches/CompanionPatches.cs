/*
 * Hooks that put companions under the mod's own AI and run the local player's per-frame companion
 * systems. Prefixes on MonsterAI.UpdateAI, IdleMovement and Follow let CompanionBrain and
 * CompanionCombat replace the game's step, while target choice and movement are only observed
 * afterwards. For the local player only, Player.Update fans out each frame to the keeper,
 * commands, pet screen, light, perks, pouch and finder. Bed attach, sleep and detach events drive
 * Bedtime. A second Player.Update patch hides debug mode while a key combo is held.
 */
using HarmonyLib;
using UnityEngine;
using BondedCompanion.Behaviour;
using BondedCompanion.Care;
using BondedCompanion.Commands;
using BondedCompanion.Companion;
using BondedCompanion.Core;
using BondedCompanion.Gear;
using BondedCompanion.Roles;
using BondedCompanion.UI;

namespace BondedCompanion.Patches
{
    // Drives every companion's brain.
    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    internal static class MonsterAI_UpdateAI_Patch
    {
        private static bool Prefix(MonsterAI __instance, float dt, ref bool __result)
        {
            using (SlowCalls.Time("MonsterAI_UpdateAI"))
            {
                // When the brain declines, UpdateAI is skipped and reports false, and combat is
                // not driven on this tick.
                if (!CompanionBrain.BeforeUpdate(__instance))
                {
                    __result = false;
                    return false;
                }
                // With Combat modes off, the game's UpdateAI runs. Otherwise Drive's return says
                // whether it handled the tick. True skips the game's update and keeps Drive's
                // __result; false lets the game's update run and set __result itself.
                return !SafePatcher.IsOn("Combat modes")
                    || !CompanionCombat.Drive(__instance, dt, out __result);
            }
        }
    }

    // Companions decide their own idle movement.
    [HarmonyPatch(typeof(BaseAI), "IdleMovement")]
    internal static class BaseAI_IdleMovement_Patch
    {
        private static bool Prefix(BaseAI __instance, float dt)
        {
            // A false return skips the game's idle movement for this call.
            using (SlowCalls.Time("BaseAI_IdleMovement"))
                return CompanionBrain.BeforeIdleMovement(__instance, dt);
        }
    }

    /// <summary>
    /// As with idle movement, a false return from BeforeFollow skips the game's Follow.
    /// </summary>
    [HarmonyPatch(typeof(BaseAI), "Follow")]
    internal static class BaseAI_Follow_Patch
    {
        private static bool Prefix(BaseAI __instance, GameObject go, float dt)
        {
            using (SlowCalls.Time("BaseAI_Follow"))
                return CompanionBrain.BeforeFollow(__instance, go, dt);
        }
    }

    // Combat modes act on the target the game picked.
    [HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
    [Feature("Combat modes")]
    internal static class MonsterAI_UpdateTarget_Patch
    {
        private static void Postfix(MonsterAI __instance)
        {
            using (SlowCalls.Time("MonsterAI_UpdateTarget"))
                CombatModes.AfterUpdateTarget(__instance);
        }
    }

    // Keeps companions out of water.
    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.MoveTowards))]
    [Feature("Water")]
    internal static class BaseAI_MoveTowards_Patch
    {
        private static void Postfix(BaseAI __instance)
        {
            using (SlowCalls.Time("BaseAI_MoveTowards"))
                WaterAvoidance.AfterMoveTowards(__instance);
        }
    }

    // Per-frame work for the local player.
    [HarmonyPatch(typeof(Player), "Update")]
    internal static class Player_Update_Patch
    {
        private static void Postfix(Player __instance)
        {
            // Update is patched for every player, so all other players return here at once.
            if (__instance != Player.m_localPlayer) return;

            // The SlowCalls frame is closed here, before this frame's timed steps, which makes the
            // local player's Update the frame boundary for every timing.
            SlowCalls.EndFrame();

            // These steps run in this fixed order every frame, each in its own timing scope.
            using (SlowCalls.Time("CompanionKeeper")) CompanionKeeper.Update(__instance);
            using (SlowCalls.Time("Commands")) CompanionCommands.Update(__instance);
            using (SlowCalls.Time("PetScreen")) PetScreen.Update(__instance);
            using (SlowCalls.Time("TrinketLight")) TrinketLight.Update();
            using (SlowCalls.Time("RolePerks")) RolePerks.Update(__instance);
            using (SlowCalls.Time("Pouch")) Pouch.Update();
            using (SlowCalls.Time("PetFinder")) PetFinder.Tick();
        }
    }

    // Once the local player has spawned, the companion keeper is told.
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class Player_OnSpawned_Patch
    {
        private static void Postfix(Player __instance)
        {
            // Only the local player's spawn is reported.
            if (__instance == Player.m_localPlayer)
                CompanionKeeper.OnLocalPlayerSpawned();
        }
    }

    // Lying down in a bed starts bedtime.
    [HarmonyPatch(typeof(Player), nameof(Player.AttachStart))]
    [Feature("Care")]
    internal static class Player_AttachStart_Patch
    {
        private static void Postfix(Player __instance, bool isBed)
        {
            // Only a bed attachment by the local player starts bedtime; other attachments pass
            // isBed false.
            if (isBed && __instance == Player.m_localPlayer)
                Bedtime.OnLayDown(__instance);
        }
    }

    // Waking up after sleeping.
    [HarmonyPatch(typeof(Player), nameof(Player.SetSleeping))]
    [Feature("Care")]
    internal static class Player_SetSleeping_Patch
    {
        /// <summary>
        /// The prefix reads m_sleeping before the original changes it, so __state marks a real
        /// wake. For example, sleeping with sleep false gives true, while a repeated
        /// SetSleeping(false) gives false.
        /// </summary>
        private static void Prefix(Player __instance, bool sleep, out bool __state)
            => __state = __instance.m_sleeping && !sleep;

        private static void Postfix(Player __instance, bool __state)
        {
            if (__state && __instance == Player.m_localPlayer)
                Bedtime.OnWake(__instance);
        }
    }

    // Getting up ends bedtime.
    [HarmonyPatch(typeof(Player), nameof(Player.AttachStop))]
    [Feature("Care")]
    internal static class Player_AttachStop_Patch
    {
        private static void Postfix(Player __instance)
        {
            // IsAttached is checked after AttachStop, so bedtime ends only if the player really
            // ended up detached.
            if (__instance == Player.m_localPlayer && !__instance.IsAttached())
                Bedtime.GetUp();
        }
    }

    // While a key combo is held in debug mode, Player.Update runs with
    // debug mode off so the game's debug shortcuts don't fire. The
    // finalizer restores the flag on every path out.
    [HarmonyPatch(typeof(Player), nameof(Player.Update))]
    [Feature(Player_Update_DebugKeys_Patch.Feature)]
    internal static class Player_Update_DebugKeys_Patch
    {
        public const string Feature = "Combos skip debug keys";

        private static void Prefix(Player __instance, out bool __state)
        {
            // Debug mode is hidden only when it is on, this is the local player and a combo is
            // held. __state remembers whether it was hidden.
            __state = Player.m_debugMode
                && __instance == Player.m_localPlayer
                && KeyBinding.AnyComboDown();
            if (__state) Player.m_debugMode = false;
        }

        private static void Finalizer(bool __state)
        {
            // A finalizer runs even if Update throws, and it turns debug mode back on only where
            // the prefix turned it off.
            if (__state) Player.m_debugMode = true;
        }
    }
}
