/*
 * Starts the plugin as the stand-in host loads it, the way the example does: a fresh boot (a new copy of the plugin
 * loaded from its DLL through the chainloader, with its own config folder), then a fresh world with the local player.
 * Game state is static, so tests run one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BondedCompanion.Tests;

internal static class Play
{
    public const string Guid = "norvedor.bondedcompanion";
    public static string PluginPath => Path.Combine(AppContext.BaseDirectory, "BondedCompanion.dll");

    /// <summary>Boots with the plugin (its .cfg holding <paramref name="config"/> first, when given) at the main menu.</summary>
    public static string Boot(string config = null, params string[] extraPlugins)
    {
        string folder = Path.Combine(Path.GetTempPath(), "bc-tests", System.Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        if (config != null) File.WriteAllText(Path.Combine(folder, Guid + ".cfg"), config);
        GameHost.Boot(folder, new[] { PluginPath }.Concat(extraPlugins).ToArray());
        return folder;
    }

    /// <summary>Boots and starts a fresh world; returns the local player.</summary>
    public static Player World(string config = null)
    {
        Boot(config);
        return GameHost.StartWorld();
    }

    /// <summary>Types a console line, lets a little game time pass, and returns what the game showed since.</summary>
    public static string Say(string line, float seconds = 0.1f)
    {
        int before = GameHost.Shown.Count;
        GameHost.Type(line);
        GameHost.Run(seconds);
        return string.Join("\n", GameHost.Shown.Skip(before));
    }

    /// <summary>Spawns a creature in front of the player, tames it with the game's console and bonds it through the
    /// mod's command while looking at it.</summary>
    public static Character Companion(string species = "Boar")
    {
        Say("devcommands");
        Character creature = GameHost.Spawn(species)[0].GetComponent<Character>();
        Say("tame");
        GameHost.LookAt(creature.transform.position + Vector3.up * 0.5f);
        Say("companion bond");
        return creature;
    }

    /// <summary>The plugin's log lines.</summary>
    public static IEnumerable<string> Log => Logger.Lines;

    /// <summary>Localizes a token the way the game shows it.</summary>
    public static string Text(string token, params string[] words) => Localization.instance.Localize(token, words);
}
