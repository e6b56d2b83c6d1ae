// Stand-in for what the game's scenes would hold: the one place that creates the game's world objects (the
// game, its menu and settings window prefab, camera, update loops, the player, a few creatures, building
// pieces, terrain tiles, weather, lights, reflections, grass and smoke). Used by example/ and the tests alike.
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class GameWorld
{
    static readonly Material s_wood = new Material { name = "wood" };
    static readonly Mesh s_beam = new Mesh { name = "beam" };

    public static void Create()
    {
        var main = new GameObject("_GameMain", typeof(Game), typeof(ZNet), typeof(ZNetScene), typeof(ZoneSystem), typeof(MonoUpdaters), typeof(WearNTearUpdater));
        main.GetComponent<WearNTearUpdater>().m_ashlandsWearTexture = new Texture { name = "ashlands_wear" };
        CreateMenu();

        var camera = new GameObject("Main Camera", typeof(Camera), typeof(GameCamera));
        camera.transform.position = new Vector3(0f, 2f, -4f);
        new GameObject("Player", typeof(Rigidbody), typeof(Player), typeof(PlayerController));
        foreach (Vector3 p in new[] { new Vector3(10f, 0f, 10f), new Vector3(30f, 0f, -20f), new Vector3(120f, 0f, 80f) })
            AddCreature(p);

        // A small hut: a floor on the ground, walls on it, a roof on top.
        for (int x = 0; x < 2; x++)
            for (int z = 0; z < 2; z++)
                for (int y = 0; y < 3; y++)
                    AddPiece(new Vector3(10f + 2f * x, y, -10f - 2f * z));

        for (int x = -1; x <= 1; x++)
            for (int z = -1; z <= 1; z++)
                new GameObject("Terrain", typeof(Heightmap)).transform.position = new Vector3(64f * x, 0f, 64f * z);

        CreateWeather();
        foreach (Vector3 p in new[] { new Vector3(11f, 1.5f, -11f), new Vector3(40f, 1f, 0f), new Vector3(-60f, 1f, 30f) })
        {
            var torch = new GameObject("Torch", typeof(Light), typeof(LightLod));
            torch.transform.position = p;
        }

        var reflections = new GameObject("Reflections");
        var probe1 = new GameObject("Probe1", typeof(ReflectionProbe));
        var probe2 = new GameObject("Probe2", typeof(ReflectionProbe));
        probe1.transform.SetParent(reflections.transform, false);
        probe2.transform.SetParent(reflections.transform, false);
        ReflectionUpdate update = reflections.AddComponent<ReflectionUpdate>();
        update.m_probe1 = probe1.GetComponent<ReflectionProbe>();
        update.m_probe2 = probe2.GetComponent<ReflectionProbe>();

        new GameObject("Clutter", typeof(ClutterSystem));
        new GameObject("Smoke", typeof(Smoke)).transform.position = new Vector3(11f, 3f, -11f);
    }

    public static Character AddCreature(Vector3 position)
    {
        var creature = new GameObject("Creature", typeof(Rigidbody), typeof(Character));
        creature.transform.position = position;
        return creature.GetComponent<Character>();
    }

    /// <summary>The model, with its renderer and collider, is in place before the piece wakes.</summary>
    public static WearNTear AddPiece(Vector3 position)
    {
        var piece = new GameObject("Piece", typeof(LODGroup));
        piece.transform.position = position;
        var model = new GameObject("Model", typeof(MeshRenderer), typeof(MeshFilter), typeof(BoxCollider));
        model.transform.SetParent(piece.transform, false);
        model.GetComponent<MeshRenderer>().sharedMaterial = s_wood;
        model.GetComponent<MeshFilter>().sharedMesh = s_beam;
        return piece.AddComponent<WearNTear>();
    }

    static void CreateWeather()
    {
        EnvMan env = new GameObject("EnvMan", typeof(EnvMan)).GetComponent<EnvMan>();
        env.m_environments.Add(new EnvSetup { m_name = "Rain", m_psystems = new[] { Weather(env, "Rain", 500f, 4000, true, true, false) } });
        env.m_environments.Add(new EnvSetup { m_name = "Clear", m_psystems = new GameObject[0] });
        env.m_environments.Add(new EnvSetup { m_name = "Snow", m_psystems = new[] { Weather(env, "Snow", 300f, 3000, true, false, true) } });
    }

    static GameObject Weather(EnvMan env, string name, float rate, int maxParticles, bool collision, bool lights, bool trails)
    {
        var go = new GameObject(name, typeof(ParticleSystem));
        go.transform.SetParent(env.transform, false);
        go.SetActive(false);
        ParticleSystem ps = go.GetComponent<ParticleSystem>();
        ParticleSystem.EmissionModule emission = ps.emission;
        emission.rateOverTimeMultiplier = rate;
        emission.rateOverDistanceMultiplier = rate / 10f;
        ParticleSystem.MainModule main = ps.main;
        main.maxParticles = maxParticles;
        ParticleSystem.SwitchModule c = ps.collision, l = ps.lights, t = ps.trails;
        c.enabled = collision;
        l.enabled = lights;
        t.enabled = trails;
        return go;
    }

    static void CreateMenu()
    {
        RectTransform gui = Ui("GUI", null, Vector2.zero, Vector2.zero, typeof(Canvas));
        Menu menu = gui.gameObject.AddComponent<Menu>();
        RectTransform root = Ui("Menu", gui, Vector2.zero, new Vector2(400f, 500f), typeof(Image));
        menu.m_root = root.gameObject;
        menu.m_continueButton = Button("Continue", root, new Vector2(0f, 100f), "$menu_continue");
        menu.m_settingsButton = Button("Settings", root, new Vector2(0f, 30f), "$menu_settings");
        menu.lastSaveText = Label(Ui("LastSave", root, new Vector2(0f, -150f), new Vector2(400f, 40f)), "$menu_lastsave");
        root.gameObject.SetActive(false);
        menu.m_settingsPrefab = SettingsPrefab();
    }

    /// <summary>The game's settings window, as its asset would hold it: kept inactive, as a prefab.</summary>
    static GameObject SettingsPrefab()
    {
        RectTransform root = Ui("Settings", null, Vector2.zero, new Vector2(1200f, 900f), typeof(Image));
        root.gameObject.SetActive(false);
        Label(Ui("Title", root, new Vector2(0f, 410f), new Vector2(600f, 50f)), "$settings_title");
        RectTransform tabs = Ui("Tabs", root, new Vector2(0f, 350f), new Vector2(1100f, 50f));
        for (int i = 0; i < 5; i++) Button("Tab" + i, tabs, new Vector2(-440f + 220f * i, 0f), "$settings_tab" + i);

        RectTransform toggle = Ui("Toggle", root, new Vector2(-300f, 200f), new Vector2(32f, 32f), typeof(Image), typeof(Toggle));
        Ui("Checkmark", toggle, Vector2.zero, new Vector2(24f, 24f), typeof(Image));
        Label(Ui("Label", toggle, new Vector2(136f, 0f), new Vector2(240f, 32f)), "$settings_vsync");

        RectTransform slider = Ui("Slider", root, new Vector2(100f, 100f), new Vector2(300f, 28f), typeof(Slider));
        Slider s = slider.GetComponent<Slider>();
        s.targetGraphic = Ui("Background", slider, Vector2.zero, new Vector2(300f, 28f), typeof(Image)).GetComponent<Image>();
        s.fillRect = Ui("Fill", Ui("Fill Area", slider, Vector2.zero, new Vector2(280f, 28f)), Vector2.zero, new Vector2(280f, 28f), typeof(Image));
        s.handleRect = Ui("Handle", Ui("Handle Slide Area", slider, Vector2.zero, new Vector2(280f, 28f)), Vector2.zero, new Vector2(20f, 28f), typeof(Image));

        RectTransform bar = Ui("Scrollbar", root, new Vector2(560f, -20f), new Vector2(18f, 500f), typeof(Image), typeof(Scrollbar));
        Scrollbar sb = bar.GetComponent<Scrollbar>();
        sb.direction = Scrollbar.Direction.BottomToTop;
        sb.handleRect = Ui("Handle", Ui("Sliding Area", bar, Vector2.zero, new Vector2(18f, 500f)), Vector2.zero, new Vector2(18f, 60f), typeof(Image));

        Button("Back", root, new Vector2(-150f, -400f), "$menu_back");
        Button("Ok", root, new Vector2(150f, -400f), "$menu_ok");
        return root.gameObject;
    }

    static RectTransform Ui(string name, Transform parent, Vector2 position, Vector2 size, params Type[] components)
    {
        var go = new GameObject(name, typeof(RectTransform)) { layer = 5 };
        var rt = (RectTransform)go.transform;
        rt.SetParent(parent, false);
        rt.anchoredPosition = position;
        rt.sizeDelta = size;
        foreach (Type t in components) go.AddComponent(t);
        return rt;
    }

    static Button Button(string name, Transform parent, Vector2 position, string label)
    {
        RectTransform rt = Ui(name, parent, position, new Vector2(200f, 50f), typeof(Image), typeof(Button));
        Label(rt, label);
        return rt.GetComponent<Button>();
    }

    static TMP_Text Label(Transform parent, string text)
    {
        RectTransform rt = Ui("Text", parent, Vector2.zero, Vector2.zero, typeof(TextMeshProUGUI));
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        var t = rt.GetComponent<TMP_Text>();
        t.text = text;
        t.fontSize = 24f;
        t.color = new Color(0.93f, 0.86f, 0.72f);
        return t;
    }
}
