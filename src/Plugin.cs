using System;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using LeanHeim.Patches;

namespace LeanHeim
{
    /// <summary>
    /// The Guid also serves as the Harmony id, so UnpatchSelf in OnDestroy removes only the patches
    /// created under this id.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "leanheim.performance";
        public const string Name = "LeanHeim";
        public const string Version = "0.8.2";

        /// <summary>
        /// Set in Awake before anything else runs, so the patch classes can log from their first
        /// use.
        /// </summary>
        internal static ManualLogSource Log;
        internal static Plugin Instance;
        Harmony _harmony;

        void Awake()
        {
            Log = Logger;
            Instance = this;
            // Settings are bound before the headless check, so the config file gets every entry
            // even on a server where nothing else is installed.
            Settings.Bind(Config);

            // A Null device type means no graphics device exists, so the rendering, weather and
            // light patches would have nothing to act on.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                // Headless Dedicated server: nothing is rendered, so skip patches that would only cost.
                Log.LogInfo("Headless (no graphics device) - LeanHeim does nothing here.");
                // Returning here leaves _harmony null, and Update and OnDestroy both use that as
                // the signal that nothing was installed.
                return;
            }

            _harmony = new Harmony(Guid);
            // Profiler patches are installed only at startup. Turning the option on later does
            // nothing until a restart, which is why Update also checks ProfilerPatches.Installed.
            if (Settings.ProfilerEnabled.Value) ProfilerPatches.Install(_harmony);
            Patch(typeof(CharacterPatches)); // logic: enemy/NPC per-tick cost
            Patch(typeof(WearNTearPatches)); // logic: building snow/support cost
            Patch(typeof(MemoryPatches));    // logic: unload/cleanup timing (black screen, teleport, respawn)
            Patch(typeof(WorldStreamPatches)); // logic: terrain rebuild pacing across frames
            Patch(typeof(WeatherPatches));  // graphics: weather particle knobs
            Patch(typeof(LightPatches));    // graphics: distant torch/fire lights and shadows
            Patch(typeof(RenderingPatches)); // graphics: particle raycast budget, shadow distance, small-object cull
            // The graphics modules are patched even when their Enabled option is off, so switching
            // one on in the settings window can apply without a restart.
            Patch(typeof(GpuPatches));      // graphics: low-end GPU settings (after the game applies its own)
            SettingsMenu.Install(_harmony);
            LiveApply.Init(Config);
            // This is applied once at startup. Whether it has any effect depends on the Engine
            // options read at that moment.
            EnginePatches.ApplyCollisionCallbacks();  // reuse one Collision object per physics callback
            MemoryPatches.ApplyGc();                  // incremental GC slice, once at startup (optional)
            WorldStreamPatches.Init();                // terrain rebuild pacer
            GarbageWatch.Init();                      // log every garbage collection
            Log.LogInfo($"Settings window: {Settings.MenuKey.Value}. Graphics modules: weather {OnOff(Settings.WeatherEnabled)}, lights {OnOff(Settings.LightsEnabled)}, rendering {OnOff(Settings.RenderingEnabled)}, low-end GPU {OnOff(Settings.GpuEnabled)}");
            Log.LogInfo("Logic features: terrain pacing " + OnOff(Settings.TerrainPacing) + ", GC log " + OnOff(Settings.LogGarbageCollections));
        }

        static string OnOff(BepInEx.Configuration.ConfigEntry<bool> e) => e.Value ? "on" : "off";

        /// <summary>
        /// This patches only the Harmony-annotated methods of the given class and logs one line per
        /// module, so a module that throws stops Awake before the later modules are installed.
        /// </summary>
        void Patch(Type patchClass)
        {
            _harmony.CreateClassProcessor(patchClass).Patch();
            Log.LogInfo($"Installed module {patchClass.Name}");
        }

        /// <summary>
        /// Runs once per rendered frame. The settings window, live apply and deferred cleanup all
        /// depend on this tick instead of running their own loops.
        /// </summary>
        void Update()
        {
            // On a headless server the menu key, live apply and periodic logs are all skipped.
            if (_harmony == null) return;                      // headless: nothing patched, nothing to update.
            if (Settings.MenuKey.Value.IsDown())
                SettingsMenu.Toggle();
            // Runs after the toggle, so a change made in a window opened this frame is pushed in
            // the same frame.
            LiveApply.Tick();                                  // push changed settings to the graphics code
            NativeMenu.Tick();                                 // game's own options tabs
            MemoryPatches.Tick();                              // run a deferred asset cleanup if due
            if (ProfilerPatches.Installed && Settings.ProfilerEnabled.Value)
                ProfilerPatches.Tick();                        // profiler window rollover/report (only if its patches installed)
            GarbageWatch.Tick();                               // log any garbage collection since last frame
            FeatureLog.Tick();                                 // periodic one-line per-feature summary (Terrain, Garbage)
        }
        /// <summary>
        /// The null check covers the headless case, where no Harmony instance was ever created.
        /// </summary>
        void OnDestroy() => _harmony?.UnpatchSelf();
    }
}
