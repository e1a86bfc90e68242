/*
 * Keeps two timed records that fade after ThreatMemory seconds. One maps each threatening creature
 * to when it was last seen, and the other maps each companion's ZDO ID to its latest attacker.
 * AfterUpdateTarget clears any target a companion picks for itself. For other untamed creatures,
 * it records a threat when they target the local player or a companion. OnDamaged records
 * creatures that hurt either. IsThreat, CurrentThreats and AttackerOf read through the same
 * window, and Remember prunes stale entries at most every 10 seconds.
 */
using System.Collections.Generic;
using BondedCompanion.Companion;

namespace BondedCompanion.Behaviour
{
  /// <summary>
  /// Keeps companions from picking their own targets, and remembers what threatens
  /// the player or a companion.
  /// </summary>
  internal static class CombatModes
  {
    /// <summary>
    /// Measured in Time.time seconds.
    /// </summary>
    private const float ThreatMemory = 20f;

    private static readonly Dictionary<Character, float> Threats = new Dictionary<Character, float>();
    /// <summary>
    /// Holds only the latest attacker and hit time for each companion; each new hit replaces the
    /// last.
    /// </summary>
    private static readonly Dictionary<ZDOID, (Character attacker, float time)> Attackers = new Dictionary<ZDOID, (Character, float)>();

    public static void AfterUpdateTarget(MonsterAI ai)
    {
      if (CompanionBrain.CompanionZdoOf(ai) != null)
      {
        // Clearing both targets after the update means a companion never keeps a target it chose
        // itself.
        ai.m_targetCreature = null;
        ai.m_targetStatic = null;
        return;
      }
      RememberIfThreatening(ai);
    }

    // A creature that hurts a companion or the local player is remembered as a
    // threat; a companion also remembers who last hurt it.

    public static void OnDamaged(Character victim, HitData hit)
    {
      Character attacker = hit.GetAttacker();
      if (attacker == null || attacker == victim || attacker.IsPlayer()) return;   // players' hits don't count

      ZDO victimZdo = victim.m_nview != null && victim.m_nview.IsValid() ? victim.m_nview.GetZDO() : null;
      bool isCompanion = victimZdo.IsCompanion();
      // Overwrites any earlier attacker, so AttackerOf reports the most recent one.
      if (isCompanion) Attackers[victimZdo.m_uid] = (attacker, UnityEngine.Time.time);
      if (isCompanion || victim == Player.m_localPlayer) Remember(attacker);
    }

    private static void RememberIfThreatening(MonsterAI ai)
    {
      Character target = ai.m_targetCreature;
      // Tamed creatures are never recorded as threats for what they target.
      if (target == null || ai.m_character.IsTamed()) return;

      if (target == Player.m_localPlayer
        || target.m_nview != null && target.m_nview.GetZDO().IsCompanion())
        Remember(ai.m_character);
    }

    /// <summary>Marks a creature as a threat.</summary>
    public static void Alert(Character threat) => Remember(threat);

    private static void Remember(Character threat)
    {
      Threats[threat] = UnityEngine.Time.time;
      // _nextPrune starts at zero, so the first Remember also prunes.
      if (UnityEngine.Time.time >= _nextPrune)
      {
        _nextPrune = UnityEngine.Time.time + 10f;   // otherwise entries accumulate
        Prune();
      }
    }

    public static bool IsThreat(Character character)
    {
      // A creature remembered at t = 100 is a threat until just before t = 120, and never once
      // it's dead.
      return character != null && !character.IsDead() && Threats.TryGetValue(character, out float time)
        && UnityEngine.Time.time - time < ThreatMemory;
    }

    public static IEnumerable<Character> CurrentThreats()
    {
      // Goes lazily through every recorded creature and yields only those IsThreat still accepts.
      foreach (Character character in Threats.Keys)
        if (IsThreat(character)) yield return character;
    }

    /// <summary>The creature that most recently hurt this companion, while the grudge holds.</summary>
    public static Character AttackerOf(ZDO zdo)
    {
      // Gives null for no record, an attacker that's gone or dead, or a hit ThreatMemory or more
      // seconds old.
      if (!Attackers.TryGetValue(zdo.m_uid, out (Character attacker, float time) hit)
        || hit.attacker == null || hit.attacker.IsDead()
        || UnityEngine.Time.time - hit.time >= ThreatMemory) return null;
      return hit.attacker;
    }

    private static float _nextPrune;

    private static void Prune()
    {
      // Stale keys are collected first, because a Dictionary can't be changed while it is being
      // enumerated.
      List<Character> stale = new List<Character>();
      foreach (KeyValuePair<Character, float> entry in Threats)
        if (entry.Key == null || entry.Key.IsDead() || UnityEngine.Time.time - entry.Value > ThreatMemory)
          stale.Add(entry.Key);
      foreach (Character character in stale) Threats.Remove(character);

      List<ZDOID> staleHits = new List<ZDOID>();
      foreach (KeyValuePair<ZDOID, (Character attacker, float time)> hit in Attackers)
        if (hit.Value.attacker == null || UnityEngine.Time.time - hit.Value.time > ThreatMemory)
          staleHits.Add(hit.Key);
      foreach (ZDOID id in staleHits) Attackers.Remove(id);
    }
  }
}
