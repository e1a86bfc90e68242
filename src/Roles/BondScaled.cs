/*
 * Turns two synced config entries into a value that grows with bond level. At(level) adds one step
 * for each level above 1 to the base value, then caps the result at the maximum of the base
 * entry's range. Level 1 or below gives the base value; with a base of 20 and a step of 2.2, level
 * 5 gives 20 + 2.2 × 4 = 28.8. At(ZDO) gets the pet's level from Bond.Level.
 */
using BondedCompanion.Care;
using BepInEx.Configuration;
using UnityEngine;

namespace BondedCompanion.Roles;

/// <summary>
/// A number that a bond level pushes up: a value at level 1, plus a step for each level above 1, between 0 and a cap.
/// Both handles are admin-only and synced.
/// </summary>
internal sealed class BondScaled
{
    private readonly ConfigEntry<float> _atLevel1;
    private readonly ConfigEntry<float> _perLevel;

    /// <summary>
    /// The same max bounds both entries and is later read back from the first entry's range as the
    /// overall cap.
    /// </summary>
    public BondScaled(ConfigFile config, string section, string name, string description,
        float atLevel1, float perLevel, float max)
    {
        var synced = new ConfigurationManagerAttributes { IsAdminOnly = true };
        // The key is the name followed by "At Level 1", so each BondScaled needs a distinct name
        // within its section.
        _atLevel1 = config.Bind(section, $"{name} At Level 1", atLevel1,
            new ConfigDescription(
                $"{description} at bond level 1. (Synced with server)",
                new AcceptableValueRange<float>(0f, max), synced));
        _perLevel = config.Bind(section, $"{name} Per Level", perLevel,
            new ConfigDescription(
                $"How much that grows for each bond level above 1. (Synced with server)",
                new AcceptableValueRange<float>(0f, max), synced));
    }

    /// <returns>The value at the given bond level.</returns>
    public float At(int level) => Mathf.Min(
        ((AcceptableValueRange<float>)_atLevel1.Description.AcceptableValues).MaxValue,
        _atLevel1.Value + (_perLevel.Value * Mathf.Max(0, level - 1)));

    /// <summary>The pet's value at its bond level.</summary>
    public float At(ZDO zdo) => At(Bond.Level(zdo));
}
