/* Stand-in for the game's PlayerProfile: a character's save (name, player id, the player's custom data, where it last
   logged out in each world), kept in memory by the host for one Boot instead of in a file. */
using System.Collections.Generic;
using UnityEngine;

public partial class PlayerProfile
{
    static readonly List<PlayerProfile> s_saved = new List<PlayerProfile>();

    public string m_filename = "";
    public string m_playerName = "";
    public long m_playerID;
    /// <summary>The player's custom data as last saved (Player.m_customData).</summary>
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    /// <summary>Where the character logged out, by world uid.</summary>
    public Dictionary<long, Vector3> m_logoutPoints = new Dictionary<long, Vector3>();

    public PlayerProfile(string filename = null)
    {
        m_filename = filename ?? "";
        m_playerName = m_filename;
        m_playerID = GameHost.NewUID();
    }

    /// <summary>The profiles saved so far in this Boot.</summary>
    public static List<PlayerProfile> GetAllPlayerProfiles() => new List<PlayerProfile>(s_saved);

    /// <summary>The saved profile of that file name, or a new unsaved one.</summary>
    public static PlayerProfile GetOrCreate(string filename)
    {
        foreach (PlayerProfile profile in s_saved) if (profile.m_filename == filename) return profile;
        return new PlayerProfile(filename);
    }

    public string GetFilename() => m_filename;
    public string GetName() => m_playerName;
    public void SetName(string name) => m_playerName = name;
    public long GetPlayerID() => m_playerID;

    /// <summary>Keeps the profile (in memory, for this Boot).</summary>
    public bool Save()
    {
        if (!s_saved.Contains(this)) s_saved.Add(this);
        return true;
    }

    /// <summary>Takes the player's data into the profile.</summary>
    public void SavePlayerData(Player player)
    {
        m_customData = new Dictionary<string, string>(player.m_customData);
    }

    /// <summary>Gives the saved data to the player: its id and name, and its custom data.</summary>
    public void LoadPlayerData(Player player)
    {
        player.SetPlayerID(m_playerID, m_playerName);
        player.m_customData.Clear();
        foreach (var pair in m_customData) player.m_customData[pair.Key] = pair.Value;
    }

    public void SaveLogoutPoint(long worldUID, Vector3 point) => m_logoutPoints[worldUID] = point;
    public bool GetLogoutPoint(long worldUID, out Vector3 point) => m_logoutPoints.TryGetValue(worldUID, out point);

    internal static void ResetStatics() => s_saved.Clear();
}
