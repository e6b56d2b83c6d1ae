/*
 * Applies low-end GPU settings to reflection probes, global quality settings and grass, and
 * restores the game's values when the GPU section is off. Originals are captured the first time
 * each reflection updater or probe is touched, and at Awake for clutter systems, so factors always
 * apply to the game's numbers and never compound. Global quality values are tracked by keeping
 * both a base and the value last written. Harmony postfixes apply settings as the game creates
 * objects or applies quality, and Reapply runs all three parts again after a live change.
 */
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace LeanHeim.Patches;

[HarmonyPatch]
internal static class GpuPatches {
    // ReflectionProbe and ReflectionUpdate are Unity objects, so plain dictionaries would keep destroyed objects alive.
    private sealed class ProbeOriginal { public int Resolution; public ReflectionProbeTimeSlicingMode Slicing; }
    private sealed class ReflectionOriginal { public float Interval, Transition; }
    private sealed class ClutterOriginal { public float Distance, Amount; }

    private static readonly ConditionalWeakTable<ReflectionProbe, ProbeOriginal> ProbeOriginals = new();
    private static readonly ConditionalWeakTable<ReflectionUpdate, ReflectionOriginal> ReflectionOriginals = new();
    private static readonly ConditionalWeakTable<ClutterSystem, ClutterOriginal> ClutterOriginals = new();

    // ---------- reflections ----------

    [HarmonyPatch(typeof(ReflectionUpdate), nameof(ReflectionUpdate.Start))]
    [HarmonyPostfix]
    private static void ReflectionUpdate_Start_Postfix(ReflectionUpdate __instance) => ApplyReflection(__instance);

    internal static void ApplyReflection(ReflectionUpdate r) {
        if (r == null) return;
        // Originals are captured only once per object; later calls reuse them even if the game
        // changed the fields since.
        if (!ReflectionOriginals.TryGetValue(r, out var o)) {
            o = new ReflectionOriginal { Interval = r.m_interval, Transition = r.m_transitionDuration };
            ReflectionOriginals.Add(r, o);
        }
        var on = Settings.GpuEnabled.Value;
        r.m_interval = on ? Settings.ReflectionInterval.Value : o.Interval;
        // An original transition of 3 s with an interval of 1 s becomes 1 s.
        r.m_transitionDuration = on ? Mathf.Min(o.Transition, r.m_interval) : o.Transition; // never longer than the interval
        SetupProbe(r.m_probe1, on);
        SetupProbe(r.m_probe2, on);
    }

    private static void SetupProbe(ReflectionProbe probe, bool on) {
        if (probe == null) return;
        if (!ProbeOriginals.TryGetValue(probe, out var o)) {
            o = new ProbeOriginal { Resolution = probe.resolution, Slicing = probe.timeSlicingMode };
            ProbeOriginals.Add(probe, o);
        }
        var res = Settings.ReflectionResolution.Value;
        // A resolution of zero or less keeps the probe's original resolution.
        probe.resolution = on && res > 0 ? res : o.Resolution;
        // IndividualFaces spreads each probe update over several frames.
        probe.timeSlicingMode = on ? ReflectionProbeTimeSlicingMode.IndividualFaces : o.Slicing;
    }

    // ---------- quality (mipmaps, shadow cascades, detail distance, LOD) ----------

    [HarmonyPatch(typeof(GraphicsSettingsManager), nameof(GraphicsSettingsManager.ApplyQualitySettings))]
    [HarmonyPostfix]
    private static void ApplyQualitySettings_Postfix() => ApplyQuality(true);

    private static bool _mipSaved;
    private static int _origMip;

    // While the current value is still the one written here, the saved base is kept; otherwise the game's value becomes the new base.
    private static float _lodBase = -1f, _lodWritten = -1f;
    private static int _cascBase = -1, _cascWritten = -1;

    internal static void ApplyQuality(bool gameJustApplied) {
        var on = Settings.GpuEnabled.Value;

        // ---- mipmaps ----
        var mip = Settings.TextureMipmapLimit.Value;
        if (on && mip > 0) {
            // The game's limit is saved on the first override and restored when the section is off
            // or the limit is zero, which also clears the saved flag.
            if (!_mipSaved) { _origMip = QualitySettings.globalTextureMipmapLimit; _mipSaved = true; }
            QualitySettings.globalTextureMipmapLimit = mip;
        } else if (_mipSaved) {
            QualitySettings.globalTextureMipmapLimit = _origMip;
            _mipSaved = false;
        }

        // ---- LOD bias ----
        var lodBase = !gameJustApplied && _lodWritten >= 0f && Mathf.Approximately(QualitySettings.lodBias, _lodWritten)
            ? _lodBase : QualitySettings.lodBias;
        // With a game bias of 2 and a scale of 0.5, 1 is written. A later Reapply sees 1 equal to
        // the written value and keeps base 2, so it writes 1 again, not 0.5. After the game
        // applies quality, its value becomes the base.
        var lodScale = Settings.LodBiasScale.Value;
        // Only reductions apply; a scale of 1 or more leaves the base.
        var lodWanted = on && lodScale < 1f ? lodBase * lodScale : lodBase;
        QualitySettings.lodBias = lodWanted;
        _lodBase = lodBase;
        _lodWritten = lodWanted;

        // ---- shadow cascades ----
        var cascBase = !gameJustApplied && _cascWritten >= 0 && QualitySettings.shadowCascades == _cascWritten
            ? _cascBase : QualitySettings.shadowCascades;
        var cascSetting = Settings.ShadowCascades.Value;
        // A setting of zero or less leaves the game's cascade count.
        var cascWanted = on && cascSetting > 0 ? cascSetting : cascBase;
        QualitySettings.shadowCascades = cascWanted;
        _cascBase = cascBase;
        _cascWritten = cascWanted;
    }

    // ---------- grass (clutter distances and densities) ----------

    [HarmonyPatch(typeof(ClutterSystem), nameof(ClutterSystem.Awake))]
    [HarmonyPostfix]
    private static void ClutterSystem_Awake_Postfix(ClutterSystem __instance) {
        // ConditionalWeakTable.Add throws on an existing key, so any old entry is removed first.
        ClutterOriginals.Remove(__instance);
        ClutterOriginals.Add(__instance, new ClutterOriginal { Distance = __instance.m_distance, Amount = __instance.m_amountScale });
        ApplyClutter(__instance, false);
    }

    private static void ApplyClutter(ClutterSystem c, bool rebuild) {
        // Only clutter systems whose originals were recorded at Awake are changed.
        if (c == null || !ClutterOriginals.TryGetValue(c, out var o)) return;
        var on = Settings.GpuEnabled.Value;
        var dist = o.Distance * (on ? Settings.GrassDistanceScale.Value : 1f);
        var amount = o.Amount * (on ? Settings.GrassDensityScale.Value : 1f);
        // Returns early when the values already match, so already generated patches are not
        // cleared for nothing.
        if (Mathf.Approximately(c.m_distance, dist) && Mathf.Approximately(c.m_amountScale, amount)) return;
        c.m_distance = dist;
        c.m_amountScale = amount;
        if (rebuild) c.ClearAll(); // rebuild the already generated patches
    }

    internal static void Reapply() {
        ApplyQuality(false);
        ApplyReflection(ReflectionUpdate.instance);
        // Passes rebuild as true for existing systems; the Awake path passes false.
        foreach (var c in Object.FindObjectsByType<ClutterSystem>(FindObjectsSortMode.None)) ApplyClutter(c, true);
    }
}
