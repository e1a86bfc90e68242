/*
 * Prefixes Game.Shutdown so that bedtime ends and companions are stored on logout, before the game
 * tears the world down.
 */
using HarmonyLib;
using BondedCompanion.Behaviour;
using BondedCompanion.Companion;

namespace BondedCompanion.Patches
{
    // On logout, bedtime ends and the companions are put away; a shutdown
    // already in progress is left alone.
    [HarmonyPatch(typeof(Game), "Shutdown")]
    internal static class Game_Shutdown_Patch
    {
        private static void Prefix(Game __instance)
        {
            // When the game already flags itself as shutting down, the logout steps are skipped.
            if (__instance.m_shuttingDown) return;
            Care.Bedtime.GetUp();
            CompanionKeeper.OnLogout();
        }
    }
}
