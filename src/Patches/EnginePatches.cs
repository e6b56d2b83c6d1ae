/*
 * Sets Unity's Physics.reuseCollisionCallbacks to true only when both engine settings are on, and
 * writes and logs only when the value changes.
 */
using UnityEngine;

namespace LeanHeim.Patches;

internal static class EnginePatches {
    internal static void ApplyCollisionCallbacks() {
        var want = Settings.EngineEnabled.Value && Settings.ReuseCollisionCallbacks.Value;
        if (Physics.reuseCollisionCallbacks == want) return;
        Physics.reuseCollisionCallbacks = want;
        Plugin.Log.LogInfo("Physics.reuseCollisionCallbacks = " + Physics.reuseCollisionCallbacks);
    }
}
