/*
 * Postfixes on the character select screen that hand the preview's lifecycle to MenuPreview. After
 * the preview is set up, the companions are added to it. After it is cleared, they are removed.
 * After the world list refreshes, MenuPreview gets the screen again.
 */
using HarmonyLib;
using BondedCompanion.Core;
using BondedCompanion.MainMenu;

namespace BondedCompanion.Patches
{
    // The selected character's companions join the select screen's
    // preview; clearing the preview removes them.
    [HarmonyPatch(typeof(FejdStartup), "SetupCharacterPreview")]
    [Feature("Select screen")]
    internal static class FejdStartup_SetupCharacterPreview_Patch
    {
        private static void Postfix(FejdStartup __instance) =>
            MenuPreview.AfterSetupPreview(__instance);
    }

    [HarmonyPatch(typeof(FejdStartup), "ClearCharacterPreview")]
    [Feature("Select screen")]
    internal static class FejdStartup_ClearCharacterPreview_Patch
    {
        private static void Postfix() => MenuPreview.Clear();
    }

    // Runs after the world list is refreshed.
    [HarmonyPatch(typeof(FejdStartup), "UpdateWorldList")]
    [Feature("Select screen")]
    internal static class FejdStartup_UpdateWorldList_Patch
    {
        private static void Postfix(FejdStartup __instance) =>
            MenuPreview.AfterUpdateWorldList(__instance);
    }
}
