/* The start: the plugin loads through the chainloader and sets itself up; unloading removes its patches. */
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using Xunit;

namespace BondedCompanion.Tests;

public class StartTests
{
    [Fact]
    public void PluginLoadsSetsUpAndUnloads()
    {
        // Play.Boot returns the folder that holds the config file read below, and the plugin must
        // already be registered under its Guid.
        string folder = Play.Boot();
        Assert.True(Chainloader.PluginInfos.ContainsKey(Play.Guid));

        // The config file is named after the plugin Guid, and each expected section must appear in
        // it as a "[Name]" header.
        string cfg = File.ReadAllText(Path.Combine(folder, Play.Guid + ".cfg"));
        foreach (string section in new[] { "Bond", "Bonding", "Care", "Debug", "Diet", "Following", "Gear", "Health", "Injury", "Keybinds", "Pouch", "Roles", "Taming" })
        {
            Assert.Contains("[" + section + "]", cfg);
        }
        Assert.Equal("You have no companion.", Play.Text("$bondedcompanion_none"));
        // Beds and gear wait for the game's prefabs.
        Assert.Null(ZNetScene.instance);

        // Starting the world creates the game's prefabs, so each of the five beds must now have a
        // Piece component.
        GameHost.StartWorld();
        foreach (string bed in new[] { "boar", "wolf", "lox", "asksvin", "moose" })
        {
            Assert.NotNull(ZNetScene.instance.GetPrefab("bondedcompanion_bed_" + bed).GetComponent<Piece>());
        }
        Assert.NotNull(ObjectDB.instance.GetItemPrefab("bondedcompanion_collar_hunter"));
        Assert.DoesNotContain(Play.Log, line => line.Contains(" is off"));
        // Before unloading, at least one patched method must list the plugin Guid among its
        // Harmony owners.
        Assert.Contains(Harmony.GetAllPatchedMethods(), method => Harmony.GetPatchInfo(method).Owners.Contains(Play.Guid));

        // After unloading, no patched method may still name the plugin Guid as an owner.
        Chainloader.UnloadPlugins();
        Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), method => Harmony.GetPatchInfo(method).Owners.Contains(Play.Guid));
    }
}
