/* Stand-in for Jotunn's LocalizationManager: hands out the mods' CustomLocalization, whose words for the game's
   language reach the game's Localization. */
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public class LocalizationManager
    {
        private static LocalizationManager _instance;
        private readonly CustomLocalization _localization = new CustomLocalization();

        static LocalizationManager() { UnityEngine.EngineLoop.OnReset += () => _instance = null; }

        public static LocalizationManager Instance => _instance ??= new LocalizationManager();

        /// <summary>The localization that mods add their translations to.</summary>
        public CustomLocalization GetLocalization() => _localization;

        internal void PushToGame() => _localization.PushToGame();
    }
}
