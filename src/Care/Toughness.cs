/*
 * Sets maximum health per species from a config string and softens hits on companions. Parse
 * rebuilds the species table only when the text changes, and HealthFactor scales a character's
 * health by the listed value. BeforeDamage, BeforeApplyDamage and AfterDamage share _staggered.
 * The first records a companion that is staggering, the second halves that victim's hit, and both
 * later calls clear the field so it can't reach another hit.
 */
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using BondedCompanion.Companion;
using BondedCompanion.Roles;
using UnityEngine;

namespace BondedCompanion.Care
{
  /// <summary>
  /// Health: what a species is, how quickly it knits, and standing up to being hit.
  /// </summary>
  /// <remarks>
  /// A species names a maximum health, which the bond, the stars and the food add to.
  /// A companion can't be backstabbed, and a hit while it's staggering does half damage.
  /// </remarks>
  internal static class Toughness
  {
    /// <summary>
    /// Names are matched without regard to case, since Parse and HealthFactor both lower them.
    /// </summary>
    private const string DefaultHealth = "Boar:150, Wolf:350, Lox:1000, Asksvin:850, Moose:1000";

    private static ConfigEntry<string> _health;
    /// <summary>
    /// The last text parsed. Parse compares against it so an unchanged config costs one string
    /// comparison.
    /// </summary>
    private static string _parsedHealth;
    private static BondScaled _healing;

    public static void BindConfig(ConfigFile config)
    {
      ConfigurationManagerAttributes admin = new ConfigurationManagerAttributes { IsAdminOnly = true };
      _health = config.Bind("Health", "Health By Species", DefaultHealth,
        new ConfigDescription("A companion's maximum health at bond level 1 and one star, by prefab name, separated by commas. The bond, stars and food add to it. A species not listed keeps its vanilla health. (Synced with server)", null, admin));
      _healing = new BondScaled(config, "Health", "Healing", "How much of its maximum health a companion heals each minute, in percent, before food, petting and rest",
        5f, 1f, 100f);
    }

    private static Dictionary<string, float> _healthBySpecies = new Dictionary<string, float>();

    public static float HealthFactor(Character character)
    {
      Parse();
      string prefab = Utils.GetPrefabName(character.gameObject).ToLowerInvariant();
      // With 350 listed and an m_health of 200, the factor is 1.75. An unlisted species, or an
      // m_health of zero or less, gives 1.
      return character.m_health > 0f && _healthBySpecies.TryGetValue(prefab, out float health) ? health / character.m_health : 1f;
    }

    /// <summary>
    /// 100 percent times 60 seconds, divided by the percent healed per minute. At 5 percent, that's
    /// 1200 seconds. The 0.1 floor keeps the division finite.
    /// </summary>
    public static float FullHealSeconds(ZDO zdo) => 6000f / Mathf.Max(0.1f, _healing.At(zdo));

    // Resetting the backstab time keeps attackers from backstabbing a companion;
    // a companion hit while staggering takes half the damage.

    public static void BeforeDamage(Character victim)
    {
      // Only companions whose ZDO this machine owns are protected.
      if (!IsCompanion(victim)) return;
      victim.m_backstabTime = Time.time;
      // Records the victim only if it is staggering as the hit arrives. Otherwise it clears the
      // field.
      _staggered = victim.IsStaggering() ? victim : null;
    }

    public static void BeforeApplyDamage(Character victim, HitData hit)
    {
      // The victim is compared so a hit on some other character is never halved.
      if (_staggered != null && _staggered == victim)
        hit.ApplyModifier(0.5f);
      _staggered = null;
    }

    public static void AfterDamage() => _staggered = null;

    private static Character _staggered;

    private static bool IsCompanion(Character character)
    {
      ZNetView nview = character.m_nview;
      return nview != null && nview.IsValid() && nview.IsOwner() && nview.GetZDO().IsCompanion();
    }

    private static void Parse()
    {
      string text = _health.Value;
      if (text == _parsedHealth) return;
      _parsedHealth = text;
      // A fresh table replaces the old one, so removed species drop out.
      _healthBySpecies = new Dictionary<string, float>();
      // Entries without exactly one colon, with an unparsable value, or with a value of zero or
      // less are skipped. A repeated name keeps its last value. The invariant culture means "1.5"
      // parses the same on every locale.
      foreach (string entry in text.Split(','))
      {
        string[] parts = entry.Split(':');
        if (parts.Length == 2 && float.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float value) && value > 0f)
          _healthBySpecies[parts[0].Trim().ToLowerInvariant()] = value;
      }
    }
  }
}
