/*
 * Turns the per-species config strings of food:tier pairs into cached lookups, which the care code
 * uses to decide what a companion eats and at what tier. BindConfig makes one entry per species
 * under a lower-case key and moves a config that still holds an old default onto the current one.
 * It must run before any lookup, or every species eats nothing. Foods parses a string again only
 * when its text has changed, so an edited value takes effect at the next call. Extend adds the
 * same foods to a creature's vanilla consume list, once per instance.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace BondedCompanion.Care
{
    // What each species of companion will eat, from a server config kept in step between
    // machines: boar on berries, mushrooms and roots; wolf on meat and fish; lox on grain and
    // bread; asksvin on greens. The vanilla consume list is extended to match.
    internal static class Diet
    {
        /// <summary>
        /// Keys are species prefab names; they are lower-cased when stored in Entries, so lookups
        /// by species ignore case.
        /// </summary>
        private static readonly Dictionary<string, string> Defaults = new Dictionary<string, string>
        {
            ["Boar"] = "Raspberry:1, Blueberries:1, Mushroom:1, Carrot:2, Turnip:2, MushroomYellow:2, Onion:3, CarrotSoup:3, TurnipStew:3, QueensJam:3",
            ["Wolf"] = "NeckTail:1, RawMeat:1, DeerMeat:1, FishRaw:1, LoxMeat:2, ChickenMeat:2, MooseMeat:2, CookedMeat:2, CookedDeerMeat:2, NeckTailGrilled:2, FishCooked:2, Sausages:3, CookedLoxMeat:3, CookedChickenMeat:3, CookedAsksvinMeat:3, CookedBoneMawSerpentMeat:3, CookedMooseMeat:3",
            ["Lox"] = "Barley:1, Flax:1, Cloudberry:2, Bread:3, Salad:3",
            ["Asksvin"] = "Fiddleheadfern:1, Vineberry:1, MushroomSmokePuff:2, MarinatedGreens:3, SizzlingBerryBroth:3, SparklingShroomshake:3",
            ["Moose"] = "Lingonberry:1, Oat:1, Kale:2, Poteitr:2, OatmealLingonberryJam:3, Lingondricka:3"
        };

        // Earlier defaults - a config still holding exactly one of them is moved to the current
        // default. Anything edited away from it is left be.
        private static readonly Dictionary<string, string> OldDefaults = new Dictionary<string, string>
        {
            ["Wolf"] = "NeckTail:1, RawMeat:1, DeerMeat:1, FishRaw:1, LoxMeat:2, ChickenMeat:2, CookedMeat:2, CookedDeerMeat:2, NeckTailGrilled:2, FishCooked:2, Sausages:3, CookedLoxMeat:3, CookedChickenMeat:3, CookedAsksvinMeat:3, CookedBoneMawSerpentMeat:3"
        };

        private static readonly Dictionary<string, ConfigEntry<string>> Entries = new Dictionary<string, ConfigEntry<string>>();

        /// <summary>
        /// Keeps the text each list was parsed from, so an edited value is noticed by comparing
        /// strings.
        /// </summary>
        private static readonly Dictionary<string, (string text, Dictionary<string, int> foods)> Parsed = new Dictionary<string, (string, Dictionary<string, int>)>();

        /// <summary>
        /// Holds Unity instance ids, so a new instance of the same creature is extended again; ids
        /// are never removed.
        /// </summary>
        private static readonly HashSet<int> Extended = new HashSet<int>();

        public static void BindConfig(ConfigFile config)
        {
            // Marks every diet entry as admin-only for the configuration manager.
            ConfigurationManagerAttributes admin = new ConfigurationManagerAttributes { IsAdminOnly = true };

            foreach (KeyValuePair<string, string> pair in Defaults)
            {
                ConfigEntry<string> entry = config.Bind(
                    "Diet",
                    pair.Key,
                    pair.Value,
                    new ConfigDescription(
                        $"What a {pair.Key.ToLowerInvariant()} companion eats: food prefab names with a tier from 1 (everyday) to 3 (best), separated by commas. Better food keeps it well fed for longer and makes it stronger. (Synced with server)",
                        null,
                        admin));
                // Compared as exact text, so any edit, even an extra space, keeps the user's
                // value.
                if (OldDefaults.TryGetValue(pair.Key, out string previous) && entry.Value == previous)
                    entry.Value = pair.Value;
                Entries[pair.Key.ToLowerInvariant()] = entry;
            }
        }

        // What one will eat at all: a tier of its food's own rather than a yes or no, 0 for
        // something it does not eat.
        public static int Tier(string species, string food)
        {
            // A null food counts as empty, and names are lower-cased to match the parsed keys.
            return Foods(species).TryGetValue((food ?? "").ToLowerInvariant(), out int tier) ? tier : 0;
        }

        // What will be eaten - and how well. A name that does not resolve to an item is left out.
        public static List<(GameObject item, int tier)> Menu(string species)
        {
            List<(GameObject item, int tier)> menu = new List<(GameObject, int)>();
            if (ObjectDB.instance == null) return menu;

            foreach (KeyValuePair<string, int> food in Foods(species))
            {
                GameObject item = ItemPrefab(food.Key);
                // Only prefabs carrying an ItemDrop are listed.
                if (item == null || item.GetComponent<ItemDrop>() == null) continue;
                menu.Add((item, food.Value));
            }

            // Everyday food first.
            menu.Sort((a, b) => a.tier.CompareTo(b.tier));
            // List.Sort is not stable, so foods of the same tier may come in any order.
            return menu;
        }

        // Eaten when it is on this species' diet or on the creature's own consume list.
        public static bool Eats(MonsterAI ai, string species, ItemDrop.ItemData item)
        {
            // Matched by drop prefab name; an item without one matches no diet entry and falls
            // back to the consume list.
            string dropName = item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
            if (Tier(species, dropName) > 0) return true;

            foreach (ItemDrop consumable in ai.m_consumeItems ?? new List<ItemDrop>())
            {
                // Compared by shared item name, so any instance of the same item type matches.
                if (consumable != null && consumable.m_itemData.m_shared.m_name == item.m_shared.m_name) return true;
            }
            return false;
        }

        // Adds the diet to the creature's consume list, once per creature, so the vanilla eat
        // path accepts it too.
        public static void Extend(MonsterAI ai, string species)
        {
            // Before the item database exists nothing is recorded, so a later call can still
            // extend this creature.
            if (ObjectDB.instance == null || !Extended.Add(ai.GetInstanceID())) return;

            if (ai.m_consumeItems == null) ai.m_consumeItems = new List<ItemDrop>();

            foreach (string food in Foods(species).Keys)
            {
                GameObject item = ItemPrefab(food);
                if (item != null && item.TryGetComponent<ItemDrop>(out ItemDrop drop) && !ai.m_consumeItems.Contains(drop))
                    ai.m_consumeItems.Add(drop);
            }
        }

        /// <summary>
        /// A linear scan over all items that ignores case, because the parsed names are lower-case.
        /// </summary>
        private static GameObject ItemPrefab(string lowerName)
        {
            foreach (GameObject prefab in ObjectDB.instance.m_items)
            {
                if (prefab != null && string.Equals(prefab.name, lowerName, StringComparison.OrdinalIgnoreCase)) return prefab;
            }
            return null;
        }

        private static Dictionary<string, int> Foods(string species)
        {
            species = (species ?? "").ToLowerInvariant();
            if (!Entries.TryGetValue(species, out ConfigEntry<string> entry))
                return new Dictionary<string, int>();

            string text = entry.Value ?? "";
            // An unchanged text returns the cached dictionary itself, which every caller shares.
            if (Parsed.TryGetValue(species, out (string text, Dictionary<string, int> foods) cached) && cached.text == text)
                return cached.foods;

            Dictionary<string, int> foods = new Dictionary<string, int>();
            foreach (string piece in text.Split(','))
            {
                string[] parts = piece.Split(':');
                string food = parts[0].Trim().ToLowerInvariant();
                if (food.Length == 0) continue;
                // Example: "Carrot:2" gives carrot 2, "Bread:7" is clamped to 3, "Salad" or
                // "Salad:x" gives 1, and a name listed twice keeps its last tier; empty pieces
                // from stray commas were skipped above.
                foods[food] = parts.Length > 1 && int.TryParse(parts[1].Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int tier) ? Mathf.Clamp(tier, 1, 3) : 1;
            }

            Parsed[species] = (text, foods);
            return foods;
        }
    }
}
