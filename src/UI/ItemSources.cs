/*
 * Builds a multi-line, localized account of where an item comes from, keyed by the item's prefab
 * name. Describe is the entry point: it returns cached text when there is some, and otherwise runs
 * Scan to fill the shared cooking, drop and picking maps from the scene's prefab list. It then
 * assembles lines from the recipe, from those maps and from the item's own Fish component. The
 * maps and the Described cache are never cleared, so their contents only mean anything once Scan
 * has run.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BondedCompanion.UI
{
    /// <summary>
    /// Where an item comes from, worked out over the whole game rather than one menu: how it is
    /// crafted, what the cooking stations make it from, which creatures drop it, whether it is
    /// picked or fished.
    /// </summary>
    /// <remarks>
    /// The prefabs are scanned once, the first time an item is asked about, and the answer
    /// cached for the rest of the session. What the scan finds depends on which mods are
    /// installed — a drop table or a station this game does not have is simply a line that
    /// does not appear.
    /// </remarks>
    internal static class ItemSources
    {
        /// <summary>
        /// How many creatures are named. A mushroom is dropped by most of the forest; listing
        /// every one of them would bury what was actually asked about.
        /// </summary>
        private const int MaxCreatures = 3;

        /// <summary>
        /// Maps a result prefab name to each pair of localized input name and localized station
        /// name that cooks into it, with no duplicate pairs.
        /// </summary>
        private static readonly Dictionary<string, List<(string, string)>> Cooked
            = new Dictionary<string, List<(string, string)>>();
        /// <summary>
        /// Maps an item prefab name to the localized names of the creatures that drop it, without
        /// duplicates and in prefab-list order, so the creatures shown are the first ones scanned.
        /// </summary>
        private static readonly Dictionary<string, List<string>> DroppedBy
            = new Dictionary<string, List<string>>();
        /// <summary>
        /// Prefab names of the items that some Pickable yields.
        /// </summary>
        private static readonly HashSet<string> Picked = new HashSet<string>();
        /// <summary>
        /// Finished text per item prefab name, stored only after the scan has run.
        /// </summary>
        private static readonly Dictionary<string, string> Described = new Dictionary<string, string>();
        /// <summary>
        /// Set once a scan actually starts; it also decides whether Describe may cache its text.
        /// </summary>
        private static bool _scanned;

        public static string Describe(ItemDrop drop)
        {
            // A null item gets an empty string, and nothing is cached for it.
            if (drop == null)
            {
                return "";
            }
            string prefab = drop.gameObject.name;
            if (Described.TryGetValue(prefab, out string cached))
            {
                return cached;
            }
            // After the first real pass Scan returns at once, and it does nothing while ZNetScene
            // is missing.
            Scan();

            List<string> lines = new List<string>();
            // How it is made, first line naming the station, the rest its ingredients.
            string recipe = ScreenParts.Recipe(drop);
            if (recipe.Length > 0)
            {
                string[] parts = recipe.Split('\n');
                // The first piece of the recipe text is treated as the station; for example, three
                // pieces give one made-at line and two indented ingredient lines.
                lines.Add(Localization.instance.Localize("$bondedcompanion_screen_made_at", parts[0]));
                for (int i = 1; i < parts.Length; i++)
                {
                    lines.Add("  " + parts[i]);
                }
            }
            if (Cooked.TryGetValue(prefab, out List<(string, string)> makes))
            {
                foreach ((string from, string station) in makes)
                {
                    lines.Add(Localization.instance.Localize("$bondedcompanion_screen_cooked_from", from, station));
                }
            }
            if (DroppedBy.TryGetValue(prefab, out List<string> fallsFrom))
            {
                // With five creatures listed, the first three are joined with commas and an
                // ellipsis marks the rest; with two, both appear and there is no ellipsis.
                string named = string.Join(", ", fallsFrom.GetRange(0, Mathf.Min(MaxCreatures, fallsFrom.Count)));
                lines.Add(Localization.instance.Localize("$bondedcompanion_screen_dropped_by", fallsFrom.Count > MaxCreatures ? named + "…" : named));
            }
            if (Picked.Contains(prefab))
            {
                lines.Add(Localization.instance.Localize("$bondedcompanion_screen_picked"));
            }
            // Fishing is read from the item's own components on every call, not from the scan.
            if (drop.GetComponent<Fish>() != null)
            {
                lines.Add(Localization.instance.Localize("$bondedcompanion_screen_fished"));
            }
            // An item that no source matched still gets a generic line, so the text is never
            // empty.
            if (lines.Count == 0)
            {
                lines.Add(Localization.instance.Localize("$bondedcompanion_screen_found"));
            }
            string text = string.Join("\n", lines);
            // If no ZNetScene existed and the scan could not run, the partial text is returned but
            // not cached, so a later call can scan and build it again.
            if (_scanned)
            {
                Described[prefab] = text;
            }
            return text;
        }

        /// <summary>
        /// One pass over every prefab, the first time any item is asked about, rather than a
        /// search each time a menu opens.
        /// </summary>
        private static void Scan()
        {
            if (_scanned || ZNetScene.instance == null)
            {
                return;
            }
            // Set before the loop, so the pass is never repeated.
            _scanned = true;
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab == null)
                {
                    continue;
                }
                // The component checks are independent, so one prefab can add entries to several
                // maps.
                if (prefab.TryGetComponent(out CookingStation station))
                {
                    string at = Localization.instance.Localize(station.m_name);
                    foreach (CookingStation.ItemConversion makes in station.m_conversion)
                    {
                        // Conversions that lack an input or an output are skipped.
                        if (makes?.m_from != null && makes.m_to != null)
                        {
                            string from = Localization.instance.Localize(makes.m_from.m_itemData.m_shared.m_name);
                            List<(string, string)> made = Get(Cooked, makes.m_to.gameObject.name);
                            // Tuples compare by value, so two stations of the same name turning
                            // the same input into this item give a single entry.
                            if (!made.Contains((from, at)))
                            {
                                made.Add((from, at));
                            }
                        }
                    }
                }
                if (prefab.TryGetComponent(out CharacterDrop drops))
                {
                    // Only characters that are not the player count as droppers.
                    if (prefab.TryGetComponent(out Character creature) && !prefab.GetComponent<Player>())
                    {
                        string named = Localization.instance.Localize(creature.m_name);
                        foreach (CharacterDrop.Drop drop in drops.m_drops)
                        {
                            // A creature whose name localizes to an empty string adds nothing.
                            if (drop?.m_prefab != null && named.Length > 0)
                            {
                                List<string> dropped = Get(DroppedBy, drop.m_prefab.name);
                                if (!dropped.Contains(named))
                                {
                                    dropped.Add(named);
                                }
                            }
                        }
                    }
                }
                if (prefab.TryGetComponent(out Pickable pick))
                {
                    if (pick.m_itemPrefab != null)
                    {
                        Picked.Add(pick.m_itemPrefab.name);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the list stored under the key, first creating and storing an empty one if there
        /// is none, so callers can add to it directly.
        /// </summary>
        private static List<T> Get<T>(Dictionary<string, List<T>> map, string key)
        {
            if (!map.TryGetValue(key, out List<T> list))
            {
                list = new List<T>();
                map[key] = list;
            }
            return list;
        }
    }
}
