/*
 * Throttles two per-frame updates for non-player characters. Ground tilt is skipped beyond a
 * configured camera distance, or when it already ran this frame; the skipped time is banked and
 * added to the next run. Continuous effects run at most once per frame. Per-character frame
 * markers and banked time live in a weak table, so they go away with the character.
 */
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace LeanHeim.Patches;

[HarmonyPatch(typeof(Character))]
internal static class CharacterPatches {
    private sealed class State {
        public float PendingTiltDt;
        public int TiltFrame = -1;
        public int FxFrame = -1;
    }

    /// <summary>
    /// Entries do not keep characters alive, and GetOrCreateValue makes a fresh State the first
    /// time a character is seen.
    /// </summary>
    private static readonly ConditionalWeakTable<Character, State> States = new();
    private const float MaxPendingDt = 0.25f;

    /// <summary>
    /// The main camera's position is cached per frame, so every character patched in that frame
    /// shares one lookup.
    /// </summary>
    private static int _camFrame = -1;
    private static Vector3 _camPos;

    private static Vector3 CameraPos() {
        var frame = Time.frameCount;
        if (_camFrame != frame) {
            _camFrame = frame;
            var cam = Utils.GetMainCamera();
            _camPos = cam != null ? cam.transform.position : Vector3.zero;
        }
        return _camPos;
    }

    [HarmonyPatch(nameof(Character.UpdateGroundTilt))]
    [HarmonyPrefix]
    private static bool UpdateGroundTilt_Prefix(Character __instance, ref float dt) {
        if (!Settings.CharactersEnabled.Value || __instance is Player) return true;
        var state = States.GetOrCreateValue(__instance);
        var frame = Time.frameCount;

        var maxDist = Settings.TiltMaxDistance.Value;
        // A distance of zero or less turns the distance check off. Squared lengths are compared,
        // so no square root is needed.
        var tooFar = maxDist > 0f && (__instance.transform.position - CameraPos()).sqrMagnitude > maxDist * maxDist;

        if (tooFar || (Settings.VisualOncePerFrame.Value && state.TiltFrame == frame)) {
            // The time still elapses; it is applied on the next evaluation.
            state.PendingTiltDt = Mathf.Min(state.PendingTiltDt + dt, MaxPendingDt);
            return false;
        }

        // Banked time is added and the sum is capped. Banked 0.1 s plus dt 0.02 s runs with 0.12
        // s, while a character that was far away for seconds runs with at most 0.25 s.
        dt = Mathf.Min(dt + state.PendingTiltDt, MaxPendingDt);
        state.PendingTiltDt = 0f;
        state.TiltFrame = frame;
        return true;
    }

    [HarmonyPatch(nameof(Character.UpdateContinousEffects))]
    [HarmonyPrefix]
    private static bool UpdateContinousEffects_Prefix(Character __instance) {
        if (!Settings.CharactersEnabled.Value || !Settings.VisualOncePerFrame.Value || __instance is Player) return true;
        var state = States.GetOrCreateValue(__instance);
        var frame = Time.frameCount;
        // A second call in the same frame is skipped outright; nothing is banked for effects.
        if (state.FxFrame == frame) return false;
        state.FxFrame = frame;
        return true;
    }
}
