/*
 * Registers a stamina-regeneration status effect and gives it to the local player when they pet a
 * companion they own. OnPetted works out the duration from the bond level and the strength from
 * Bond.BuffScale. It renews an effect that's already active rather than adding a second one. It
 * then marks the companion content in its ZDO until the new duration ends, which blocks further
 * petting until then. Register supplies the effect that OnPetted and AfterUpdateEffect find by
 * EffectHash. AfterUpdateEffect holds the effect's clock still inside a pausing home bubble.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BondedCompanion.Companion;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace BondedCompanion.Care
{
  /// <summary>
  /// Petting a companion: a short, shared comfort.
  /// </summary>
  /// <remarks>
  /// Only its owner is comforted: stamina regenerates faster for a while, longer and
  /// stronger as the bond grows. The companion is content for as long, and can't be
  /// comforted again until that's over.
  /// </remarks>
  internal static class Petting
  {
    private const string EffectName = "SE_BondedCompanion_Comfort";
    /// <summary>
    /// The one key for finding the comfort effect in the player's SEMan and for picking it out in
    /// AfterUpdateEffect.
    /// </summary>
    private static readonly int EffectHash = EffectName.GetStableHashCode();

    private static ConfigEntry<float> _minutes;
    private static ConfigEntry<float> _minutesPerLevel;
    private static ConfigEntry<float> _staminaRegen;

    /// <summary>
    /// Null when the method isn't found, and then LoadIcon returns no sprite.
    /// </summary>
    private static readonly MethodInfo LoadImageMethod = typeof(ImageConversion).GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]) });

    public static void BindConfig(ConfigFile config)
    {
      ConfigurationManagerAttributes admin = new ConfigurationManagerAttributes { IsAdminOnly = true };
      _minutes = config.Bind("Care", "Petting Minutes", 5f,
        new ConfigDescription("How long petting your companion comforts you both at bond level 1; you can comfort each other again once it's over. (Synced with server)",
        new AcceptableValueRange<float>(1f, 60f), admin));
      _minutesPerLevel = config.Bind("Care", "Petting Minutes Per Level", 2f,
        new ConfigDescription("How many minutes longer petting comforts you both for each bond level above 1. (Synced with server)",
        new AcceptableValueRange<float>(0f, 10f), admin));
      _staminaRegen = config.Bind("Care", "Petting Stamina Regen", 0.1f,
        new ConfigDescription("Extra stamina regeneration while comforted at bond level 1; it grows with the bond. (Synced with server)",
        new AcceptableValueRange<float>(0f, 1f), admin));
    }

    /// <summary>How long petting lasts, by your bond with it.</summary>
    public static float ComfortSeconds(int level) => (_minutes.Value + _minutesPerLevel.Value * Mathf.Max(0, level - 1)) * 60f;

    public static void Register()
    {
      SE_Stats effect = ScriptableObject.CreateInstance<SE_Stats>();
      effect.name = EffectName;
      effect.m_name = "$bondedcompanion_se_comfort";
      effect.m_tooltip = "$bondedcompanion_se_comfort_tooltip";
      effect.m_startMessageType = MessageHud.MessageType.TopLeft;
      effect.m_startMessage = "$bondedcompanion_se_comfort_start";
      effect.m_icon = LoadIcon();
      // These are only starting values; OnPetted overwrites m_ttl and m_staminaRegenMultiplier on
      // every petting.
      effect.m_ttl = 300f;
      effect.m_staminaRegenMultiplier = 1.1f;
      ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(effect, false));
    }

    public static void OnPetted(Tameable tameable, Humanoid user)
    {
      ZNetView nview = tameable.m_nview;
      // Only the local player can be comforted, since the effect goes on the player who pets.
      if (!(user is Player player) || player != Player.m_localPlayer || nview == null || !nview.IsValid()) return;

      ZDO zdo = nview.GetZDO();
      // Someone else's companion, or one still content from an earlier petting, is ignored.
      if (!zdo.IsCompanion() || zdo.Owner() != player.GetPlayerID() || CareZdo.IsContent(zdo)) return;

      int level = Bond.Level(zdo);
      // At bond level 3 with the defaults, this gives (5 + 2 × 2) × 60 = 540 seconds. Level 1 or
      // lower gets just the base 5 minutes.
      float seconds = ComfortSeconds(level);
      // With the default 0.1, the multiplier is 1 plus 0.1 times the bond's buff scale.
      float factor = 1f + _staminaRegen.Value * Bond.BuffScale(level);

      // An active comfort is renewed in place rather than added a second time.
      StatusEffect current = player.GetSEMan().GetStatusEffect(EffectHash);
      // Read before ResetTime, so the old remaining time and strength can still win below.
      float remaining = current != null ? current.GetRemaningTime() : 0f;
      float currentFactor = current is SE_Stats currentStats ? currentStats.m_staminaRegenMultiplier : 1f;
      current?.ResetTime();

      // With nothing active, a new effect is added. If the added effect isn't an SE_Stats, the
      // cast gives null and the duration and strength aren't set.
      SE_Stats stats = (current ?? player.GetSEMan().AddStatusEffect(EffectHash, resetTime: true)) as SE_Stats;
      if (stats != null)
      {
        // A renewal never shortens or weakens the comfort. With 400 s left and a new 300 s, the
        // reset effect runs 400 s from now.
        stats.m_ttl = Mathf.Max(seconds, remaining);
        stats.m_staminaRegenMultiplier = Mathf.Max(factor, currentFactor);
      }

      nview.ClaimOwnership();   // it levels up from being petted
      // The companion's content time uses the new duration only, not the possibly longer one kept
      // on the player.
      CareZdo.SetContentUntil(zdo, CareZdo.Until(seconds));
      Bond.AddXp(zdo, Bond.PetXp);
    }

    // Inside a home bubble that pauses timers, the comfort doesn't run down.

    public static void AfterUpdateEffect(StatusEffect effect, float dt)
    {
      // Every status effect passes through here, so anything but the comfort returns at once.
      if (effect.NameHash() != EffectHash) return;
      if (!(effect.m_character is Player player) || !HomeBubbleCompat.PausesTimersAt(player.transform.position)) return;
      // Winds the elapsed time back by this frame's dt, never below zero, while the player stands
      // in a pausing bubble.
      effect.m_time = Mathf.Max(0f, effect.m_time - dt);
    }

    private static Sprite LoadIcon()
    {
      using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("BondedCompanion.Icons.comfort.png");
      // If the embedded icon or the reflected method is missing, the effect has no icon.
      if (stream == null || LoadImageMethod == null) return null;

      using MemoryStream png = new MemoryStream();
      stream.CopyTo(png);
      // The 2×2 size is only a start; ImageConversion.LoadImage resizes the texture to the PNG.
      Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "bondedcompanion_comfort" };
      // If decoding fails, it returns null. Otherwise the sprite covers the whole texture with its
      // pivot at the center.
      return (bool)LoadImageMethod.Invoke(null, new object[] { texture, png.ToArray() })
        ? Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f))
        : null;
    }
  }
}
