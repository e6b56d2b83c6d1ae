/*
 * Scales each LightLod's light and shadow distances by configured factors, starting from values
 * recorded at Awake, and puts them back when the lights section is off. A distance changes only
 * when its LOD flag is set. ReapplyAll runs this again on every LightLod in the scene.
 */
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace LeanHeim.Patches;

[HarmonyPatch(typeof(LightLod))]
internal static class LightPatches {
    private sealed class Original { public float Light, Shadow; }

    private static readonly ConditionalWeakTable<LightLod, Original> Originals = new();

    [HarmonyPatch(nameof(LightLod.Awake))]
    [HarmonyPostfix]
    private static void Awake_Postfix(LightLod __instance) {
        // ConditionalWeakTable.Add throws on an existing key, so the old entry is removed first.
        Originals.Remove(__instance);
        Originals.Add(__instance, new Original { Light = __instance.m_lightDistance, Shadow = __instance.m_shadowDistance });
        Apply(__instance);
    }

    private static void Apply(LightLod l) {
        // Objects never seen at Awake are left alone.
        if (!Originals.TryGetValue(l, out var o)) return;
        var on = Settings.LightsEnabled.Value;
        if (l.m_lightLod) l.m_lightDistance = o.Light * (on ? Settings.LightDistanceScale.Value : 1f);
        if (l.m_shadowLod) l.m_shadowDistance = o.Shadow * (on ? Settings.ShadowDistanceScale.Value : 1f);
    }

    internal static void ReapplyAll() {
        foreach (var l in Object.FindObjectsByType<LightLod>(FindObjectsSortMode.None)) Apply(l);
    }
}
