/* Stand-in for HarmonyX's UnpatchSelf, which Lib.Harmony (the real Harmony referenced here) lacks: an extension
   method that removes every patch made under the instance's Id. */
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        /// <summary>Removes all patches whose owner is this Harmony instance's Id, and no others.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
