/*
 * Holds the player's pet records as a JSON list in the player's custom data, under one key. The
 * list is loaded once per player object and cached, and every change goes through Save. Load drops
 * entries with no id or prefab, and fills the home world from older field names when needed.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace BondedCompanion.Companion
{
    /// <summary>The pets a player owns, everywhere.</summary>
    ///
    /// <remarks>
    ///     Everything a pet is remembered by. The active pet is counted
    ///     as well, even while it is on screen with its own record.
    /// </remarks>
    internal static class PetRoster
    {
        private const string SaveKey = "bondedcompanion_roster";
        private static Player _player;
        /// <summary>
        /// Cache for _player only. A call with a different player reloads it from that player's
        /// saved data.
        /// </summary>
        private static List<CompanionRecord> _pets = new List<CompanionRecord>();

        public static List<CompanionRecord> Pets(Player player)
        {
            if (player != _player)
            {
                _player = player;
                _pets = Load(player);
            }

            return _pets;
        }

        /// <summary>
        /// The active pet is counted from CompanionKeeper rather than from this list.
        /// </summary>
        public static int Count(Player player) => Pets(player).Count + (CompanionKeeper.Record(player) != null ? 1 : 0);

        public static CompanionRecord Find(Player player, string id) => Pets(player).Find(p => p.Id == id);

        public static void Add(Player player, CompanionRecord record)
        {
            List<CompanionRecord> pets = Pets(player);
            // Removing first keeps one record per id; a replaced record moves to the end of the
            // list.
            pets.RemoveAll(p => p.Id == record.Id);
            pets.Add(record);
            Save(player);
        }

        public static bool Remove(Player player, string id)
        {
            // Nothing is saved when no record had that id.
            if (Pets(player).RemoveAll(p => p.Id == id) == 0)
            {
                return false;
            }

            Save(player);
            return true;
        }

        public static void Save(Player player)
        {
            // The whole list is written as one JSON string; the player's data is updated here, not
            // the disk.
            player.m_customData[SaveKey] = JsonConvert.SerializeObject(Pets(player));
        }

        /// <summary>Reads the saved roster without adopting the player.</summary>
        public static List<CompanionRecord> Read(Player player) => Load(player);

        private static List<CompanionRecord> Load(Player player)
        {
            var pets = new List<CompanionRecord>();
            // A missing player, key or value all give an empty list.
            if (player == null || !player.m_customData.TryGetValue(SaveKey, out string data) || string.IsNullOrEmpty(data))
            {
                return pets;
            }

            try
            {
                foreach (JToken token in JArray.Parse(data))
                {
                    var record = token.ToObject<CompanionRecord>();
                    // Entries without an Id or a Prefab are skipped.
                    if (record != null && !string.IsNullOrEmpty(record.Id) && !string.IsNullOrEmpty(record.Prefab))
                    {
                        // Older saves kept the home world as World and WorldName.
                        if (record.HomeWorld == 0 && token["World"] != null)
                        {
                            // An entry with "World": 42 and no HomeWorld ends up with HomeWorld
                            // 42.
                            record.HomeWorld = token.Value<long>("World");
                            record.HomeWorldName = token.Value<string>("WorldName") ?? "";
                        }

                        pets.Add(record);
                    }
                }
            }
            catch (JsonException e)
            {
                BondedCompanionPlugin._log.LogWarning("Couldn't read the list of pets at home: " + e.Message);
            }

            return pets;
        }
    }
}
