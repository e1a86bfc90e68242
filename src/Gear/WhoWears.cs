/*
 * Builds the tooltip line that says a companion can wear an item, and whether only companions or
 * both companions and the player wear it. An item with a drop prefab goes straight to LineFor by
 * prefab name. An item without one is matched by its shared name through a table that is filled
 * from ObjectDB on first use, once ObjectDB has items, and is then kept for the session.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BondedCompanion.Gear;

/// Marks the armor and trinkets that a companion can wear with a line in their
/// item window. Nothing else changes about the item; it stays fully usable by
/// the player.
internal static class WhoWears
{
    /// <summary>
    /// Null until Find has run against a loaded ObjectDB; maps an item's shared name to its
    /// finished, localized line.
    /// </summary>
    static Dictionary<string, string> _lines;

    /// The line to add to the item's tooltip, or nothing for items you don't wear.
    public static string Line(ItemDrop.ItemData item)
    {
        if (item?.m_shared == null)
        {
            return "";
        }
        /// The drop prefab's name is looked up directly; _lines, indexed by the
        /// items' shared names, only serves items without a prefab.
        if (item.m_dropPrefab != null)
        {
            return LineFor(item.m_dropPrefab.name);
        }
        Find();
        return _lines != null && _lines.TryGetValue(item.m_shared.m_name, out var line) ? line : "";
    }

    /// The line for a piece, looked up by its prefab name.
    public static string LineFor(string prefab)
    {
        // Only prefabs that PetGear gives a slot get a line; those also in Prefabs.GearPrefabs get
        // the companion-only wording, every other wearable the shared wording.
        return !PetGear.TrySlot(prefab, out _)
            ? ""
            : Localization.instance.Localize("$bondedcompanion_worn_by: <color=orange>"
                + (Prefabs.GearPrefabs.TrySlot(prefab, out _) ? "$bondedcompanion_worn_pets" : "$bondedcompanion_worn_both") + "</color>");
    }

    static void Find()
    {
        // Leaving _lines null while ObjectDB is missing or empty makes the next call try again
        // instead of caching an empty table.
        if (_lines != null || ObjectDB.instance == null || ObjectDB.instance.m_items.Count == 0)
        {
            return;
        }
        _lines = new Dictionary<string, string>();
        foreach (var prefab in ObjectDB.instance.m_items)
        {
            if (prefab == null || !prefab.TryGetComponent(out ItemDrop itemDrop) || !PetGear.TrySlot(prefab.name, out _))
            {
                continue;
            }
            // Two prefabs with the same shared name end up with the line of the one enumerated
            // last.
            _lines[itemDrop.m_itemData.m_shared.m_name] = LineFor(prefab.name);
        }
    }
}
