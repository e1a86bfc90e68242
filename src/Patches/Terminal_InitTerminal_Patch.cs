/*
 * Registers the mod's chat commands with a postfix on Terminal.InitTerminal, so they are added
 * each time the terminal initializes.
 */
using HarmonyLib;
using BondedCompanion.Commands;
using BondedCompanion.Core;

namespace BondedCompanion.Patches
{
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
    [Feature("Chat commands")]
    internal static class Terminal_InitTerminal_Patch
    {
        private static void Postfix() => CompanionCommands.RegisterChatCommands();
    }
}
