// Stand-in for the game's own classes that the plug-in names: the game, its menu, the player and the creatures,
// the camera, input, the update loops and the network singletons. Plain, written from how the plug-in calls
// them, with the game's loops that the patches act on. Not the game's code. A singleton that is destroyed
// compares equal to null, so none is cleared.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Game : MonoBehaviour
{
    public static Game instance;
    static bool s_paused;

    public DateTime m_lastCollectResources = DateTime.Now;
    float m_nextPeriodicCollect = 3600f;
    bool m_respawning;

    void Awake() => instance = this;
    void Start() => GraphicsSettingsManager.ApplyQualitySettings();

    void Update()
    {
        if (Time.time >= m_nextPeriodicCollect)
        {
            m_nextPeriodicCollect += 3600f;
            CollectResourcesCheckPeriodic();
        }
        // The player appears at the spawn point; then the 20-minute rule runs.
        if (m_respawning && Player.m_localPlayer != null)
        {
            m_respawning = false;
            Player.m_localPlayer.transform.position = Vector3.zero;
            CollectResources(false);
        }
    }

    public static void Pause()
    {
        s_paused = true;
        Time.timeScale = 0f;
    }

    public static void Unpause()
    {
        s_paused = false;
        Time.timeScale = 1f;
    }

    public static bool IsPaused() => s_paused;

    /// <summary>Called once an hour of game time.</summary>
    public void CollectResourcesCheckPeriodic() => CollectResources(true);

    /// <summary>Unless forced, at most one cleanup in 20 minutes.</summary>
    public void CollectResources(bool force)
    {
        if (!force && DateTime.Now - m_lastCollectResources < TimeSpan.FromMinutes(20)) return;
        Resources.UnloadUnusedAssets();
        m_lastCollectResources = DateTime.Now;
    }

    /// <summary>The screen goes black and the player respawns in the next frame.</summary>
    public void _RequestRespawn() => m_respawning = true;
}

/// <summary>The game's own menu; Escape shows it and hides it again.</summary>
public class Menu : MonoBehaviour
{
    public static Menu instance;

    public GameObject m_root;
    public Button m_settingsButton;
    public Button m_continueButton;
    public TMP_Text lastSaveText;
    public GameObject m_settingsPrefab;

    void Awake() => instance = this;

    void Update()
    {
        if (!Input.GetKeyDown(KeyCode.Escape)) return;
        if (m_root.activeSelf) m_root.SetActive(false);
        else Show();
    }

    public static bool IsVisible() => instance != null && instance.m_root.activeSelf;

    public void Show() => m_root.SetActive(true);
}

/// <summary>
/// Creatures and the player. Each physics step runs the visual updates, which leave their trace: how often they
/// ran and the time the tilt was given.
/// </summary>
public class Character : MonoBehaviour
{
    static readonly List<Character> s_characters = new List<Character>();

    public Rigidbody m_body;
    public int m_groundTiltUpdates, m_effectUpdates;
    public float m_lastGroundTiltDt;

    public static List<Character> GetAllCharacters() => s_characters;

    protected virtual void Awake()
    {
        m_body = GetComponent<Rigidbody>();
        s_characters.Add(this);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    public void CustomFixedUpdate(float dt)
    {
        UpdateGroundTilt(dt);
        UpdateContinousEffects();
    }

    public void UpdateGroundTilt(float dt)
    {
        m_groundTiltUpdates++;
        m_lastGroundTiltDt = dt;
    }

    public void UpdateContinousEffects() => m_effectUpdates++;
}

public class Player : Character
{
    public static Player m_localPlayer;

    public bool m_teleporting, m_distantTeleport;
    public float m_teleportTimer;
    public Vector3 m_teleportTargetPos;
    public Quaternion m_teleportTargetRot;

    protected override void Awake()
    {
        base.Awake();
        m_localPlayer = this;
    }

    void FixedUpdate() => UpdateTeleport(Time.fixedDeltaTime);

    public bool TakeInput() => !Menu.IsVisible();
    public bool IsTeleporting() => m_teleporting;

    public void TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        m_teleporting = true;
        m_distantTeleport = distantTeleport;
        m_teleportTimer = 0f;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
    }

    /// <summary>A distant teleport waits 8 seconds behind the loading screen; each waits for its area.</summary>
    void UpdateTeleport(float dt)
    {
        if (!m_teleporting) return;
        if ((!m_distantTeleport || m_teleportTimer > 8f) && ZNetScene.instance.IsAreaReady(m_teleportTargetPos))
        {
            transform.position = m_teleportTargetPos;
            transform.rotation = m_teleportTargetRot;
            m_teleporting = false;
        }
        m_teleportTimer += dt;
    }
}

public class PlayerController : MonoBehaviour
{
    public bool TakeInput() => Player.m_localPlayer != null && !Menu.IsVisible();
}

public static class ZInput
{
    public static Vector2 GetMouseDelta() => Input.mousePositionDelta;
    public static float GetMouseScrollWheel() => Input.mouseScrollDelta.y;
}

/// <summary>Follows the player and keeps the cursor locked in play.</summary>
public class GameCamera : MonoBehaviour
{
    Camera m_camera;

    void Awake() => m_camera = GetComponent<Camera>();

    void LateUpdate()
    {
        UpdateMouseCapture();
        if (Player.m_localPlayer != null) m_camera.transform.position = Player.m_localPlayer.transform.position + new Vector3(0f, 2f, -4f);
    }

    void UpdateMouseCapture()
    {
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
    }
}

public static class Utils
{
    public static Camera GetMainCamera() => Camera.main;
}

/// <summary>The game's update loops: the creatures in the physics step, the terrain in the late update.</summary>
public class MonoUpdaters : MonoBehaviour
{
    void FixedUpdate() => MonoUpdatersExtra.CustomFixedUpdate(Character.GetAllCharacters(), "MonoUpdaters.FixedUpdate.Character", Time.fixedDeltaTime);
    void LateUpdate() => MonoUpdatersExtra.CustomLateUpdate(Heightmap.s_heightmaps, "MonoUpdaters.LateUpdate.Heightmap", Time.deltaTime);
}

/// <summary>Not generic, so Harmony can patch them; profileScope names the loop.</summary>
public static class MonoUpdatersExtra
{
    public static void CustomFixedUpdate(List<Character> characters, string profileScope, float deltaTime)
    {
        foreach (Character c in characters) c.CustomFixedUpdate(deltaTime);
    }

    public static void CustomLateUpdate(List<Heightmap> heightmaps, string profileScope, float deltaTime)
    {
        foreach (Heightmap h in heightmaps) h.CustomLateUpdate(deltaTime);
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    void Awake() => instance = this;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    void Awake() => instance = this;

    /// <summary>Every area of the stand-in's world is loaded from the start.</summary>
    public bool IsAreaReady(Vector3 point) => true;
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    void Awake() => instance = this;
}
