/*
 * Times terrain heightmap rebuilds. With pacing on, once a frame's rebuild time reaches the
 * budget, rebuilds far from the player are skipped. The prefix resets the per-frame totals when
 * the frame number changes and decides whether to skip. It passes a start timestamp to the postfix
 * through __state, and the postfix adds the elapsed time to the frame total and the running
 * maxima. Report, registered in Init, formats the counts and resets them.
 */
using System.Diagnostics;
using HarmonyLib;
using UnityEngine;

namespace LeanHeim.Patches;

[HarmonyPatch]
static class WorldStreamPatches
{
    // Once a frame has spent its budget on terrain rebuilds, rebuilds far from the player
    // are deferred to a later frame.
    private static readonly double TickToMs = 1000.0 / Stopwatch.Frequency;

    /// <summary>
    /// Per-frame totals, reset by the first rebuild of a new frame.
    /// </summary>
    private static long _terrainFrameTicks;
    private static int _terrainFrame = -1;
    private static int _terrainFrameRebuilds;
    private static int _lastDeferralFrame = -1;
    /// <summary>
    /// Totals for Report, reset after each report.
    /// </summary>
    private static int _rebuilds, _deferrals, _framesWithDeferral;
    private static double _rebuildMsMax, _worstFrameMs;

    internal static void Init()
    {
        FeatureLog.Register(Report);
    }

    /// <summary>
    /// With no local player, during a teleport, or with the zone system or network missing, every
    /// rebuild runs.
    /// </summary>
    private static bool IsLoading()
    {
        var player = Player.m_localPlayer;
        return player == null || player.IsTeleporting() || ZoneSystem.instance == null ||
               ZNet.instance == null;
    }

    /// <summary>
    /// Distance in the x–z plane from the player to the nearest edge of the square heightmap.
    /// Example: width 64 and scale 1 give halfWidth 32; a player 40 m from the center along x and
    /// level in z gives dx 8 and dz 0, within 30 m, so the rebuild runs.
    /// </summary>
    private static bool NearPlayer(Heightmap hmap)
    {
        var player = Player.m_localPlayer;
        if (player == null) return true;
        var center = hmap.transform.position;
        var p = player.transform.position;
        float halfWidth = hmap.m_width * hmap.m_scale * 0.5f;   // terrain is square
        float dx = Mathf.Max(Mathf.Abs(p.x - center.x) - halfWidth, 0f);
        float dz = Mathf.Max(Mathf.Abs(p.z - center.z) - halfWidth, 0f);
        const float radius = 30f;
        return dx * dx + dz * dz < radius * radius;
    }

    [HarmonyPatch(typeof(Heightmap), nameof(Heightmap.CustomLateUpdate))]
    [HarmonyPrefix]
    static bool Heightmap_CustomLateUpdate_Prefix(Heightmap __instance, out long __state)
    {
        __state = 0;
        // Only the UpdateAllAndCollider state is timed or paced; other calls pass with __state 0.
        if (__instance.m_doLateUpdate != Heightmap.Control.UpdateAllAndCollider)
            return true;

        int frame = Time.frameCount;
        if (frame != _terrainFrame)
        {
            _terrainFrame = frame;
            _terrainFrameTicks = 0;
            _terrainFrameRebuilds = 0;
        }

        float budget = Settings.TerrainRebuildBudgetMs.Value;
        // At least one rebuild runs per frame before the budget applies. Example: with a 4 ms
        // budget and 4.5 ms already spent, a far heightmap returns false, and its m_doLateUpdate
        // is left as it was.
        if (Settings.TerrainPacing.Value && budget > 0f && _terrainFrameRebuilds > 0 &&
            _terrainFrameTicks * TickToMs >= budget &&
            !IsLoading() && !NearPlayer(__instance))
        {
            _deferrals++;
            if (_lastDeferralFrame != frame)
            {
                _lastDeferralFrame = frame;
                _framesWithDeferral++;
            }
            return false;
        }

        // A nonzero timestamp tells the postfix to record this call.
        __state = Stopwatch.GetTimestamp();
        return true;
    }

    [HarmonyPatch(typeof(Heightmap), nameof(Heightmap.CustomLateUpdate))]
    [HarmonyPostfix]
    static void Heightmap_CustomLateUpdate_Postfix(long __state)
    {
        // Skipped or untimed calls add nothing.
        if (__state == 0) return;
        long ticks = Stopwatch.GetTimestamp() - __state;
        _terrainFrameTicks += ticks;
        _terrainFrameRebuilds++;
        _rebuilds++;
        double ms = ticks * TickToMs;
        if (ms > _rebuildMsMax) _rebuildMsMax = ms;
        double frameMs = _terrainFrameTicks * TickToMs;
        if (frameMs > _worstFrameMs) _worstFrameMs = frameMs;
    }

    private static string Report()
    {
        // Null when nothing happened since the last report.
        if (_rebuilds == 0 && _deferrals == 0) return null;
        var text = $"[LeanHeim Terrain] terrain rebuilds {_rebuilds}, max {_rebuildMsMax:0.0} ms each, worst frame {_worstFrameMs:0} ms of rebuilds | " +
            $"moved to a later frame: {_deferrals} times in {_framesWithDeferral} frames (budget {Settings.TerrainRebuildBudgetMs.Value:0} ms/frame{(Settings.TerrainPacing.Value ? "" : ", pacing off")})";
        _rebuilds = _deferrals = _framesWithDeferral = 0;
        _rebuildMsMax = _worstFrameMs = 0;
        return text;
    }
}
