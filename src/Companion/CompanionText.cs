/*
 * Builds display text for a companion: its name from the ZDO or record, and localization keys
 * built from order and combat-mode names.
 */
using UnityEngine;

namespace BondedCompanion.Companion;

/// <summary>What a companion is called, whether it's named or not.</summary>
internal static class CompanionText
{
    public static string Name(ZDO? zdo = null, CompanionRecord? record = null)
    {
        // The ZDO is used whenever it is given, even if its name is empty; the record is only used
        // without one.
        string? custom = zdo != null ? zdo.GetString(ZDOVars.s_tamedName) : record?.Name;
        if (!string.IsNullOrEmpty(custom))
        {
            // Rich-text tags are stripped from a custom name before it is shown.
            return StringExtensionMethods.RemoveRichTextTags(custom);
        }

        GameObject? prefab = zdo != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : ZNetScene.instance.GetPrefab(record?.Prefab ?? "");
        // Without a custom name, the creature's localized name is used, and failing that a generic
        // companion word.
        return prefab != null && prefab.TryGetComponent(out Character character)
            ? Localization.instance.Localize(character.m_name)
            : Localization.instance.Localize("$bondedcompanion_companion");
    }

    public static string Order(CompanionOrder order)
    {
        // Built from the enum name in lower case: Follow gives "$bondedcompanion_order_follow".
        return "$bondedcompanion_order_" + order.ToString().ToLowerInvariant();
    }

    public static string Combat(CombatMode mode)
    {
        return "$bondedcompanion_mode_" + mode.ToString().ToLowerInvariant();
    }
}
