/*
 * Polls the gen-0 collection count every Tick. On frames where it rose, it adds to running totals
 * and logs up to ten detail lines per report period. Init registers Report with FeatureLog, which
 * summarizes those totals and resets them. Turning the setting off clears the baseline, so
 * collections made while it was off are never counted.
 */
using System;
using UnityEngine;

namespace LeanHeim.Patches;

// The garbage collector pauses the game when it runs. This finds the frames where that happened.
internal static class GarbageWatch {
    private static int _lastCount = -1;
    private static float _lastGcTime;
    private static int _collections, _logged;
    private static float _worstFrameMs, _totalFrameMs;
    private const int MaxLinesPerReport = 10;

    internal static void Init() => FeatureLog.Register(Report);

    internal static void Tick() {
        if (!Settings.LogGarbageCollections.Value) { _lastCount = -1; return; }
        var count = GC.CollectionCount(0);
        // The first call after enabling only records the baseline.
        if (_lastCount < 0) { _lastCount = count; _lastGcTime = Time.realtimeSinceStartup; return; }
        if (count == _lastCount) return; // no collection in this frame, the common case
        var now = Time.realtimeSinceStartup;
        var frameMs = Time.unscaledDeltaTime * 1000f;
        // Several collections can fall in one frame, while that frame's time is added once. So the
        // average in Report is per collection: two collections in one 40 ms frame average 20 ms.
        _collections += count - _lastCount;
        _totalFrameMs += frameMs;
        if (frameMs > _worstFrameMs) _worstFrameMs = frameMs;
        // The counter advances even with no local player, so collections on the loading screen
        // still use up the ten lines.
        if (_logged++ < MaxLinesPerReport && Player.m_localPlayer != null) // only during actual play, never during the loading screen
            Plugin.Log.LogInfo($"[LeanHeim Garbage] collection #{count}: frame {frameMs:0} ms, heap {GC.GetTotalMemory(false) / 1048576} MB, {now - _lastGcTime:0.0} s since previous");
        _lastCount = count;
        _lastGcTime = now;
    }

    private static string Report() {
        // Null means nothing to report for this period.
        if (_collections == 0) return null;
        var line = $"[LeanHeim Garbage] {_collections} collections since last report, frames with a collection avg {_totalFrameMs / _collections:0} ms, worst {_worstFrameMs:0} ms"
            + (Settings.ProfilerEnabled.Value && Settings.ProfilerTrackAllocations.Value ? "" : " (enable the profiler to see who produces the garbage)");
        _collections = _logged = 0;
        _worstFrameMs = _totalFrameMs = 0f;
        return line;
    }
}
