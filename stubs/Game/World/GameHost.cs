/* Stand-in only (no game class of this name): the host that boots the stand-in game, as the game's executable and
   BepInEx's preloader would. Boot resets the engine and every game static, makes the game's prefabs, loads the plugins
   through the chainloader and shows the main menu. StartWorld wakes the world (ZNetScene, ObjectDB, Jotunn's
   OnVanillaPrefabsAvailable, ZNet, the ground, camera, environment, screens, the console and Game), then runs one
   frame, in which Game.Start runs and the local player spawns (Player.OnSpawned). Run steps frames of 1/50 s, Type
   types a console line, LookAt turns the player's view, Spawn puts prefabs in front of the player, Shown is what the game showed the player (messages, localized; console output), Logout runs
   Game.Shutdown and goes back to the main menu. Worlds (their ZDOs, time, global keys) and player profiles persist
   across Logout/StartWorld within one Boot. */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

public static partial class GameHost
{
    /// <summary>The assemblies Boot loads as plugins when none are given to it.</summary>
    public static readonly List<Assembly> Plugins = new List<Assembly>();

    /// <summary>What the game showed the player since Boot, oldest first: messages (localized) and console output.</summary>
    public static readonly List<string> Shown = new List<string>();

    /// <summary>Every prefab of the game (made at Boot); ZNetScene takes them when it wakes.</summary>
    public static List<GameObject> AllPrefabs { get; private set; } = new List<GameObject>();

    /// <summary>The item prefabs (with an ItemDrop), for ObjectDB.</summary>
    public static List<GameObject> ItemPrefabs { get; private set; } = new List<GameObject>();

    /// <summary>The world being played, or null at the main menu.</summary>
    public static World CurrentWorld { get; private set; }

    /// <summary>The inactive object the host's own prefab templates hang under.</summary>
    public static GameObject PrefabHolder { get; private set; }

    /// <summary>A world's saved state, kept for the Boot.</summary>
    public class WorldSave
    {
        public readonly Dictionary<ZDOID, ZDO> m_zdos = new Dictionary<ZDOID, ZDO>();
        public readonly HashSet<string> m_globalKeys = new HashSet<string>();
        /// <summary>A new world starts in the morning of day 1 (of EnvMan's default 1200 s day).</summary>
        public double m_netTime = 1200.0 * 1.3;
    }

    static readonly Dictionary<long, WorldSave> s_worlds = new Dictionary<long, WorldSave>();
    static GameObject s_worldRoot;
    static System.Random s_random = new System.Random(0);

    static GameHost()
    {
        EngineLoop.OnReset += ResetStatics;
    }

    static partial void AddCreaturePrefabs(List<GameObject> prefabs);
    static partial void AddItemPrefabs(List<GameObject> prefabs);

    // ---- boot ----

    /// <summary>Resets the engine and the game, makes the prefabs, loads the plugins (the given assemblies, else
    /// <see cref="Plugins"/>) with their config in <paramref name="configFolder"/> (a new temporary folder when null),
    /// and shows the main menu.</summary>
    public static void Boot(string configFolder = null, params Assembly[] plugins) =>
        Boot(configFolder, () => Chainloader.LoadPlugins(plugins != null && plugins.Length > 0 ? plugins : Plugins.ToArray()));

    /// <summary>Boots as above, loading each plugin from its DLL file, as BepInEx loads its plugins folder (a fresh
    /// copy of the plugin at every Boot).</summary>
    public static void Boot(string configFolder, params string[] pluginPaths) =>
        Boot(configFolder, () => Chainloader.LoadPlugins(pluginPaths));

    static void Boot(string configFolder, Action loadPlugins)
    {
        EngineLoop.Reset();
        ResetStatics();
        Paths.ConfigPath = configFolder ?? Path.Combine(Path.GetTempPath(), "GameHost-" + Guid.NewGuid().ToString("N"), "config");
        Directory.CreateDirectory(Paths.ConfigPath);
        MakePrefabs();
        loadPlugins();
        GameScreens.OpenMainMenu();
    }

    static void MakePrefabs()
    {
        PrefabHolder = new GameObject("GameHost_Prefabs");
        PrefabHolder.SetActive(false);
        var prefabs = new List<GameObject>();
        AddCreaturePrefabs(prefabs);
        AddItemPrefabs(prefabs);
        prefabs.Add(MakePlayerPrefab());
        AllPrefabs = prefabs;
        ItemPrefabs = prefabs.FindAll(p => p != null && p.GetComponent<ItemDrop>() != null);
    }

    /// <summary>The player's body: a ZNetView (not kept in the saved world), a capsule on the character layer,
    /// skills, and the Player (a Humanoid, which makes its inventory).</summary>
    static GameObject MakePlayerPrefab()
    {
        var go = new GameObject("Player");
        go.transform.SetParent(PrefabHolder.transform, false);
        go.layer = LayerMask.NameToLayer("character");
        go.AddComponent<ZNetView>().m_persistent = false;
        var capsule = go.AddComponent<CapsuleCollider>();
        capsule.radius = 0.4f;
        capsule.height = 1.8f;
        capsule.center = new Vector3(0f, 0.9f, 0f);
        go.AddComponent<Rigidbody>().useGravity = false;
        go.AddComponent<ZSyncAnimation>();
        go.AddComponent<Skills>();
        Player player = go.AddComponent<Player>();
        player.m_name = "Human";
        player.m_faction = Character.Faction.Players;
        player.m_health = 25f;
        return go;
    }

    // ---- world ----

    /// <summary>Starts (or re-enters) a world with the named character, and spawns it. Returns the local player.</summary>
    public static Player StartWorld(string world = "World", string playerName = "Player")
    {
        if (PrefabHolder == null) throw new InvalidOperationException("GameHost.Boot must run before StartWorld.");
        if (Game.instance != null) Logout();
        CurrentWorld = World.GetCreateWorld(world);
        PlayerProfile profile = PlayerProfile.GetOrCreate(playerName);
        profile.Save();
        Game.SetProfile(profile);

        s_worldRoot = new GameObject("_GameMain");
        Add<ZNetScene>("_NetScene");
        Add<ObjectDB>("_ObjectDB");
        PrefabManager.Instance.RaiseVanillaPrefabsAvailable();
        Add<ZNet>("_ZNet");
        Add<ZoneSystem>("_ZoneSystem");
        Add<EnvMan>("_EnvMan");
        GameObject cameraObject = Add<Camera>("Main Camera").gameObject;
        cameraObject.tag = "MainCamera";
        cameraObject.AddComponent<GameCamera>();
        Add<MessageHud>("_MessageHud");
        Add<Chat>("_Chat");
        if (Console.instance == null) Object.DontDestroyOnLoad(new GameObject("_Console").AddComponent<Console>().gameObject);
        GameScreens.OpenGame();
        Add<Game>("_Game");
        EngineLoop.Step(1f / 50f);
        if (Player.m_localPlayer == null) throw new InvalidOperationException("The local player did not spawn.");
        return Player.m_localPlayer;
    }

    static T Add<T>(string name) where T : Component
    {
        var go = new GameObject(name);
        go.transform.SetParent(s_worldRoot.transform, false);
        return go.AddComponent<T>();
    }

    /// <summary>Runs the game for that long, in frames of 1/50 s.</summary>
    public static void Run(float seconds)
    {
        int frames = Mathf.Max(1, Mathf.RoundToInt(seconds * 50f));
        for (int i = 0; i < frames; i++) EngineLoop.Step(1f / 50f);
    }

    /// <summary>Types a line into the console and runs it (the console is opened if it isn't yet).</summary>
    public static void Type(string line)
    {
        if (Console.instance == null) Object.DontDestroyOnLoad(new GameObject("_Console").AddComponent<Console>().gameObject);
        Console.instance.m_chatBuffer.Add("> " + line);
        Console.instance.TryRunCommand(line);
    }

    /// <summary>Turns the local player's view to a point, as moving the mouse would: the look direction, the camera
    /// and what the player hovers follow at once.</summary>
    public static void LookAt(Vector3 point)
    {
        Player player = Player.m_localPlayer;
        if (player == null || GameCamera.instance == null) throw new InvalidOperationException("No local player in a world.");
        player.SetLookDir(point - GameCamera.instance.EyePoint(player));
        GameCamera.instance.UpdateCamera();
        player.UpdateHover();
    }

    /// <summary>Spawns a prefab (by name) in front of the local player, as the console's spawn does.</summary>
    public static List<GameObject> Spawn(string prefab, int count = 1)
    {
        GameObject original = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
        if (original == null) throw new ArgumentException("No prefab named " + prefab);
        return SpawnInFront(original, count);
    }

    /// <summary>Copies of the prefab on the ground 2 m ahead of where the local player looks, side by side 1 m apart,
    /// facing the player.</summary>
    internal static List<GameObject> SpawnInFront(GameObject prefab, int count)
    {
        var made = new List<GameObject>();
        Player player = Player.m_localPlayer;
        if (player == null || count < 1) return made;
        Vector3 forward = player.GetLookDir(); forward.y = 0f;
        forward = forward.sqrMagnitude > 0.0001f ? forward.normalized : Vector3.forward;
        Vector3 right = Vector3.Cross(Vector3.up, forward);
        Quaternion facing = Quaternion.LookRotation(-forward);
        for (int i = 0; i < count; i++)
        {
            Vector3 at = player.transform.position + forward * 2f + right * (i - (count - 1) * 0.5f);
            at.y = ZoneSystem.instance != null ? ZoneSystem.instance.GetSolidHeight(at) : at.y;
            GameObject go = Object.Instantiate(prefab, at, facing);
            Piece piece = go.GetComponent<Piece>();
            if (piece != null) piece.SetCreator(player.GetPlayerID());
            made.Add(go);
        }
        return made;
    }

    /// <summary>Logs out: Game.Shutdown saves the profile and the world, then the world is left for the main menu.</summary>
    public static void Logout()
    {
        if (Game.instance == null) return;
        Game.instance.Logout();
    }

    /// <summary>Destroys the world's objects and shows the main menu (Game.Logout's scene change).</summary>
    internal static void LeaveWorld()
    {
        GameScreens.CloseGame();
        foreach (Player player in new List<Player>(Player.GetAllPlayers())) if (player != null) Object.DestroyImmediate(player.gameObject);
        if (s_worldRoot != null) Object.DestroyImmediate(s_worldRoot);
        s_worldRoot = null;
        CurrentWorld = null;
        Player.m_localPlayer = null;
        GameScreens.OpenMainMenu();
    }

    // ---- shared ----

    /// <summary>Records what the game showed the player.</summary>
    internal static void Show(string text) => Shown.Add(text);

    public static WorldSave GetWorldSave(World world)
    {
        if (!s_worlds.TryGetValue(world.m_uid, out WorldSave save)) s_worlds[world.m_uid] = save = new WorldSave();
        return save;
    }

    /// <summary>A new nonzero 64-bit id (sessions, player ids), from the Boot's seeded random.</summary>
    internal static long NewUID()
    {
        long id;
        do id = ((long)s_random.Next() << 32) ^ (long)(uint)s_random.Next(); while (id == 0L);
        return id;
    }

    /// <summary>Clears every game static: run on each engine reset (so at each Boot).</summary>
    static void ResetStatics()
    {
        Shown.Clear();
        AllPrefabs = new List<GameObject>();
        ItemPrefabs = new List<GameObject>();
        CurrentWorld = null;
        PrefabHolder = null;
        s_worldRoot = null;
        s_worlds.Clear();
        s_random = new System.Random(0);
        ZDOMan.ResetStatics();
        ZNet.ResetStatics();
        ZNetScene.ResetStatics();
        ZRoutedRpc.ResetStatics();
        ZNetView.m_initZDO = null;
        ZNetView.m_useInitZDO = false;
        Game.ResetStatics();
        Player.ResetStatics();
        PlayerProfile.ResetStatics();
        Terminal.ResetStatics();
        Console.ResetStatics();
        Chat.ResetStatics();
        MessageHud.ResetStatics();
        Localization.ResetStatics();
        ZInput.ResetStatics();
        EnvMan.ResetStatics();
        ZoneSystem.ResetStatics();
        GameCamera.ResetStatics();
    }
}
