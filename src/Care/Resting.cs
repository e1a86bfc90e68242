/*
 * Builds up time on a bed into a rested state and turns that state into damage multipliers. Each
 * Update adds the seconds it covers to a rest progress kept in the ZDO while the companion lies on
 * a sheltered bed. Leaving the bed, or losing its shelter, resets that progress to zero. Once
 * progress reaches Rest Seconds, MakeRested sets a rested expiry from the base minutes plus bed
 * comfort. DamageFactor and DamageTakenFactor are given whether the companion is rested and return
 * 1 when it isn't.
 */
using BepInEx.Configuration;
using UnityEngine;
using BondedCompanion.Companion;

namespace BondedCompanion.Care
{
  /// <summary>Bedding down at a bed, and what it buys.</summary>
  internal static class Resting
  {
    private static ConfigEntry<float> _restSeconds;
    private static ConfigEntry<float> _baseMinutes;
    private static ConfigEntry<float> _minutesPerComfort;
    private static ConfigEntry<float> _damageBonus;
    private static ConfigEntry<float> _protection;

    public static float RestSeconds => _restSeconds.Value;
    /// <summary>
    /// At the default 5 minutes, this is 300 seconds.
    /// </summary>
    public static float BaseRestedSeconds => _baseMinutes.Value * 60f;   // before comfort

    public static void BindConfig(ConfigFile config)
    {
      ConfigurationManagerAttributes admin = new ConfigurationManagerAttributes { IsAdminOnly = true };
      _restSeconds = config.Bind("Care", "Rest Seconds", 30f,
        new ConfigDescription("How long the companion lies on its bed before it's rested. (Synced with server)",
        new AcceptableValueRange<float>(5f, 300f), admin));
      _baseMinutes = config.Bind("Care", "Rested Minutes", 5f,
        new ConfigDescription("How long being rested lasts, before comfort. (Synced with server)",
        new AcceptableValueRange<float>(1f, 60f), admin));
      _minutesPerComfort = config.Bind("Care", "Rested Minutes Per Comfort", 1f,
        new ConfigDescription("Extra minutes of rest for each comfort level around the bed, counted as for the player. (Synced with server)",
        new AcceptableValueRange<float>(0f, 10f), admin));
      _damageBonus = config.Bind("Care", "Rested Damage", 0.15f,
        new ConfigDescription("Extra damage while rested. (Synced with server)", new AcceptableValueRange<float>(0f, 1f), admin));
      _protection = config.Bind("Care", "Rested Protection", 0.15f,
        new ConfigDescription("Less damage taken while rested. (Synced with server)", new AcceptableValueRange<float>(0f, 0.9f), admin));
    }

    /// <summary>How much extra damage it deals while rested.</summary>
    public static float DamageFactor(bool rested) => rested ? 1f + _damageBonus.Value : 1f;

    /// <summary>How much of a hit it takes while rested.</summary>
    public static float DamageTakenFactor(bool rested) => rested ? 1f - _protection.Value : 1f;

    /// <param name="seconds">The game time this call covers.</param>
    /// <returns>Whether the companion is resting on a sheltered bed.</returns>
    public static bool Update(MonsterAI ai, ZDO zdo, float seconds)
    {
      // No bed is looked for while the companion is injured, under the Follow order, or targeting a
      // creature.
      CompanionBed bed = zdo.IsInjured() || zdo.Order() == CompanionOrder.Follow || ai.m_targetCreature != null
        ? null
        : CompanionBed.Under(ai.transform.position, Utils.GetPrefabName(ai.gameObject));

      if (bed == null || !bed.IsSheltered())
      {
        // It only writes to the ZDO when there is progress to clear.
        if (CareZdo.RestProgress(zdo) > 0f) CareZdo.SetRestProgress(zdo, 0f);
        return false;
      }

      // With the default 30 seconds, progress of 25 plus a 10-second call reaches 35, so the
      // companion becomes rested.
      float progress = CareZdo.RestProgress(zdo) + seconds;
      if (progress < _restSeconds.Value)
      {
        CareZdo.SetRestProgress(zdo, progress);
        return true;
      }

      // Progress stays at the threshold, so every later call on the bed goes straight to
      // MakeRested and keeps pushing the rested expiry forward.
      CareZdo.SetRestProgress(zdo, _restSeconds.Value);
      MakeRested(zdo, bed);
      return true;
    }

    public static void MakeRested(ZDO zdo, CompanionBed bed)
    {
      // With comfort 3 and the defaults, rest lasts 5 + 3 × 1 = 8 minutes, or 480 seconds.
      int comfort = SE_Rested.CalculateComfortLevel(true, bed.transform.position);
      float minutes = _baseMinutes.Value + comfort * _minutesPerComfort.Value;

      if (!CareZdo.IsRested(zdo)) Bond.AddXp(zdo, Bond.RestXp);   // starting the rest is the care; renewing it isn't
      CareZdo.SetRestedUntil(zdo, CareZdo.Until(minutes * 60f));
    }
  }
}
