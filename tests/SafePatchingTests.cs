/* Safe patching: features turned off in Debug/DisabledFeatures, a feature (or the mod's own patch) that the game no
 * longer fits taken out at load, slow-call logging and the debug keys under a held combo; then the rules beneath:
 * patches grouped by feature, and slow calls summed per name. The game "no longer fitting" is a copy of the plugin
 * DLL that names a member the stand-in game does not have, as a build against another game version would. */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BondedCompanion.Core;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace BondedCompanion.Tests;

public class SafePatchingTests
{
    /// <summary>Whether the loaded plugin has a patch on that game method.</summary>
    static bool Patched(Type type, string method) =>
        Harmony.GetPatchInfo(AccessTools.Method(type, method))?.Owners.Contains(Play.Guid) == true;

    /// <summary>The loaded plugin's prefix classes on that game method.</summary>
    static string[] OwnPrefixes(Type type, string method) => Harmony.GetPatchInfo(AccessTools.Method(type, method)).Prefixes
        .Where(patch => patch.owner == Play.Guid).Select(patch => patch.PatchMethod.DeclaringType.Name).ToArray();

    /// <summary>Boots a copy of the plugin DLL in which the name <paramref name="from"/> reads <paramref name="to"/>
    /// (same length), and starts a world.</summary>
    static void WorldWithRenamed(string from, string to)
    {
        byte[] dll = File.ReadAllBytes(Play.PluginPath), old = Encoding.UTF8.GetBytes(from);
        int at = Enumerable.Range(0, dll.Length - old.Length).Single(i => dll.AsSpan(i, old.Length).SequenceEqual(old));
        Encoding.UTF8.GetBytes(to).CopyTo(dll, at);
        string folder = Path.Combine(Path.GetTempPath(), "bc-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(Path.Combine(folder, "BondedCompanion.dll"), dll);
        GameHost.Boot(folder, Path.Combine(folder, "BondedCompanion.dll"));
        GameHost.StartWorld();
    }

    [Fact]
    public void FeaturesNamedInDisabledFeaturesStayUnpatchedAndAnUnknownNameIsLogged()
    {
        Play.World("[Debug]\nDisabledFeatures =  riding ,CARE  , Flying\n");
        Assert.Contains(Play.Log, line => line.Contains("Feature \"Riding\" is off: turned off in the config."));
        Assert.Contains(Play.Log, line => line.Contains("Feature \"Care\" is off: turned off in the config."));
        Assert.Contains(Play.Log, line => line.Contains("no feature called \"Flying\". Features: ") && line.Contains("Riding"));
        Assert.False(Patched(typeof(Sadle), "ApplyControlls"));
        Assert.False(Patched(typeof(Tameable), "IsHungry"));
        Assert.True(Patched(typeof(Tameable), "GetHoverText"));
    }

    [Theory]
    [InlineData("\0HaveStamina\0", "\0HaveStaminx\0", "Method not found: 'Boolean Sadle.HaveStaminx(Single)'")]
    [InlineData("\vUpdateHints", "\vUpdateHintx", "KeyHints_UpdateHints_RidingPatch couldn't be patched")]
    public void AFeatureTheGameNoLongerFitsIsTakenOutWholeAndTheRestWorks(string from, string to, string reason)
    {
        WorldWithRenamed(from, to);
        Assert.Contains(Play.Log, line => line.Contains("Feature \"Riding\" is off: ") && line.Contains(reason));
        Assert.False(Patched(typeof(Sadle), "Awake"));
        Assert.False(Patched(typeof(Player), "SetControls"));
        Assert.True(Patched(typeof(Pickable), "Interact"));
        Assert.Equal(Play.Text("$bondedcompanion_none"), Play.Say("companion").Split('\n').Last());
    }

    [Fact]
    public void WhenOneOfTheModsOwnPatchesDoesNotFitTheModTurnsOff()
    {
        WorldWithRenamed("\tOnSpawned", "\tOnSpawnex");
        Assert.Contains(Play.Log, line => line.Contains("The mod is off: Player_OnSpawned_Patch couldn't be patched"));
        Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), method => Harmony.GetPatchInfo(method).Owners.Contains(Play.Guid));
    }

    [Fact]
    public void APatchThatMeetsAMissingMemberAtRunTimeTakesOutItsFeatureThenTheMod()
    {
        // Only SlowCalls.Timer.Dispose reads Stopwatch.Frequency, reached through IDisposable, so the load-time walk
        // passes this copy and the patched methods fail in the first frames.
        WorldWithRenamed("\0Frequency\0", "\0Xrequency\0");
        Assert.Contains(Play.Log, line => line.Contains("Feature \"Riding\" is off: MissingFieldException"));
        Assert.Contains("BaseAI_IdleMovement_RidingPatch", OwnPrefixes(typeof(BaseAI), "IdleMovement"));
        EngineLoop.Step(0.02f);
        Assert.Equal(new[] { "BaseAI_IdleMovement_Patch" }, OwnPrefixes(typeof(BaseAI), "IdleMovement"));

        Assert.Contains(Play.Log, line => line.Contains("The mod is off: MissingFieldException"));
        EngineLoop.Step(0.02f);
        Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), method => Harmony.GetPatchInfo(method).Owners.Contains(Play.Guid));
    }

    [Fact]
    public void WithLogSlowUpdatesOnASlowFrameLogsAHitch()
    {
        Play.World("[Debug]\nLog Slow Updates = true\n");
        EngineLoop.Step(0.06f);
        EngineLoop.Step(0.02f);
        Assert.Contains(Play.Log, line => line.Contains("Frame hitch: 60 ms; this mod "));

        Play.World();
        EngineLoop.Step(0.06f);
        EngineLoop.Step(0.02f);
        Assert.DoesNotContain(Play.Log, line => line.Contains("Frame hitch"));
    }

    [Fact]
    public void InDebugModeAComboKeyDoesNotAlsoFireTheGamesDebugKey()
    {
        Player player = Play.World("[Keybinds]\nFind Pets = B\n");
        Player.m_debugMode = true;
        Input.Press(KeyCode.LeftShift);
        Input.Press(KeyCode.B);
        GameHost.Run(0.04f);
        Input.Release(KeyCode.B);
        Input.Release(KeyCode.LeftShift);
        GameHost.Run(0.04f);
        Assert.False(player.NoCostCheat());
        Assert.True(Player.m_debugMode);

        Input.Press(KeyCode.B);
        GameHost.Run(0.04f);
        Input.Release(KeyCode.B);
        Assert.True(player.NoCostCheat());
    }

    [Fact]
    public void AFeatureTurnedOffLeavesTheModsOwnPatchOnTheSameMethod()
    {
        Play.World("[Debug]\nDisabledFeatures = Riding\n");
        Assert.Equal(new[] { "BaseAI_IdleMovement_Patch" }, OwnPrefixes(typeof(BaseAI), "IdleMovement"));
        Assert.True(Patched(typeof(InventoryGui), "Update"));
    }

    [Fact]
    public void CallsOver2MsAreSummedByNameEvery10Seconds()
    {
        Play.World();
        string cfg = Path.Combine(Path.GetTempPath(), "bc-tests", Guid.NewGuid().ToString("N") + ".cfg");
        File.WriteAllText(cfg, "[Debug]\nLog Slow Updates = true\n");
        SlowCalls.BindConfig(new ConfigFile(cfg, true));
        BondedCompanionPlugin._log = new BepInEx.Logging.ManualLogSource("SlowCallsTest");
        SlowCalls.EndFrame();
        for (int i = 0; i < 2; i++)
            using (SlowCalls.Time("Nap")) System.Threading.Thread.Sleep(3);
        using (SlowCalls.Time("Quick")) { }
        EngineLoop.Step(10f);
        SlowCalls.EndFrame();
        Assert.Contains(Play.Log, line => line.Contains("Slow: Nap took over 2 ms 2 times in 10 s (worst "));
        Assert.DoesNotContain(Play.Log, line => line.Contains("Slow: Quick"));
    }

    [Fact]
    public void AnErrorInAPatchedMethodThatIsNoMissingMemberPassesThroughAndTurnsNothingOff()
    {
        Play.World();
        Character boar = GameHost.Spawn("Boar")[0].GetComponent<Character>();
        Assert.Throws<NullReferenceException>(() => boar.ApplyDamage(null, false, false));
        GameHost.Run(0.1f);
        Assert.True(Patched(typeof(Character), "ApplyDamage"));
        Assert.DoesNotContain(Play.Log, line => line.Contains(" is off"));
    }
}
