// Stand-in for the game's world classes that the plug-in names: building pieces and their updater, the world
// data (ZDO), terrain tiles, weather, light LOD, graphics settings, reflections, grass and smoke. Plain, written
// from how the plug-in calls them, with the game's loops that the patches act on. Not the game's code.
using System.Collections.Generic;
using UnityEngine;

/// <summary>One object's world data, sent to the other players whenever its revision moves.</summary>
public class ZDO
{
    readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();

    public uint DataRevision { get; private set; }

    public float GetFloat(int hash, float defaultValue) => m_floats.TryGetValue(hash, out float v) ? v : defaultValue;

    public void Set(int hash, float value)
    {
        if (m_floats.TryGetValue(hash, out float old) && old == value) return;
        m_floats[hash] = value;
        DataRevision++;
    }
}

public static class ZDOVars
{
    public static readonly int s_snow = "snow".GetHashCode();
}

/// <summary>
/// A building piece. Snow grows on it, it takes support from the pieces it touches, and its cover is checked;
/// each leaves its trace (m_snowBuildup, m_support, m_coverUpdates).
/// </summary>
public class WearNTear : MonoBehaviour
{
    const float SnowRate = 0.5f;
    const float SupportLoss = 10f;
    static readonly List<WearNTear> s_allInstances = new List<WearNTear>();
    static readonly int s_ashlandsTime = Shader.PropertyToID("_AshlandsTime");

    public ZDO m_zdo;
    public List<Renderer> m_renderers;
    public float m_snowBuildup, m_support;
    public int m_coverUpdates;
    readonly MaterialPropertyBlock m_propertyBlock = new MaterialPropertyBlock();

    public static List<WearNTear> GetAllInstances() => s_allInstances;

    void Awake()
    {
        m_zdo = new ZDO();
        m_renderers = new List<Renderer>(GetComponentsInChildren<Renderer>(true));
        s_allInstances.Add(this);
    }

    void OnDestroy() => s_allInstances.Remove(this);

    /// <summary>Snow grows by the frame's time; every player shows what the world data holds.</summary>
    public void UpdateWear()
    {
        float snow = Mathf.Min(m_snowBuildup + Time.deltaTime * SnowRate, 1f);
        m_zdo.Set(ZDOVars.s_snow, snow);
        m_snowBuildup = m_zdo.GetFloat(ZDOVars.s_snow, 0f);
    }

    /// <summary>A piece on the ground holds fully; any other takes the best support it touches, less a loss.</summary>
    public void UpdateSupport()
    {
        if (transform.position.y < 0.5f)
        {
            m_support = 100f;
            return;
        }
        float best = 0f;
        foreach (Collider c in Physics.OverlapSphere(transform.position, 1.5f))
        {
            WearNTear other = c.GetComponentInParent<WearNTear>();
            if (other != null && other != this) best = Mathf.Max(best, other.m_support);
        }
        m_support = Mathf.Max(best - SupportLoss, 0f);
    }

    public void UpdateCover(float dt) => m_coverUpdates++;

    public void UpdateAshlandsMaterialValues(float time)
    {
        m_propertyBlock.SetFloat(s_ashlandsTime, time);
        foreach (Renderer r in m_renderers) r.SetPropertyBlock(m_propertyBlock);
    }
}

/// <summary>
/// Runs wear and support on every piece about once a second, and the cover pass once a second: a pass is due
/// while m_sleepUntilNext equals m_sleepUntil.
/// </summary>
public class WearNTearUpdater : MonoBehaviour
{
    static readonly int s_ashlandsWearTexture = Shader.PropertyToID("_AshlandsWearTexture");

    public Texture m_ashlandsWearTexture;
    float m_sleepUntil, m_sleepUntilNext, m_nextWear;

    void Update()
    {
        float time = Time.time;
        if (time >= m_nextWear)
        {
            m_nextWear += 1f;
            foreach (WearNTear w in WearNTear.GetAllInstances())
            {
                w.UpdateWear();
                w.UpdateSupport();
            }
        }
        if (time >= m_sleepUntilNext) m_sleepUntil = m_sleepUntilNext;
        UpdateWearNTear(Time.deltaTime, time);
    }

    public void UpdateWearNTear(float deltaTime, float time)
    {
        if (m_sleepUntilNext != m_sleepUntil) return;
        m_sleepUntilNext = time + 1f;
        Shader.SetGlobalTexture(s_ashlandsWearTexture, m_ashlandsWearTexture);
        foreach (WearNTear w in WearNTear.GetAllInstances())
        {
            if (w.enabled) w.UpdateCover(deltaTime);
            w.UpdateAshlandsMaterialValues(time);
        }
    }
}

/// <summary>A square terrain tile; a tile flagged for a full rebuild recomputes its heights in the late update.</summary>
public class Heightmap : MonoBehaviour
{
    public enum Control { None, UpdateAllAndCollider }

    internal static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();

    public int m_width = 64;
    public float m_scale = 1f;
    public Control m_doLateUpdate = Control.UpdateAllAndCollider;
    float[] m_heights;

    void Awake() => s_heightmaps.Add(this);
    void OnDestroy() => s_heightmaps.Remove(this);

    public void CustomLateUpdate(float deltaTime)
    {
        if (m_doLateUpdate == Control.None) return;
        m_doLateUpdate = Control.None;
        Regenerate();
    }

    void Regenerate()
    {
        int n = m_width + 1;
        m_heights ??= new float[n * n];
        Vector3 p = transform.position;
        for (int z = 0; z < n; z++)
            for (int x = 0; x < n; x++)
                m_heights[z * n + x] = Mathf.Sin((p.x + x * m_scale) * 0.05f) * Mathf.Cos((p.z + z * m_scale) * 0.05f) * 8f;
    }
}

public class EnvSetup
{
    public string m_name;
    public GameObject[] m_psystems;
}

/// <summary>The weather: every EnvironmentSeconds the next environment's particle systems are switched on.</summary>
public class EnvMan : MonoBehaviour
{
    const float EnvironmentSeconds = 60f;
    public static EnvMan instance;

    public List<EnvSetup> m_environments = new List<EnvSetup>();
    EnvSetup m_currentEnv;

    void Awake() => instance = this;

    void Update()
    {
        EnvSetup env = m_environments[(int)(Time.time / EnvironmentSeconds) % m_environments.Count];
        if (env == m_currentEnv) return;
        if (m_currentEnv != null) SetParticleArrayEnabled(m_currentEnv.m_psystems, false);
        SetParticleArrayEnabled(env.m_psystems, true);
        m_currentEnv = env;
    }

    public EnvSetup GetCurrentEnvironment() => m_currentEnv;

    public void SetParticleArrayEnabled(GameObject[] psystems, bool enabled)
    {
        foreach (GameObject go in psystems) go.SetActive(enabled);
    }
}

/// <summary>Switches its light off, or its shadows, beyond their distances from the camera.</summary>
public class LightLod : MonoBehaviour
{
    public bool m_lightLod = true, m_shadowLod = true;
    public float m_lightDistance = 40f, m_shadowDistance = 20f;
    Light m_light;

    public void Awake() => m_light = GetComponent<Light>();

    void Update() => UpdateLights();

    void UpdateLights()
    {
        Camera cam = Utils.GetMainCamera();
        if (cam == null) return;
        float d = Vector3.Distance(cam.transform.position, transform.position);
        if (m_lightLod) m_light.enabled = d < m_lightDistance;
        if (m_shadowLod) m_light.shadows = d < m_shadowDistance ? LightShadows.Soft : LightShadows.None;
    }
}

public static class GraphicsSettingsManager
{
    /// <summary>The game's graphics preset, written into the engine's quality settings.</summary>
    public static void ApplyQualitySettings()
    {
        QualitySettings.shadowDistance = 150f;
        QualitySettings.lodBias = 2f;
        QualitySettings.shadowCascades = 4;
        QualitySettings.globalTextureMipmapLimit = 0;
    }
}

/// <summary>Renders one of its two probes every m_interval seconds, in turn.</summary>
public class ReflectionUpdate : MonoBehaviour
{
    public static ReflectionUpdate instance;

    public float m_interval = 3f, m_transitionDuration = 5f;
    public ReflectionProbe m_probe1, m_probe2;
    float m_timer;
    bool m_second;

    void Awake() => instance = this;

    public void Start() => m_probe1.RenderProbe();

    void Update()
    {
        m_timer += Time.deltaTime;
        if (m_timer < m_interval) return;
        m_timer = 0f;
        m_second = !m_second;
        (m_second ? m_probe2 : m_probe1).RenderProbe();
    }
}

/// <summary>Generates the grass around the camera once, and again after ClearAll; m_grassInstances is its trace.</summary>
public class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance;

    public float m_distance = 40f, m_amountScale = 1f;
    public int m_grassInstances;
    bool m_generated;

    public void Awake() => instance = this;

    void LateUpdate()
    {
        if (m_generated) return;
        m_generated = true;
        m_grassInstances = Mathf.RoundToInt(m_distance * m_distance * m_amountScale);
    }

    public void ClearAll()
    {
        m_grassInstances = 0;
        m_generated = false;
    }
}

public class Smoke : MonoBehaviour
{
    static readonly List<Smoke> s_smoke = new List<Smoke>();

    void Awake() => s_smoke.Add(this);
    void OnDestroy() => s_smoke.Remove(this);

    public static int GetTotalSmoke() => s_smoke.Count;
}
