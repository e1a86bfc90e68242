/* Stand-in for the game's Terminal (the console and chat base), Console and Chat. Commands register themselves by
   name (ConsoleCommand); InitTerminal, run when a terminal wakes, registers the game's own commands that a player
   uses to set a scene: `devcommands` (cheats on/off), `spawn <prefab> [count] [level]` (in front of the player) and `tame`
   (tames the tameable creatures near the player). TryRunCommand runs a typed line; AddString prints to the terminal
   (kept in m_chatBuffer and handed to GameHost.Shown). */
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    public static bool m_cheat;
    static bool m_terminalInitialized;

    /// <summary>What the terminal printed, oldest first.</summary>
    public readonly List<string> m_chatBuffer = new List<string>();

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            Context = context;
            FullLine = line;
            Args = line.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
        }

        public int Length => Args.Length;
        public string this[int i] => Args[i];

        public bool TryParameterInt(int parameterIndex, out int value, int defaultValue = 0)
        {
            value = defaultValue;
            return parameterIndex < Length && int.TryParse(Args[parameterIndex], NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        public bool IsNetwork;
        public bool OnlyServer;
        public bool IsSecret;
        public bool AllowInDevBuild;
        public bool RemoteCommand;
        public bool OnlyAdmin;
        readonly ConsoleEvent m_action;
        readonly ConsoleOptionsFetcher m_tabOptionsFetcher;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false,
            bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, ConsoleOptionsFetcher optionsFetcher = null,
            bool alwaysRefreshTabOptions = false, bool remoteCommand = false, bool onlyAdmin = false)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            IsCheat = isCheat;
            IsNetwork = isNetwork;
            OnlyServer = onlyServer;
            IsSecret = isSecret;
            AllowInDevBuild = allowInDevBuild;
            RemoteCommand = remoteCommand;
            OnlyAdmin = onlyAdmin;
            m_action = action;
            m_tabOptionsFetcher = optionsFetcher;
            commands[Command] = this;
        }

        public object RunAction(ConsoleEventArgs args)
        {
            m_action?.Invoke(args);
            return true;
        }

        /// <summary>A cheat command needs devcommands on.</summary>
        public bool IsValid(Terminal context, bool skipAllowedCheck = false) => !IsCheat || m_cheat;

        public List<string> GetTabOptions() => m_tabOptionsFetcher?.Invoke();
    }

    protected virtual void Awake() => InitTerminal();

    /// <summary>Registers the game's commands (once; the registry lives until the game is reset).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitTerminal()
    {
        if (m_terminalInitialized) return;
        m_terminalInitialized = true;

        new ConsoleCommand("devcommands", "enables cheats", args =>
        {
            m_cheat = !m_cheat;
            args.Context.AddString("Dev commands: " + m_cheat);
        });

        new ConsoleCommand("spawn", "[prefab] [amount] [level] - spawns in front of you", args =>
        {
            const string usage = "Usage: spawn <prefab> [amount] [level]";
            if (args.Length < 2) { args.Context.AddString(usage); return; }
            int amount = 1, level = 1;
            if (args.Length >= 3 && !args.TryParameterInt(2, out amount, 1)) { args.Context.AddString(usage); return; }
            if (args.Length >= 4 && !args.TryParameterInt(3, out level, 1)) { args.Context.AddString(usage); return; }
            Player player = Player.m_localPlayer;
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(args[1]) : null;
            if (player == null || prefab == null) { args.Context.AddString("Missing object " + args[1]); return; }
            args.Context.AddString("Spawning object " + args[1]);
            foreach (GameObject go in GameHost.SpawnInFront(prefab, amount))
            {
                Character character = go.GetComponent<Character>();
                if (character != null && level > 1) character.SetLevel(level);
            }
        }, isCheat: true, optionsFetcher: () => ZNetScene.instance != null ? ZNetScene.instance.m_prefabs.ConvertAll(p => p.name) : new List<string>());

        new ConsoleCommand("tame", "tames all nearby tameable creatures", args =>
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            int tamed = TameAllInArea(player.transform.position, 20f);
            args.Context.AddString("Tamed " + tamed.ToString(CultureInfo.InvariantCulture) + " creatures");
        }, isCheat: true);
    }

    /// <summary>Tames every tameable creature within radius of the point; returns how many.</summary>
    static int TameAllInArea(Vector3 point, float radius)
    {
        int count = 0;
        foreach (Character character in new List<Character>(Character.GetAllCharacters()))
        {
            if (character == null || character.IsPlayer() || Vector3.Distance(character.transform.position, point) > radius) continue;
            Tameable tameable = character.GetComponent<Tameable>();
            if (tameable == null) continue;
            tameable.Tame();
            count++;
        }
        return count;
    }

    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        GameHost.Show(text);
    }

    /// <summary>Runs a typed line: the first word names the command, the rest are its arguments.</summary>
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        var args = new ConsoleEventArgs(text, this);
        if (args.Length == 0) return;
        if (!commands.TryGetValue(args[0].ToLowerInvariant(), out ConsoleCommand command))
        {
            if (!silentFail) AddString("Unknown command: " + args[0]);
            return;
        }
        // In this stub the check looks only at IsCheat and the devcommands toggle, and it ignores
        // the context and skipAllowedCheck arguments. The OnlyServer, OnlyAdmin and
        // AllowInDevBuild flags that a command sets never restrict it here, unlike the game's
        // terminal, which checks them before it runs a command.
        if (!command.IsValid(this, skipAllowedCheck))
        {
            if (!silentFail) AddString("'" + command.Command + "' needs devcommands.");
            return;
        }
        command.RunAction(args);
    }

    internal static void ResetStatics()
    {
        commands.Clear();
        m_cheat = false;
        m_terminalInitialized = false;
    }
}

/// <summary>The in-game console (F5).</summary>
public partial class Console : Terminal
{
    public static Console instance => s_instance;
    static Console s_instance;
    public bool m_visible;

    protected override void Awake()
    {
        s_instance = this;
        base.Awake();
    }

    void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    public static bool IsVisible() => s_instance != null && s_instance.m_visible;

    internal new static void ResetStatics() => s_instance = null;
}

/// <summary>The chat window; its lines run the same commands with a leading '/'.</summary>
public partial class Chat : Terminal
{
    public static Chat instance => s_instance;
    static Chat s_instance;
    public bool m_chatWindowVisible;
    public bool m_focused;

    protected override void Awake()
    {
        s_instance = this;
        base.Awake();
    }

    void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    public bool IsChatDialogWindowVisible() => m_chatWindowVisible;
    public bool HasFocus() => m_focused;

    internal new static void ResetStatics() => s_instance = null;
}
