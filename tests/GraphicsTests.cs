/*
 * Tests that each settings section of the plug-in changes the game's and the engine's values, and
 * gives the originals back when the section is switched off. Each test builds a Host from a config
 * text and steps enough frames for debounced changes to land. It then reads engine statics
 * (QualitySettings, GarbageCollector, Physics) and game components (lights, weather particle
 * systems, reflection probes, grass) and compares them with fixed expected numbers.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Scripting;
using Xunit;

namespace LeanHeim.Tests;

public class GraphicsTests
{
    [Fact]
    public void AChangedEntryIsAppliedByItsSectionOnce300MsAfterTheLastChange()
    {
        using var host = new Host();
        host.Frames(1);
        LightLod torch = Object.FindObjectsByType<LightLod>(FindObjectsSortMode.None).First();
        Settings.GcTimeSliceMs.Value = 1f;
        host.Frames(6);
        // The 1 ms change waited only 6 frames (100 ms), so it never applied; this second change
        // restarts the 300 ms wait, and the section switches below share that wait.
        Settings.GcTimeSliceMs.Value = 2f;
        Settings.EngineEnabled.Value = false;
        Settings.WeatherEnabled.Value = true;
        Settings.LightsEnabled.Value = true;
        Settings.RenderingEnabled.Value = true;
        Settings.GpuEnabled.Value = true;

        // 15 frames are 250 ms, which is still under 300 ms, so every value below is still the one
        // from before the changes.
        host.Frames(15);
        Assert.Equal(3000000UL, GarbageCollector.incrementalTimeSliceNanoseconds);
        Assert.True(Physics.reuseCollisionCallbacks);
        Assert.Equal(40f, torch.m_lightDistance);
        Assert.Equal(256, QualitySettings.particleRaycastBudget);
        Assert.Equal(3f, ReflectionUpdate.instance.m_interval);

        // 21 frames are 350 ms in all. The 2 ms slice becomes 2,000,000 ns, and the single "GC
        // time slice" line shows the superseded 1 ms value was never logged.
        host.Frames(6);
        Assert.Equal(2000000UL, GarbageCollector.incrementalTimeSliceNanoseconds);
        Assert.False(Physics.reuseCollisionCallbacks);
        Assert.Equal(300f, EnvMan.instance.GetComponentsInChildren<ParticleSystem>(true)[0].emission.rateOverTimeMultiplier, 3);
        Assert.Equal(34f, torch.m_lightDistance, 3);
        Assert.Equal(64, QualitySettings.particleRaycastBudget);
        Assert.Equal(10f, ReflectionUpdate.instance.m_interval);
        Assert.Equal(1, host.Count("GC time slice"));
        Assert.Equal(1, host.Count("Physics.reuseCollisionCallbacks = False"));
    }

    [Fact]
    public void WeatherSwitchedOnGetsThinnerAndChangedSystemsGetTheirOriginalsBackWhenOff()
    {
        using var host = new Host("[2 - Weather]\nEnabled = true\n");
        EnvMan env = EnvMan.instance;
        var mist = new GameObject("Mist", typeof(ParticleSystem)).GetComponent<ParticleSystem>();
        mist.transform.SetParent(env.transform, false);
        ParticleSystem.MainModule mistMain = mist.main;
        mistMain.maxParticles = 40;
        ParticleSystem rain = env.transform.GetChild(0).GetComponent<ParticleSystem>(), snow = env.transform.GetChild(1).GetComponent<ParticleSystem>();
        host.Frames(1);

        Assert.Equal("Rain", env.GetCurrentEnvironment().m_name);
        // Rain's originals (500, 50 and 4000, as restored below) are each scaled by the same 0.6,
        // and its collision, lights and trails are all switched off.
        Assert.Equal(300f, rain.emission.rateOverTimeMultiplier, 3);
        Assert.Equal(30f, rain.emission.rateOverDistanceMultiplier, 3);
        Assert.Equal(2400, rain.main.maxParticles);
        Assert.False(rain.collision.enabled);
        Assert.False(rain.lights.enabled);
        Assert.False(rain.trails.enabled);

        Settings.WeatherDensity.Value = 0.05f;
        Settings.WeatherNoLights.Value = false;
        Settings.WeatherNoTrails.Value = true;
        host.Frames(20);
        // The mist was put under the weather object before the first frame, so it is thinned as
        // well. Rain goes from 4000 × 0.05 to 200, and with WeatherNoLights false its lights come
        // back, while snow keeps lights and trails off.
        Assert.Equal(8, mist.main.maxParticles);
        Assert.Equal(200, rain.main.maxParticles);
        Assert.True(rain.lights.enabled);
        Assert.False(snow.lights.enabled);
        Assert.False(snow.trails.enabled);

        Settings.WeatherEnabled.Value = false;
        host.Frames(20);
        Assert.Equal(500f, rain.emission.rateOverTimeMultiplier, 3);
        Assert.Equal(50f, rain.emission.rateOverDistanceMultiplier, 3);
        Assert.Equal(4000, rain.main.maxParticles);
        Assert.True(rain.collision.enabled);
        Assert.True(rain.lights.enabled);
        Assert.True(snow.trails.enabled);
        Assert.Equal(3000, snow.main.maxParticles);
        // Switching the section off gives every changed system its own original back, including
        // the mist and snow values that the test never set by hand.
        Assert.Equal(40, mist.main.maxParticles);
    }

    [Fact]
    public void LightDistancesAreScaledFromTheirOriginalsAndRestoredWhenOff()
    {
        using var host = new Host("[3 - Lights]\nEnabled = true\n");
        LightLod torch = Object.FindObjectsByType<LightLod>(FindObjectsSortMode.None).First();
        var fireObject = new GameObject("Fire", typeof(Light));
        // The object is inactive while the component is added and configured, so the component
        // first becomes active with m_shadowLod already false.
        fireObject.SetActive(false);
        LightLod fire = fireObject.AddComponent<LightLod>();
        fire.m_shadowLod = false;
        fireObject.SetActive(true);

        Assert.Equal(34f, torch.m_lightDistance, 3);
        Assert.Equal(14f, torch.m_shadowDistance, 3);
        Assert.Equal(34f, fire.m_lightDistance, 3);
        // With m_shadowLod false the fire's shadow distance stays at 20, while its light distance
        // is scaled like the torch's.
        Assert.Equal(20f, fire.m_shadowDistance);

        Settings.LightDistanceScale.Value = 0.5f;
        host.Frames(20);
        // A scale of 0.5 works from the torch's original 40, not from the 34 it had, giving 20.
        Assert.Equal(20f, torch.m_lightDistance, 3);

        Settings.LightsEnabled.Value = false;
        host.Frames(20);
        Assert.Equal(40f, torch.m_lightDistance);
        Assert.Equal(20f, torch.m_shadowDistance);
    }

    [Fact]
    public void RenderingCapsAndCullsAfterTheGamesOwnSettingsAndRestoresWhenOff()
    {
        using var host = new Host("[4 - Rendering]\nEnabled = true\nMaxShadowDistance = 50\nSmallObjectCullDistance = 30\n");
        host.Frames(1);
        Camera cam = Camera.main;
        int layer = LayerMask.NameToLayer("Default_small");

        Assert.Equal(64, QualitySettings.particleRaycastBudget);
        Assert.Equal(50f, QualitySettings.shadowDistance);
        Assert.Equal(30f, cam.layerCullDistances[layer]);
        Assert.True(cam.layerCullSpherical);
        // The game applying its own quality settings again does not undo the 50 m shadow cap.
        GraphicsSettingsManager.ApplyQualitySettings();
        Assert.Equal(50f, QualitySettings.shadowDistance);

        Settings.MaxShadowDistance.Value = 0f;
        host.Frames(20);
        // A cap of 0 leaves the engine's 150 in place.
        Assert.Equal(150f, QualitySettings.shadowDistance);
        Settings.MaxShadowDistance.Value = 80f;
        host.Frames(20);
        Assert.Equal(80f, QualitySettings.shadowDistance);

        Settings.RenderingEnabled.Value = false;
        host.Frames(20);
        Assert.Equal(256, QualitySettings.particleRaycastBudget);
        Assert.Equal(150f, QualitySettings.shadowDistance);
        // When the section is off, the Default_small layer's cull distance goes back to 0, which
        // in Unity means the camera's far plane.
        Assert.Equal(0f, cam.layerCullDistances[layer]);
        Assert.False(cam.layerCullSpherical);
    }

    [Fact]
    public void LowEndGpuSettingsApplyAndGiveTheGamesValuesBackWhenOff()
    {
        using var host = new Host("[5 - Low-end GPU]\nEnabled = true\nTextureQualityReduction = 1\nLodBiasScale = 0.5\nShadowCascades = 1\nGrassDistanceScale = 0.5\nGrassDensityScale = 0.5\n");
        host.Frames(1);
        ReflectionUpdate reflections = ReflectionUpdate.instance;
        ClutterSystem grass = ClutterSystem.instance;

        Assert.Equal(10f, reflections.m_interval);
        Assert.Equal(5f, reflections.m_transitionDuration);
        Assert.Equal(64, reflections.m_probe1.resolution);
        Assert.Equal(ReflectionProbeTimeSlicingMode.IndividualFaces, reflections.m_probe2.timeSlicingMode);
        Assert.Equal(1, QualitySettings.globalTextureMipmapLimit);
        // The game's lodBias of 2 (restored below) times the 0.5 scale gives 1; likewise the grass
        // distance of 40 × 0.5 gives 20.
        Assert.Equal(1f, QualitySettings.lodBias);
        Assert.Equal(1, QualitySettings.shadowCascades);
        Assert.Equal(20f, grass.m_distance);
        Assert.Equal(200, grass.m_grassInstances);

        Settings.ReflectionInterval.Value = 4f;
        host.Frames(20);
        // A 4 s interval is shorter than the 5 s transition, and the test expects the transition
        // cut to 4.
        Assert.Equal(4f, reflections.m_transitionDuration);

        Settings.GpuEnabled.Value = false;
        host.Frames(20);
        Assert.Equal(3f, reflections.m_interval);
        Assert.Equal(5f, reflections.m_transitionDuration);
        Assert.Equal(128, reflections.m_probe1.resolution);
        Assert.Equal(ReflectionProbeTimeSlicingMode.AllFacesAtOnce, reflections.m_probe2.timeSlicingMode);
        Assert.Equal(0, QualitySettings.globalTextureMipmapLimit);
        Assert.Equal(2f, QualitySettings.lodBias);
        Assert.Equal(4, QualitySettings.shadowCascades);
        // Grass distance, amount scale and instance count all return to the game's own 40, 1 and
        // 1600.
        Assert.Equal(40f, grass.m_distance);
        Assert.Equal(1f, grass.m_amountScale);
        Assert.Equal(1600, grass.m_grassInstances);
    }
}
