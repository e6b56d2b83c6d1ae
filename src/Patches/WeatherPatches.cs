/*
 * Scales weather particle emission and particle caps by a density setting, and can turn off their
 * collision, lights and trails. The first time Apply sees a system while weather is enabled, it
 * saves the system's values in a weak table. Later calls work from those saved values, so repeated
 * calls do not compound. Systems are reached when the environment manager switches particle
 * arrays, or through ReapplyAll.
 */
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace LeanHeim.Patches;

[HarmonyPatch]
static class WeatherPatches
{
    /// <summary>
    /// A particle system's settings as they were when first seen.
    /// </summary>
    private sealed class Original
    {
        public float RateOverTime, RateOverDistance;
        public int MaxParticles;
        public bool Collision, Lights, Trails;
    }

    /// <summary>
    /// Weak keys, so destroyed particle systems are not kept alive.
    /// </summary>
    private static readonly ConditionalWeakTable<ParticleSystem, Original> Originals = new();

    // Configures the weather particle systems each time the game switches them.
    [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.SetParticleArrayEnabled))]
    [HarmonyPrefix]
    static void SetParticleArrayEnabled_Prefix(GameObject[] psystems)
    {
        if (psystems == null) return;
        foreach (var go in psystems)
        {
            if (go == null) continue;
            var systems = go.GetComponentsInChildren<ParticleSystem>(true);
            foreach (var ps in systems)
                Apply(ps);
        }
    }

    // Re-apply to every particle system under the environment manager.
    internal static void ReapplyAll()
    {
        var envMan = EnvMan.instance;
        if (envMan == null) return;
        foreach (var ps in envMan.GetComponentsInChildren<ParticleSystem>(true))
            Apply(ps);
    }

    // With weather switched off, systems changed before get their original values back.
    private static void Apply(ParticleSystem ps)
    {
        bool enabled = Settings.WeatherEnabled.Value;
        // With weather off, a system that was never saved is left as it is.
        if (!enabled && !Originals.TryGetValue(ps, out _))
            return;
        if (!Originals.TryGetValue(ps, out var o))
        {
            var em = ps.emission;
            o = new Original
            {
                RateOverTime = em.rateOverTimeMultiplier,
                RateOverDistance = em.rateOverDistanceMultiplier,
                MaxParticles = ps.main.maxParticles,
                Collision = ps.collision.enabled,
                Lights = ps.lights.enabled,
                Trails = ps.trails.enabled,
            };
            Originals.Add(ps, o);
        }

        // Example: 200 saved max particles at density 0.25 gives 50; density 0.01 gives 2, which
        // is raised to 8. With weather off, density is 1 and the saved values are restored
        // exactly.
        float density = enabled ? Settings.WeatherDensity.Value : 1f;
        var emission = ps.emission;
        emission.rateOverTimeMultiplier = o.RateOverTime * density;
        emission.rateOverDistanceMultiplier = o.RateOverDistance * density;
        var main = ps.main;
        main.maxParticles = enabled ? Mathf.Max(8, Mathf.RoundToInt(o.MaxParticles * density)) : o.MaxParticles;
        var collision = ps.collision;
        // The settings can only turn a module off; one that was off at first stays off.
        collision.enabled = o.Collision && !(enabled && Settings.WeatherNoCollision.Value);
        var lights = ps.lights;
        lights.enabled = o.Lights && !(enabled && Settings.WeatherNoLights.Value);
        var trails = ps.trails;
        trails.enabled = o.Trails && !(enabled && Settings.WeatherNoTrails.Value);
    }
}
