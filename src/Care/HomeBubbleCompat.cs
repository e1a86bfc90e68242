/*
 * Asks the optional home-bubble plugin, through reflection, whether a position lies in a bubble
 * that pauses timers. The first PausesTimersAt call runs Find once, which caches the bubble lookup
 * method and the plugin's pause switch. If the plugin is missing, or reflection fails, the method
 * stays null and every answer is false. A missing switch counts as switched on.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BondedCompanion.Care
{
  /// <summary>
  /// HomeBubble compatibility: timers pause inside a home bubble.
  /// </summary>
  /// <remarks>
  /// HomeBubble is read by reflection, so it stays optional: when absent, nothing pauses.
  /// While its PauseTimers switch is on (or can't be found), a position inside a bubble pauses timers.
  /// </remarks>
  internal static class HomeBubbleCompat
  {
    private const string Guid = "modauthor.homebubble";

    /// <summary>
    /// Set before Find runs, so a failed lookup isn't tried again on every call.
    /// </summary>
    private static bool _looked;
    private static MethodInfo _findBubbleInside;
    private static ConfigEntry<bool> _pauseTimers;

    public static bool PausesTimersAt(Vector3 position)
    {
      if (!_looked)
      {
        _looked = true;
        Find();
      }
      // With no switch found, a position inside any bubble pauses timers. A null return from
      // FindBubbleInside means no bubble.
      return _findBubbleInside != null && (_pauseTimers == null || _pauseTimers.Value)
        && _findBubbleInside.Invoke(null, [position]) != null;
    }

    private static void Find()
    {
      // Returns quietly when the plugin isn't loaded or has no instance. That leaves pausing off.
      if (!Chainloader.PluginInfos.TryGetValue(Guid, out PluginInfo info) || info.Instance == null) return;
      Assembly assembly = info.Instance.GetType().Assembly;
      try
      {
        _findBubbleInside = AccessTools.Method(assembly.GetType("HomeBubble.Bubble.HomeBubbleZone"),
          "FindBubbleInside", [typeof(Vector3)]);
        // The switch may have gone: then pausing follows its own presence, and only that.
        _pauseTimers = AccessTools.Field(assembly.GetType("HomeBubble.BubbleConfig"), "PauseTimers")?.GetValue(null) as ConfigEntry<bool>;
      }
      catch (Exception e)
      {
        BondedCompanionPlugin._log.LogWarning("Couldn't read HomeBubble's bubbles, so they won't hold your companion's care: " + e.Message);
        // Cleared because the method may already have been found before the field lookup threw.
        _findBubbleInside = null;
      }
    }
  }
}
