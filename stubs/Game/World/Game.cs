/* Stand-in for the game's Game: the running game session. It takes the profile chosen for it, spawns the local player
   once the world is up (at its logout point in this world, or at the world's spawn point on the ground) and again 10 s
   after it dies (at the spawn point), and saves the profile and closes the world on Shutdown. Drops are scaled by the
   world's resource rate (1 here). */
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Game : MonoBehaviour
{
    public static Game instance => s_instance;
    static Game s_instance;
    static PlayerProfile s_profile;

    public PlayerProfile m_playerProfile;
    public GameObject m_playerPrefab;
    public bool m_shuttingDown;
    public bool m_requestRespawn;
    public float m_respawnAt;
    public bool m_respawnAfterDeath;
    public bool m_firstSpawn = true;
    public float m_resourceRate = 1f;

    /// <summary>Chooses the profile the next game session plays (the game's SetProfile).</summary>
    public static void SetProfile(PlayerProfile profile) => s_profile = profile;

    void Awake()
    {
        s_instance = this;
        m_playerProfile = s_profile ?? new PlayerProfile("Player");
        if (m_playerPrefab == null && ZNetScene.instance != null) m_playerPrefab = ZNetScene.instance.GetPrefab("Player");
    }

    /// <summary>The session starts: the first spawn is requested.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        RequestRespawn(0f);
    }

    void Update()
    {
        if (m_requestRespawn && Time.time >= m_respawnAt && !m_shuttingDown && Player.m_localPlayer == null
            && ZNetScene.instance != null && ZNet.instance != null)
        {
            m_requestRespawn = false;
            SpawnPlayer(FindSpawnPoint());
            m_respawnAfterDeath = false;
        }
    }

    void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    /// <summary>Spawns the local player again after <paramref name="delay"/> seconds.</summary>
    public void RequestRespawn(float delay, bool afterDeath = false)
    {
        m_requestRespawn = true;
        m_respawnAt = Time.time + delay;
        m_respawnAfterDeath = afterDeath;
    }

    /// <summary>Where the player logged out in this world (not after a death), else the world's spawn point on the ground.</summary>
    public Vector3 FindSpawnPoint()
    {
        if (!m_respawnAfterDeath && m_playerProfile.GetLogoutPoint(ZNet.instance.GetWorldUID(), out Vector3 point)) return point;
        float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetSolidHeight(Vector3.zero) : 0f;
        return new Vector3(0f, ground, 0f);
    }

    /// <summary>Makes the local player's body, gives it the profile's data, and tells it it has spawned.</summary>
    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        GameObject prefab = m_playerPrefab != null ? m_playerPrefab : ZNetScene.instance.GetPrefab("Player");
        GameObject go = Object.Instantiate(prefab, spawnPoint, Quaternion.identity);
        Player player = go.GetComponent<Player>();
        player.SetLocalPlayer();
        ZNet.instance.SetCharacterID(player.GetZDOID());
        if (GameCamera.instance != null) GameCamera.instance.SetStartView(player);
        m_playerProfile.LoadPlayerData(player);
        player.OnSpawned(m_firstSpawn);
        m_firstSpawn = false;
        return player;
    }

    /// <summary>Keeps the player's data (and where it stands) in the profile.</summary>
    public void SavePlayerProfile(bool setLogoutPoint)
    {
        Player player = Player.m_localPlayer;
        if (player != null)
        {
            m_playerProfile.SavePlayerData(player);
            if (setLogoutPoint && ZNet.instance != null) m_playerProfile.SaveLogoutPoint(ZNet.instance.GetWorldUID(), player.transform.position);
        }
        m_playerProfile.Save();
    }

    /// <summary>Leaving the world: the profile is saved, the world's objects go and the world is saved.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
        if (m_shuttingDown) return;
        m_shuttingDown = true;
        SavePlayerProfile(true);
        if (ZNetScene.instance != null) ZNetScene.instance.Shutdown();
        if (ZNet.instance != null) ZNet.instance.Shutdown();
    }

    /// <summary>Shuts the session down and goes back to the main menu.</summary>
    public void Logout()
    {
        if (m_shuttingDown) return;
        Shutdown();
        GameHost.LeaveWorld();
    }

    public static bool IsPaused() => s_instance != null && Time.timeScale == 0f;

    public int ScaleDrops(GameObject drop, int amount) => Mathf.Max(0, Mathf.RoundToInt(amount * m_resourceRate));

    internal static void ResetStatics()
    {
        s_instance = null;
        s_profile = null;
    }
}
