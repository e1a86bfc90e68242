/*
 * Sets the mod up once when the plugin loads. Every settings class first binds its entries to the
 * plugin's config file. Then translations load, the petting and role perk handlers register, and
 * the bed and gear prefabs are queued until the vanilla prefabs exist. Harmony patches are then
 * applied through SafePatcher, and the menu preview assets are prepared only when SafePatcher
 * reports that switch on. Unloading the plugin removes the patches again.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BondedCompanion.Behaviour;
using BondedCompanion.Care;
using BondedCompanion.Commands;
using BondedCompanion.Companion;
using BondedCompanion.Gear;
using BondedCompanion.Prefabs;
using BondedCompanion.Core;
using BondedCompanion.MainMenu;
using BondedCompanion.Roles;
using BondedCompanion.Taming;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace BondedCompanion
{
    /// <summary>
    /// Jotunn's network check requires every peer to run the mod, with versions matching at least
    /// down to the minor number.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class BondedCompanionPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The GUID also names the Harmony instance, so UnpatchSelf in OnDestroy removes only the
        /// patches made under this ID.
        /// </summary>
        public const string PluginGUID    = "norvedor.bondedcompanion";
        public const string PluginName    = "Bonded Companion";
        public const string PluginVersion = "0.1.1";

        /// <summary>
        /// A static logger that the rest of the mod shares; it is set before any other step in
        /// Awake.
        /// </summary>
        internal static ManualLogSource _log;
        private Harmony _harmony;

        private void Awake()
        {
            _log = Logger;

            // All config entries are bound before anything below registers or patches, so every
            // later step in Awake runs with them in place.
            SlowCalls.BindConfig(Config);
            Bonding.BindConfig(Config);
            TameProgress.BindConfig(Config);
            CompanionKeeper.BindConfig(Config);
            Injury.BindConfig(Config);
            CompanionCommands.BindConfig(Config);
            Feeding.BindConfig(Config);
            Diet.BindConfig(Config);
            Resting.BindConfig(Config);
            Petting.BindConfig(Config);
            Bond.BindConfig(Config);
            Toughness.BindConfig(Config);
            RolePerks.BindConfig(Config);
            Pouch.BindConfig(Config);
            HomeJobs.BindConfig(Config);
            PetCharms.BindConfig(Config);

            Translations.Load();

            Petting.Register();
            RolePerks.Register();

            // Prefab registration waits for Jotunn's event because vanilla prefabs are not yet
            // available during Awake.
            PrefabManager.OnVanillaPrefabsAvailable += BedPrefabs.Register;
            PrefabManager.OnVanillaPrefabsAvailable += GearPrefabs.Register;

            _harmony = new Harmony(PluginGUID);
            SafePatcher.PatchAll(_harmony, Config, Logger);

            if (SafePatcher.IsOn("Select screen"))
            {
                MenuPreview.PrepareAssets();
            }
        }

        private void OnDestroy()
        {
            // Null-conditional because Awake may stop before the Harmony instance is created.
            _harmony?.UnpatchSelf();
        }
    }
}
