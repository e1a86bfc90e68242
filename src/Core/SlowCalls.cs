/*
 * Times sections of the mod's own code with Stopwatch when the "Log Slow Updates" setting is on.
 * It adds each result to per-frame sums and, for calls of at least SlowMs, to per-name counts and
 * worst times. EndFrame must be called once per frame. It logs a hitch line with that frame's
 * sums, resets them, and every ReportSeconds logs the slow-call tallies and clears them. All state
 * lives in static fields shared by Timer, Record and EndFrame.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx.Configuration;

namespace BondedCompanion.Core;

/// <summary>
/// Timing for finding frame drops: logs the mod's calls slower than 2 ms and every frame slower
/// than 50 ms, with how much of that frame was this mod's.
/// Off by default; set "Log Slow Updates" to true in the config, play, then look at LogOutput.log.
/// </summary>
internal static class SlowCalls
{
    /// <summary>
    /// A call at or above this many ms is counted in Tallies; a faster call only adds to the frame
    /// sums.
    /// </summary>
    private const double SlowMs = 2.0;
    private const float HitchMs = 50f;
    private const float ReportSeconds = 10f;

    private static ConfigEntry<bool> _enabled;

    /// <summary>What the mod spent this frame.</summary>
    private static double _frameMs;
    /// <summary>What the mod spent each frame, by call.</summary>
    private static readonly Dictionary<string, double> FrameTotals = new();
    /// <summary>
    /// Gen-0 collection count seen at the previous EndFrame; a different count now means a
    /// collection ran during this frame.
    /// </summary>
    private static int _gcCount;

    /// <summary>
    /// False until BindConfig has run, so Time hands out inert timers before then.
    /// </summary>
    public static bool Enabled => _enabled != null && _enabled.Value;

    /// <summary>Reads the setting.</summary>
    public static void BindConfig(ConfigFile config)
    {
        _enabled = config.Bind("Debug", "Log Slow Updates", false,
            "For finding frame drops: logs the mod's calls slower than 2 ms and frames slower " +
            "than 50 ms, with how much of each was this mod's.");
    }

    private struct Tally
    {
        public int Count;
        public double WorstMs;
    }

    private static readonly Dictionary<string, Tally> Tallies = new();

    /// <summary>
    /// Wraps a call to time: using (SlowCalls.Time("name")) { ... }. Free when the setting is off.
    /// </summary>
    public static Timer Time(string name) => new(Enabled ? name : null);

    /// <summary>
    /// As a readonly struct, it can be used in a using block without a heap allocation; a null name
    /// marks an inert timer whose Dispose records nothing.
    /// </summary>
    public readonly struct Timer : IDisposable
    {
        private readonly string _name;
        private readonly long _start;

        public Timer(string name)
        {
            _name = name;
            // The clock is only read when timing is on.
            _start = name != null ? Stopwatch.GetTimestamp() : 0;
        }

        public void Dispose()
        {
            if (_name != null)
            {
                // Converts ticks to ms: for example, 30,000 ticks at a Frequency of 10,000,000
                // gives 3.0 ms.
                Record(_name, (Stopwatch.GetTimestamp() - _start) * 1000.0 / Stopwatch.Frequency);
            }
        }
    }

    /// <summary>
    /// Called once per frame. Logs a hitch with what the mod spent this frame, then starts the
    /// next frame's sums; every ReportSeconds it logs the calls that ran slower than SlowMs.
    /// </summary>
    public static void EndFrame()
    {
        if (!Enabled)
        {
            return;
        }

        int gc = GC.CollectionCount(0);
        // Unscaled time, so a game time scale does not change the measured frame length; 0.06 s
        // becomes 60 ms, which is over HitchMs and gets logged.
        float frameMs = UnityEngine.Time.unscaledDeltaTime * 1000f;
        if (frameMs > HitchMs)
        {
            // If every entry is under 0.5 ms, Describe yields nothing and the list shows empty
            // rather than "none".
            string byWhat = FrameTotals.Count == 0 ? "none" : string.Join(", ", Describe(FrameTotals));
            BondedCompanionPlugin._log.LogWarning($"Frame hitch: {frameMs:0} ms; this mod {_frameMs:0.0} ms ({byWhat})" +
                              (gc != _gcCount ? "; garbage collection ran" : ""));
        }

        // Reset on every frame, hitch or not, so the sums always cover exactly one frame.
        _gcCount = gc;
        _frameMs = 0;
        FrameTotals.Clear();

        // _nextReport starts at 0, so the first enabled frame reports right away and schedules the
        // next report ReportSeconds later.
        if (UnityEngine.Time.time >= _nextReport)
        {
            _nextReport = UnityEngine.Time.time + ReportSeconds;
            foreach (var pair in Tallies)
            {
                Tally tally = pair.Value;
                BondedCompanionPlugin._log.LogWarning($"Slow: {pair.Key} took over {SlowMs} ms " +
                                  $"{tally.Count} times in {ReportSeconds} s (worst {tally.WorstMs:0.0} ms)");
            }

            Tallies.Clear();
        }
    }

    private static float _nextReport;

    private static IEnumerable<string> Describe(Dictionary<string, double> totals)
    {
        foreach (var pair in totals)
        {
            if (pair.Value >= 0.5)
            {
                yield return $"{pair.Key} {pair.Value:0.0}";
            }
        }
    }

    private static void Record(string name, double ms)
    {
        _frameMs += ms;
        // Every timed call adds to the frame sums, not only the slow ones.
        FrameTotals[name] = (FrameTotals.TryGetValue(name, out double frame) ? frame : 0) + ms;
        if (ms < SlowMs)
        {
            return;
        }

        // Tally is a struct, so the changed copy must be written back to the dictionary.
        Tally tally = Tallies.TryGetValue(name, out Tally stored) ? stored : default;
        tally.Count++;
        tally.WorstMs = Math.Max(tally.WorstMs, ms);
        Tallies[name] = tally;
    }
}
