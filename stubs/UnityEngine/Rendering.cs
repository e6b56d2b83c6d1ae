// Stand-in for the Unity engine's rendering, physics, resources and profiling parts (Camera, Light, renderers,
// particle systems, reflection probes, QualitySettings, Physics, Resources, GarbageCollector, frame timings and
// profiler recorders). Plain: there is no renderer or physics engine behind them; values are fields, and the
// profiling parts give nothing.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        float[] m_layerCullDistances = new float[32];

        /// <summary>The first camera that woke.</summary>
        public static Camera main { get; private set; }

        public bool layerCullSpherical;

        /// <summary>A copy; the distances apply when assigned, as the engine's do.</summary>
        public float[] layerCullDistances
        {
            get => (float[])m_layerCullDistances.Clone();
            set => m_layerCullDistances = (float[])value.Clone();
        }

        void Awake()
        {
            if (main == null) main = this;
        }
    }

    public enum LightShadows { None, Hard, Soft }

    public sealed class Light : Behaviour
    {
        public LightShadows shadows = LightShadows.Soft;
    }

    /// <summary>The project's layers: the engine's own and the game's.</summary>
    public static class LayerMask
    {
        static readonly string[] s_names = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null, null, null, null, null, null, "Default_small" };

        public static int NameToLayer(string layerName) => System.Array.IndexOf(s_names, layerName);
    }

    public static class QualitySettings
    {
        public static int particleRaycastBudget = 256;
        public static float shadowDistance = 150f;
        public static int shadowCascades = 4;
        public static float lodBias = 1f;
        public static int globalTextureMipmapLimit;
        public static int vSyncCount = 1;
    }

    public class Texture : Object { }

    public sealed class Material : Object
    {
        public bool enableInstancing;
    }

    public sealed class Mesh : Object { }

    public sealed class Sprite : Object { }

    public static class Shader
    {
        static readonly Dictionary<int, Texture> s_globalTextures = new Dictionary<int, Texture>();

        public static int PropertyToID(string name) => name.GetHashCode();
        public static void SetGlobalTexture(int nameID, Texture value) => s_globalTextures[nameID] = value;
    }

    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();

        public void SetFloat(int nameID, float value) => m_floats[nameID] = value;
    }

    public class Renderer : Component
    {
        MaterialPropertyBlock m_block;

        public bool enabled = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public Material sharedMaterial;

        /// <summary>No camera draws here, so a renderer that is on counts as seen.</summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;

        public bool HasPropertyBlock() => m_block != null;
        public void SetPropertyBlock(MaterialPropertyBlock block) => m_block = block;
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public sealed class LODGroup : Component { }

    public sealed class ReflectionProbe : Behaviour
    {
        public int resolution = 128;
        public ReflectionProbeTimeSlicingMode timeSlicingMode = ReflectionProbeTimeSlicingMode.AllFacesAtOnce;

        /// <summary>Nothing is drawn here; the id of the render is returned as the engine does.</summary>
        public int RenderProbe() => GetInstanceID();
    }

    /// <summary>Its modules write through to the system, as the engine's do.</summary>
    public sealed class ParticleSystem : Component
    {
        float m_rateOverTime, m_rateOverDistance;
        int m_maxParticles = 1000;
        readonly bool[] m_switches = new bool[3];

        public EmissionModule emission => new EmissionModule(this);
        public MainModule main => new MainModule(this);
        public SwitchModule collision => new SwitchModule(m_switches, 0);
        public SwitchModule lights => new SwitchModule(m_switches, 1);
        public SwitchModule trails => new SwitchModule(m_switches, 2);

        public struct EmissionModule
        {
            readonly ParticleSystem m_ps;
            internal EmissionModule(ParticleSystem ps) => m_ps = ps;
            public float rateOverTimeMultiplier { get => m_ps.m_rateOverTime; set => m_ps.m_rateOverTime = value; }
            public float rateOverDistanceMultiplier { get => m_ps.m_rateOverDistance; set => m_ps.m_rateOverDistance = value; }
        }

        public struct MainModule
        {
            readonly ParticleSystem m_ps;
            internal MainModule(ParticleSystem ps) => m_ps = ps;
            public int maxParticles { get => m_ps.m_maxParticles; set => m_ps.m_maxParticles = value; }
        }

        /// <summary>The collision, lights and trails modules: each only switched on or off here.</summary>
        public struct SwitchModule
        {
            readonly bool[] m_switches;
            readonly int m_index;
            internal SwitchModule(bool[] switches, int index) => (m_switches, m_index) = (switches, index);
            public bool enabled { get => m_switches[m_index]; set => m_switches[m_index] = value; }
        }
    }

    public sealed class Rigidbody : Component
    {
        public Vector3 linearVelocity;
    }

    public class Collider : Component
    {
        internal static readonly List<Collider> s_colliders = new List<Collider>();

        void Awake() => s_colliders.Add(this);
        void OnDestroy() => s_colliders.Remove(this);
    }

    public sealed class BoxCollider : Collider { }

    public static class Physics
    {
        public static bool reuseCollisionCallbacks;

        /// <summary>The colliders whose object stands within the radius; there are no shapes here.</summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius)
        {
            var hits = new List<Collider>();
            foreach (Collider c in Collider.s_colliders)
                if (c.gameObject.activeInHierarchy && (c.transform.position - position).sqrMagnitude <= radius * radius)
                    hits.Add(c);
            return hits.ToArray();
        }
    }

    /// <summary>Done a few frames after it was started.</summary>
    public class AsyncOperation
    {
        readonly int m_doneFrame = Time.frameCount + 3;

        public bool isDone => Time.frameCount >= m_doneFrame;
    }

    public static class Resources
    {
        public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation();
    }

    public struct FrameTiming
    {
        public double cpuMainThreadFrameTime, cpuRenderThreadFrameTime, gpuFrameTime;
    }

    /// <summary>No graphics driver reports timings here.</summary>
    public static class FrameTimingManager
    {
        public static void CaptureFrameTimings() { }
        public static uint GetLatestTimings(uint numFrames, FrameTiming[] timings) => 0;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }

    public enum ReflectionProbeTimeSlicingMode { AllFacesAtOnce, IndividualFaces, NoTimeSlicing }
}

namespace UnityEngine.Scripting
{
    public static class GarbageCollector
    {
        public enum Mode { Disabled, Enabled, Manual }

        public static Mode GCMode = Mode.Enabled;
        public static bool isIncremental = true;
        public static ulong incrementalTimeSliceNanoseconds = 3000000;
    }
}

namespace Unity.Profiling
{
    public readonly struct ProfilerCategory
    {
        readonly string m_name;
        ProfilerCategory(string name) => m_name = name;

        public static ProfilerCategory Internal => new ProfilerCategory("Internal");
        public static ProfilerCategory Render => new ProfilerCategory("Render");
        public static ProfilerCategory Physics => new ProfilerCategory("Physics");
        public static ProfilerCategory Animation => new ProfilerCategory("Animation");
        public static ProfilerCategory Scripts => new ProfilerCategory("Scripts");
    }

    /// <summary>There is no profiler here: a recorder never becomes valid.</summary>
    public struct ProfilerRecorder
    {
        public bool Valid => false;
        public long LastValue => 0;

        public static ProfilerRecorder StartNew(ProfilerCategory category, string statName) => default;
    }
}
