/*
 * Holds everything needed to bring the companion back: identity, appearance, order, guard point,
 * injury, care timers, gear, pouch, bond and home. It is stored as JSON in the player's custom
 * data. Times are kept as seconds left or seconds passed rather than as clock times, and clock
 * times are rebuilt from them when it spawns.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

namespace BondedCompanion.Companion;

/// <summary>
/// What the plugin remembers about the player's companion: how to come back with it the way it left.
/// Kept in the player's own data, so it goes with the character.
/// </summary>
[Serializable]
internal sealed class CompanionRecord
{
    private const string SaveKey = "bondedcompanion_companion";

    /// <summary>
    /// Public fields are what Newtonsoft.Json writes and reads, so renaming one loses that value
    /// from existing saves.
    /// </summary>
    public string Id = "";
    public string Spawn = "";
    public string Prefab = "";
    public string Name = "";
    public string NameAuthor = "";
    public int Level = 1;
    public float Health;
    public bool Saddle;
    /// <summary>
    /// Zero is the follow order, as CompanionSpawner reads it.
    /// </summary>
    public int Order;
    public int Combat = (int)CombatMode.Defensive;
    public float[] GuardPoint = new float[3];
    public long GuardWorld;
    public float InjuredSeconds;
    /// <summary>
    /// The maximum value stands for never fed.
    /// </summary>
    public float SecondsSinceFed = float.MaxValue;
    public Dictionary<string, string> Gear = new();
    public string Pouch = "";
    public float BondXp;
    public int WellFedTier;
    public float WellFedSeconds;
    public float RestedSeconds;
    public float ContentSeconds;
    public string HomeWorldName = "";
    public long HomeWorld;
    public float[] HomePoint = new float[3];

    [JsonIgnore]
    public Vector3 HomePosition
    {
        // A null or wrong-length array, which deserialized JSON may contain, becomes the zero
        // vector rather than throwing.
        get => HomePoint == null || HomePoint.Length != 3 ? Vector3.zero : new Vector3(HomePoint[0], HomePoint[1], HomePoint[2]);
        set => HomePoint = new[] { value.x, value.y, value.z };
    }

    [JsonIgnore]
    public Vector3 GuardPosition
    {
        get => GuardPoint == null || GuardPoint.Length != 3 ? Vector3.zero : new Vector3(GuardPoint[0], GuardPoint[1], GuardPoint[2]);
        set => GuardPoint = new[] { value.x, value.y, value.z };
    }

    public static CompanionRecord? Load(Player player)
    {
        // Returns null when there is no player, no saved entry or an empty entry.
        if (player == null || !player.m_customData.TryGetValue(SaveKey, out string json) || string.IsNullOrEmpty(json))
        {
            return null;
        }

        try
        {
            CompanionRecord? record = JsonConvert.DeserializeObject<CompanionRecord>(json);
            // A record without an id or a prefab can't be spawned, so it is treated as absent.
            return record != null && !string.IsNullOrEmpty(record.Id) && !string.IsNullOrEmpty(record.Prefab)
                ? record
                : null;
        }
        catch (JsonException ex)
        {
            BondedCompanionPlugin._log.LogWarning($"Couldn't read the saved companion: {ex.Message}");
            return null;
        }
    }

    public void Save(Player player)
    {
        // Overwrites any earlier entry; the player's data is only written to disk when the game
        // saves the character.
        player.m_customData[SaveKey] = JsonConvert.SerializeObject(this);
    }

    public static void Delete(Player player)
    {
        player.m_customData.Remove(SaveKey);
    }
}
