/* Stand-in for the game's ZNet: the running world on this one machine (always the server). It opens the world's ZDO
   table (ZDOMan) and the routed RPCs for a new session, keeps the network time (the world's saved time, moved on by
   each frame's delta), lists the players (the local peer and its character), and on Shutdown saves the world's time
   and its persistent ZDOs. */
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZNet : MonoBehaviour
{
    public static ZNet instance => s_instance;
    static ZNet s_instance;

    public struct PlayerInfo
    {
        public string m_name;
        public string m_host;
        public ZDOID m_characterID;
        public bool m_publicPosition;
        public Vector3 m_position;
    }

    public World m_world;
    public double m_netTime;
    public ZDOID m_characterID = ZDOID.None;
    public Vector3 m_referencePosition;
    GameHost.WorldSave m_save;

    void Awake()
    {
        s_instance = this;
        m_world = GameHost.CurrentWorld ?? World.GetCreateWorld("World");
        m_save = GameHost.GetWorldSave(m_world);
        m_netTime = m_save.m_netTime;
        long session = GameHost.NewUID();
        new ZDOMan(m_save.m_zdos, session);
        new ZRoutedRpc(true);
    }

    void Update()
    {
        m_netTime += Time.deltaTime;
        ZDOMan.instance?.Update(Time.deltaTime);
    }

    void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    public bool IsServer() => true;
    public string GetWorldName() => m_world != null ? m_world.m_name : "";
    public long GetWorldUID() => m_world != null ? m_world.m_uid : 0L;
    public double GetTimeSeconds() => m_netTime;
    public DateTime GetTime() => new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));

    /// <summary>The character (body) of this peer's player, set when it spawns; a dead body's id stays until the next spawn.</summary>
    public void SetCharacterID(ZDOID id) => m_characterID = id;

    /// <summary>The peers in the world: here the one local peer, with its profile's name and its character.</summary>
    public List<PlayerInfo> GetPlayerList()
    {
        Player player = Player.m_localPlayer;
        if (player != null) m_referencePosition = player.transform.position;
        return new List<PlayerInfo>
        {
            new PlayerInfo
            {
                m_name = Game.instance != null ? Game.instance.GetPlayerProfile().GetName() : "",
                m_host = "",
                m_characterID = m_characterID,
                m_publicPosition = true,
                m_position = m_referencePosition,
            },
        };
    }

    /// <summary>Saves the world (its time and persistent ZDOs) and closes the session.</summary>
    public void Shutdown()
    {
        if (ZDOMan.instance != null)
        {
            ZDOMan.instance.ShutDown();
            var gone = new List<ZDOID>();
            foreach (var pair in m_save.m_zdos) if (!pair.Value.Persistent) gone.Add(pair.Key);
            foreach (ZDOID id in gone) m_save.m_zdos.Remove(id);
        }
        m_save.m_netTime = m_netTime;
        ZRoutedRpc.ResetStatics();
    }

    internal static void ResetStatics() => s_instance = null;
}
