/*
 * Declares every LeanHeim config entry and, for most of them, a matching Option record that
 * carries the settings window's extra metadata. Bind registers all entries with the BepInEx
 * ConfigFile. It routes almost every one through the helper B, which binds the entry, picks a
 * slider step and appends an Option to the shared Options list. Plugin.Awake calls Bind before any
 * patch module or menu runs, so the static entry fields are null until then. The order of the B
 * calls is the order of the Options list, and each call to Bind appends a fresh set of Options.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace LeanHeim
{
    /// <summary>One adjustable option, for the settings window.</summary>
    sealed class Option
    {
        /// <summary>The config entry bound to this option.</summary>
        public ConfigEntryBase Entry;

        /// <summary>Which screen the option belongs to in the menu.</summary>
        public Category Category;

        /// <summary>True if changing it needs a restart to take effect.</summary>
        public bool NeedsRestart;

        /// <summary>Unit label shown next to the value, or null for none.</summary>
        public string Unit;

        /// <summary>What the left end of the slider means (for example "off"), or null for plain limits.</summary>
        public string Zero;

        /// <summary>End-of-slider meanings for the left end.</summary>
        public string Low;

        /// <summary>End-of-slider meanings for the right end.</summary>
        public string High;

        /// <summary>Slider step, or 0 to compute it from the range.</summary>
        public float Step;

        /// <summary>Names for list-valued options (0, 1, 2, 3...), or null to show numbers.</summary>
        public string[] Names;
    }

    /// <summary>
    /// Static holder for the config entries. Each field is assigned once in Bind, and the groupings
    /// below mirror the config sections they are bound under.
    /// </summary>
    static class Settings
    {
        // Toggle
        public static ConfigEntry<KeyboardShortcut> MenuKey;
        /// <summary>
        /// Bound directly with c.Bind like MenuKey, so neither toggle entry gets an Option record.
        /// </summary>
        public static ConfigEntry<bool> MenuPausesGame;

        // Diagnostics
        public static ConfigEntry<bool> ProfilerEnabled;
        /// <summary>
        /// Seconds between profiler reports, limited to 5–120 with a default of 15. The computed
        /// slider step is 5 (115 / 30 ≈ 3.8, rounded to 5).
        /// </summary>
        public static ConfigEntry<float> ProfilerInterval;
        /// <summary>
        /// Frame-time threshold in milliseconds. 0 disables hitch logging; the range is 0–2000.
        /// </summary>
        public static ConfigEntry<float> HitchThresholdMs;
        /// <summary>
        /// Only has an effect together with ProfilerEnabled, per its description.
        /// </summary>
        public static ConfigEntry<bool> ProfilerTrackAllocations;

        // Diagnostics: periodic feature summary + garbage collection watch
        public static ConfigEntry<float> FeatureLogInterval;
        /// <summary>
        /// Independent of ProfilerEnabled: Plugin.Update ticks GarbageWatch whether or not the
        /// profiler is installed.
        /// </summary>
        public static ConfigEntry<bool> LogGarbageCollections;

        // Weather
        public static ConfigEntry<bool> WeatherEnabled;
        /// <summary>
        /// A multiplier stored as a fraction from 0.05 to 1.0, with "%" as its unit label. Its
        /// computed step is 0.05 (0.95 / 30 ≈ 0.032, so p = 0.01 and r ≈ 3.2, which rounds to 5).
        /// </summary>
        public static ConfigEntry<float> WeatherDensity;
        /// <summary>
        /// The weather switches below are bools, so B gives them no range and leaves their step at
        /// 0.
        /// </summary>
        public static ConfigEntry<bool> WeatherNoCollision;
        public static ConfigEntry<bool> WeatherNoLights;
        public static ConfigEntry<bool> WeatherNoTrails;

        // Lights
        public static ConfigEntry<bool> LightsEnabled;
        /// <summary>
        /// Fraction from 0.2 to 1.5, where 1.0 keeps the game's own light LOD distance.
        /// </summary>
        public static ConfigEntry<float> LightDistanceScale;
        /// <summary>
        /// Fraction from 0.1 to 1.5 applied to light shadow distance.
        /// </summary>
        public static ConfigEntry<float> ShadowDistanceScale;
        /// <summary>
        /// Master switch for the rendering tweaks; it sits under section "4 - Rendering" even
        /// though it is declared among the light fields.
        /// </summary>
        public static ConfigEntry<bool> RenderingEnabled;
        /// <summary>
        /// Raycasts per frame from 0 to 4096, where 0 leaves the engine value untouched. Its slider
        /// step is fixed at 32 by the caller.
        /// </summary>
        public static ConfigEntry<int> ParticleRaycastBudget;
        /// <summary>
        /// Metres from 0 to 300, where 0 leaves the game's shadow distance alone rather than
        /// capping it at zero.
        /// </summary>
        public static ConfigEntry<float> MaxShadowDistance;
        /// <summary>
        /// Metres from 0 to 300, where 0 switches the small-object culling off.
        /// </summary>
        public static ConfigEntry<float> SmallObjectDistance;

        // Low-end GPU (overrides settings the game applies at startup and FPS-based scaling)
        public static ConfigEntry<bool> GpuEnabled;
        /// <summary>
        /// Seconds from 3 to 60 with a default of 10. The computed step is 2 (57 / 30 = 1.9).
        /// </summary>
        public static ConfigEntry<float> ReflectionInterval;
        /// <summary>
        /// Restricted to the list 0, 16, 32, 64, 128, 256. 0 keeps the game's resolution, and a
        /// list range gets no computed step.
        /// </summary>
        public static ConfigEntry<int> ReflectionResolution;
        /// <summary>
        /// An index from 0 to 3 into the names Full, 1/2, 1/4, 1/8, so the menu shows a name
        /// instead of the number.
        /// </summary>
        public static ConfigEntry<int> TextureMipmapLimit;
        /// <summary>
        /// Fraction from 0.3 to 1.0; 1.0 keeps the game's LOD bias.
        /// </summary>
        public static ConfigEntry<float> LodBiasScale;
        /// <summary>
        /// Restricted to 0, 1, 2 or 4, where 0 keeps the game's cascade count.
        /// </summary>
        public static ConfigEntry<int> ShadowCascades;
        /// <summary>
        /// Fraction from 0.3 to 1.0 of the game's grass draw distance.
        /// </summary>
        public static ConfigEntry<float> GrassDistanceScale;
        /// <summary>
        /// Fraction from 0.2 to 1.0 of the game's grass density.
        /// </summary>
        public static ConfigEntry<float> GrassDensityScale;

        // Enemies / NPCs
        public static ConfigEntry<bool> CharactersEnabled;
        /// <summary>
        /// Bool switch within the Characters group; it is bound with no range and no unit.
        /// </summary>
        public static ConfigEntry<bool> VisualOncePerFrame;
        /// <summary>
        /// Metres from 0 to 300, where 0 means creatures never skip the tilt update.
        /// </summary>
        public static ConfigEntry<float> TiltMaxDistance;

        // Buildings (building pieces)
        public static ConfigEntry<bool> BuildingsEnabled;
        public static ConfigEntry<bool> SnowFixFps;
        /// <summary>
        /// FPS from 20 to 240, only relevant while SnowFixFps is on. The computed step is 10 (220 /
        /// 30 ≈ 7.3, rounded up to 10).
        /// </summary>
        public static ConfigEntry<float> SnowReferenceFps;
        public static ConfigEntry<bool> SnowQuantizeWrites;
        public static ConfigEntry<bool> SpreadCoverPass;
        /// <summary>
        /// Int range from 100 to 10000. B computes its step as 500 (9900 / 30 = 330, so p = 100 and
        /// r = 3.3, which rounds to 5).
        /// </summary>
        public static ConfigEntry<int> CoverPassPiecesPerFrame;
        /// <summary>
        /// Bool switch for remembering which building piece each collider belongs to.
        /// </summary>
        public static ConfigEntry<bool> CacheSupportLookups;

        // Memory
        public static ConfigEntry<bool> MemoryEnabled;
        /// <summary>
        /// Bool switch for running the cleanup during long-distance teleports.
        /// </summary>
        public static ConfigEntry<bool> CleanupOnTeleport;
        /// <summary>
        /// Bool switch for running the respawn cleanup while the screen is black.
        /// </summary>
        public static ConfigEntry<bool> CleanupOnRespawn;
        /// <summary>
        /// Bool switch for postponing the hourly cleanup.
        /// </summary>
        public static ConfigEntry<bool> DeferHourlyCleanup;
        /// <summary>
        /// Minutes from 1 to 120, the longest a postponed cleanup may wait. The computed step is 5
        /// (119 / 30 ≈ 4.0).
        /// </summary>
        public static ConfigEntry<float> DeferMaxMinutes;
        /// <summary>
        /// Milliseconds from 0 to 10, where 0 leaves the game's GC slice as is. The computed step
        /// is 0.5 (10 / 30 ≈ 0.33, so p = 0.1 and r ≈ 3.3, which rounds to 5).
        /// </summary>
        public static ConfigEntry<float> GcTimeSliceMs;
        /// <summary>
        /// Bool switch for a full garbage collection on the respawn loading screen.
        /// </summary>
        public static ConfigEntry<bool> GcOnLoadingScreen;

        // Engine (client-side physics callback reuse)
        public static ConfigEntry<bool> EngineEnabled;
        /// <summary>
        /// Bool switch, client-side, for reusing one Collision object per physics callback.
        /// </summary>
        public static ConfigEntry<bool> ReuseCollisionCallbacks;

        // Terrain: pace rebuilds of distant ground across frames
        public static ConfigEntry<bool> TerrainPacing;
        /// <summary>
        /// Milliseconds from 1 to 50 per frame for terrain rebuilds. The computed step is 2 (49 /
        /// 30 ≈ 1.6).
        /// </summary>
        public static ConfigEntry<float> TerrainRebuildBudgetMs;

        /// <summary>
        /// Binds one entry and records its menu metadata. The optional arguments after range map
        /// field-for-field onto Option. The type of range decides how a missing step is filled in.
        /// </summary>
        static ConfigEntry<T> B<T>(ConfigFile c, Category cat, string section, string key, T value, string desc, AcceptableValueBase range = null,
            bool restart = false, string unit = null, string zero = null, string low = null, string high = null, float step = 0f, string[] names = null)
        {
            // A null range leaves the entry without an acceptable-value constraint, which is the
            // case for every bool option here.
            ConfigEntry<T> entry = c.Bind(section, key, value,
                new ConfigDescription(desc, range));
            // A step the caller passes as greater than 0 is kept as is. Otherwise a float range
            // gets NiceStep of one thirtieth of its span. An int range gets that value rounded to
            // a whole number and raised to at least 1. For example R(100, 10000) gives 500. Any
            // other range type, such as a list, leaves the step at 0.
            if (step <= 0f && range is AcceptableValueRange<float> fr) step = NiceStep((fr.MaxValue - fr.MinValue) / 30f);
            else if (step <= 0f && range is AcceptableValueRange<int> ir) step = Mathf.Max(1f, Mathf.Round(NiceStep((ir.MaxValue - ir.MinValue) / 30f)));
            // Options keeps the order of the B calls in Bind, so the order of those calls is the
            // order of Options.
            Options.Add(new Option { Entry = entry, Category = cat, NeedsRestart = restart,
                Unit = unit, Zero = zero, Low = low, High = high, Step = step, Names = names });
            // The caller stores this entry in its static field, and the Option holds the same
            // entry as a ConfigEntryBase.
            return entry;
        }

        // Slider step: the range divided into about 30 steps, rounded down to 1, 2 or 5 times a power of ten.
        static float NiceStep(float x)
        {
            // An empty or reversed span, such as min equal to max, falls back to a step of 1
            // instead of taking Log10 of a value at or below zero.
            if (x <= 0f) return 1f;
            // p is the power of ten at or below x. For x = 0.0317, Log10 is about -1.5, its floor
            // is -2, and p is 0.01.
            float p = Mathf.Pow(10f, Mathf.Floor(Mathf.Log10(x)));
            // r is x scaled into the range 1 to 10 (3.17 in that example).
            float r = x / p;
            // Picks the smallest of 1, 2, 5 or 10 that is at least r, then scales it back by p.
            // For x = 0.0317 that gives 5 × 0.01 = 0.05, and for x = 10 it gives exactly 10.
            return (r <= 1f ? 1f : r <= 2f ? 2f : r <= 5f ? 5f : 10f) * p;
        }

        /// <summary>
        /// The float overload is chosen whenever float literals are passed, as in R(0f, 300f),
        /// which sends B down the float step branch.
        /// </summary>
        static AcceptableValueRange<float> R(float a, float b) => new AcceptableValueRange<float>(a, b);
        /// <summary>
        /// Int literals, as in R(100, 10000), pick this overload and the int step branch in B.
        /// </summary>
        static AcceptableValueRange<int> R(int a, int b) => new AcceptableValueRange<int>(a, b);
        /// <summary>
        /// Must run before any entry is read. Plugin.Awake calls it first, even on a headless
        /// server. A second call would append a duplicate set of Options.
        /// </summary>
        public static void Bind(ConfigFile c)
        {
            // The default key is F8. A KeyboardShortcut entry is given no range or Option.
            MenuKey = c.Bind("0 - Menu", "ToggleKey", new KeyboardShortcut(KeyCode.F8),
                "Key that opens the LeanHeim settings window in game. Every change applies immediately, except options marked 'restart'.");
            MenuPausesGame = c.Bind("0 - Menu", "PauseGame", true,
                "Pause the game while the settings window is open, like the game's own menu does (single player only: the game never pauses with other players connected).");

            // The number in each section name only labels the config section. The menu screen
            // comes from the separate Category argument, so the Characters, Buildings, Engine and
            // Terrain sections all land on the Performance screen.
            CharactersEnabled = B(c, Category.Performance, "6 - Characters", "Enabled", true,
                "Reduce per-creature CPU work without changing AI, combat or movement.");
            VisualOncePerFrame = B(c, Category.Performance, "6 - Characters", "VisualUpdatesOncePerFrame", true,
                "Run purely visual creature updates (slope tilt, water/slide effects) once per frame instead of every physics step. Big win at low FPS, where there are 3-5 physics steps per frame.");
            // The zero label "Off" tells the menu what the left end of the slider means, since 0
            // here disables skipping instead of setting a distance of 0 m.
            TiltMaxDistance = B(c, Category.Performance, "6 - Characters", "SlopeTiltMaxDistance", 60f, "Creatures farther than this (metres) skip slope-tilt updates. 0 = never skip.", R(0f, 300f),
                zero: "Off", unit: "m", low: "0 = off: every creature tilts to the slope, however far (vanilla). Small values save the most CPU.", high: "Almost every creature keeps tilting: close to vanilla CPU cost.");

            BuildingsEnabled = B(c, Category.Performance, "7 - Buildings", "Enabled", true,
                "Fixes for building pieces (snow, per-second update spike). Gameplay-equivalent to vanilla.");
            SnowFixFps = B(c, Category.Performance, "7 - Buildings", "FixSnowFpsDependency", true,
                "Vanilla snow on buildings grows faster at low FPS (bug). When on, it grows at the same speed as vanilla at ReferenceFps, for everyone.");
            SnowReferenceFps = B(c, Category.Performance, "7 - Buildings", "SnowReferenceFps", 60f,
                "FPS at which vanilla snow speed is matched.", R(20f, 240f), unit: "FPS", low: "Snow builds up as fast as vanilla at 20 FPS (3 times faster than at 60).", high: "Snow builds up as slowly as vanilla at 240 FPS (4 times slower than at 60).");
            SnowQuantizeWrites = B(c, Category.Performance, "7 - Buildings", "ReduceSnowNetworkWrites", true,
                "Only write the snow level to the network when it changed by a visible amount (2%) instead of every second for every piece. Less CPU and network traffic in snowstorms.");
            SpreadCoverPass = B(c, Category.Performance, "7 - Buildings", "SpreadPerSecondPass", true,
                "Vanilla updates roof/ash state of ALL pieces in one frame once per second (a spike on big bases). Spread it over several frames instead.");
            // No step is given, so B computes 500 from the int range.
            CoverPassPiecesPerFrame = B(c, Category.Performance, "7 - Buildings", "PiecesPerFrame", 1000,
                "How many pieces the spread pass handles per frame.", R(100, 10000), low: "Smallest cost per frame; on a big base one pass takes more frames.", high: "A big base is handled in one or two frames: close to the vanilla spike.");
            CacheSupportLookups = B(c, Category.Performance, "7 - Buildings", "CacheSupportLookups", true,
                "Structural support checks look up which building piece each nearby collider belongs to, for every piece, every second. Remember the answer per collider instead of searching again. Same result, less CPU on big bases.");

            EngineEnabled = B(c, Category.Performance, "9 - Engine", "Enabled", true,
                "Engine-level savings that give the same result with less work. Client-side only.");
            ReuseCollisionCallbacks = B(c, Category.Performance, "9 - Engine", "ReuseCollisionCallbacks", true,
                "Physics reuses one Collision object per callback instead of allocating a new one each time: less garbage, fewer GC pauses. Turn off if another mod keeps Collision objects after the callback ends (rare).");

            TerrainPacing = B(c, Category.Performance, "12 - World streaming", "PaceTerrainRebuilds", true,
                "Queued terrain rebuilds of ground away from the player are spread over several frames instead of all in one. Ground near the player always rebuilds immediately. Log tag [LeanHeim Terrain].");
            TerrainRebuildBudgetMs = B(c, Category.Performance, "12 - World streaming", "TerrainRebuildBudgetMs", 8f,
                "Milliseconds of terrain rebuilds per frame before the rest moves to the next frame. At least one rebuild always runs per frame.", R(1f, 50f), unit: "ms", low: "Smoothest frames; distant ground finishes rebuilding a little later.", high: "Almost no pacing: close to vanilla, with frame spikes when zones load.");

            // Every memory option uses Category.Memory, so they share one menu screen even though
            // GcTimeSliceMs affects the collector rather than asset cleanup.
            MemoryEnabled = B(c, Category.Memory, "8 - Memory", "Enabled", true,
                "Run 'unload unused assets' only while the screen is black, instead of at random moments.");
            CleanupOnTeleport = B(c, Category.Memory, "8 - Memory", "OnTeleport", true,
                "Clean up during long-distance teleports (portals, dev commands). The loading screen stays a moment longer instead of freezing later.");
            CleanupOnRespawn = B(c, Category.Memory, "8 - Memory", "OnRespawn", true,
                "Run vanilla's respawn cleanup (same 20-minute rule) right when respawn starts, while the screen is black, instead of after the player appears.");
            DeferHourlyCleanup = B(c, Category.Memory, "8 - Memory", "DeferHourlyCleanup", true,
                "Vanilla also cleans up once per hour at any moment (a freeze, even in combat). Postpone it to the next teleport/sleep/respawn.");
            DeferMaxMinutes = B(c, Category.Memory, "8 - Memory", "DeferMaxMinutes", 20f,
                "If no teleport/sleep/respawn happens within this time, do the postponed cleanup anyway.", R(1f, 120f), unit: "min", low: "The postponed cleanup runs almost at once: nearly the vanilla freeze.", high: "Waits up to 2 hours for a safe moment; memory use can grow meanwhile.");
            // The default of 0 keeps the game's incremental GC setting unless the user picks a
            // value.
            GcTimeSliceMs = B(c, Category.Memory, "8 - Memory", "IncrementalGcTimeSliceMs", 0f,
                "Only if the game build uses incremental GC (see 'GC mode' line in the log at startup): max milliseconds per frame the garbage collector may work, so one long pause becomes many short ones. 0 = leave the game's value untouched. Does not change gameplay.",
                R(0f, 10f), unit: "ms", zero: "Game", low: "0 = the game's own value. Small values (1-2 ms): many tiny pauses, but memory is freed more slowly.", high: "Memory is freed faster, but a frame can lose up to 10 ms.");
            GcOnLoadingScreen = B(c, Category.Memory, "8 - Memory", "CollectGarbageOnLoadingScreen", false,
                "Run a full garbage collection while the screen is black at respawn (when the asset cleanup is not due, since that cleanup already includes one), so the pause does not land in gameplay later. The loading screen stays slightly longer.");

            WeatherEnabled = B(c, Category.Graphics, "2 - Weather", "Enabled", false,
                "Tune rain/snow/ash/mist particle systems. Purely visual: weather looks thinner.");
            WeatherDensity = B(c, Category.Graphics, "2 - Weather", "ParticleDensity", 0.6f,
                "Multiplier for weather particle emission and max particles (100% = vanilla).", R(0.05f, 1.0f), unit: "%", low: "Very thin rain and snow: the cheapest.", high: "Vanilla density; only the switches below save time.");
            WeatherNoCollision = B(c, Category.Graphics, "2 - Weather", "DisableParticleCollision", true,
                "Turn off world collision on weather particles (raindrops hitting things). Usually the most expensive part of storms.");
            WeatherNoLights = B(c, Category.Graphics, "2 - Weather", "DisableParticleLights", true,
                "Turn off per-particle lights on weather particles.");
            WeatherNoTrails = B(c, Category.Graphics, "2 - Weather", "DisableParticleTrails", false,
                "Turn off particle trails on weather particles.");

            LightsEnabled = B(c, Category.Graphics, "3 - Lights", "Enabled", false,
                "Scale the game's own light LOD distances (LightLod): distant torches and fires switch off or lose shadows sooner.");
            LightDistanceScale = B(c, Category.Graphics, "3 - Lights", "LightDistanceScale", 0.85f,
                "Multiplier for the distance at which lights switch off (100% = vanilla).", R(0.2f, 1.5f), unit: "%", low: "Torches and fires switch off close to you: the cheapest, distant bases look dark.", high: "Lights stay on farther than vanilla: costs more.");
            ShadowDistanceScale = B(c, Category.Graphics, "3 - Lights", "ShadowDistanceScale", 0.7f,
                "Multiplier for the distance at which light shadows switch off (100% = vanilla). Light shadows are expensive in bases with many torches.", R(0.1f, 1.5f), unit: "%", low: "Torch and fire shadows only right next to you: a big saving in bases.", high: "Light shadows farther than vanilla: costs more.");
            RenderingEnabled = B(c, Category.Graphics, "4 - Rendering", "Enabled", false,
                "Extra Unity quality/culling tweaks applied after the game applies its own graphics settings.");
            // The explicit step of 32 replaces the step of 100 that B would otherwise compute from
            // the range (4096 / 30 ≈ 136.5, so p = 100 and r ≈ 1.4, which rounds to 2, then times
            // 100 would give 200). Passing restart: false only restates the default.
            ParticleRaycastBudget = B(c, Category.Graphics, "4 - Rendering", "ParticleRaycastBudget", 64,
                "Max raycasts per frame for particle collisions (Unity default 256). 0 = leave untouched.", R(0, 4096), restart: false,
                zero: "Game", low: "0 = the game's own value. Small values (32-64): particle collisions are less exact, less CPU in storms.", high: "Practically no limit.", step: 32f);
            MaxShadowDistance = B(c, Category.Graphics, "4 - Rendering", "MaxShadowDistance", 0f,
                "Cap on directional shadow distance in metres. 0 = leave the game's value untouched.", R(0f, 300f), restart: false,
                unit: "m", zero: "Game", low: "0 = the game's own value. Small values (about 40 m): sun shadows end close to you, a big GPU saving.", high: "No real cap (the game itself uses 80-150 m).");
            SmallObjectDistance = B(c, Category.Graphics, "4 - Rendering", "SmallObjectCullDistance", 0f,
                "Stop drawing objects on the Default_small layer (small clutter) beyond this many metres. 0 = off.", R(0f, 300f),
                unit: "m", zero: "Off", low: "0 = off (vanilla). Small values (about 30 m): small clutter disappears near you, fewer draw calls.", high: "Almost all small clutter is still drawn.");

            GpuEnabled = B(c, Category.Graphics, "5 - Low-end GPU", "Enabled", false,
                "Settings that go below the lowest in-game graphics preset. Meant for weak/laptop GPUs.");
            ReflectionInterval = B(c, Category.Graphics, "5 - Low-end GPU", "ReflectionUpdateSeconds", 10f,
                "How often the world reflection probe is re-rendered (vanilla 3). Each update renders the scene 6 times, which causes stutter on weak GPUs.",
                R(3f, 60f), unit: "s", low: "Vanilla: reflections always fresh, a GPU spike every 3 seconds.", high: "Almost no reflection rendering; reflections can lag behind sunset and sunrise.");
            // An AcceptableValueList is neither range type, so the step stays 0 and the zero label
            // names the 0 entry.
            ReflectionResolution = B(c, Category.Graphics, "5 - Low-end GPU", "ReflectionResolution", 64,
                "Resolution of the world reflection probe. Lower = cheaper, blurrier reflections on water/metal. 0 ('Game' in the menu) = keep the game's own resolution.",
                new AcceptableValueList<int>(0, 16, 32, 64, 128, 256), zero: "Game");
            // Names are given in value order, so index 0 shows "Full" and index 3 shows "1/8".
            TextureMipmapLimit = B(c, Category.Graphics, "5 - Low-end GPU", "TextureQualityReduction", 0,
                "Texture resolution: full, 1/2, 1/4 or 1/8. 1/2 is a big VRAM saver on 2 GB cards.",
                new AcceptableValueList<int>(0, 1, 2, 3), names: new[] { "Full", "1/2", "1/4", "1/8" });
            LodBiasScale = B(c, Category.Graphics, "5 - Low-end GPU", "LodBiasScale", 1f,
                "Multiplier for the game's LOD bias. Below 100% switches objects to simpler models sooner.", R(0.3f, 1f), unit: "%", low: "Objects switch to simple models very early: visible pop-in, the cheapest.", high: "The game's own LOD distances.");
            ShadowCascades = B(c, Category.Graphics, "5 - Low-end GPU", "ShadowCascades", 0,
                "Number of sun shadow cascades. 1 is cheapest. 0 ('Game' in the menu) = keep the game's own value.",
                new AcceptableValueList<int>(0, 1, 2, 4), zero: "Game");
            GrassDistanceScale = B(c, Category.Graphics, "5 - Low-end GPU", "GrassDistanceScale", 1f,
                "Multiplier for how far grass is drawn.", R(0.3f, 1f), unit: "%", low: "Grass only right around you.", high: "The game's own grass distance.");
            GrassDensityScale = B(c, Category.Graphics, "5 - Low-end GPU", "GrassDensityScale", 1f,
                "Multiplier for grass density.", R(0.2f, 1f), unit: "%", low: "Sparse grass: the cheapest.", high: "The game's own grass density.");

            // Marked as needing a restart because Plugin.Awake installs the profiler patches only
            // when this option is already on at startup, and Plugin.Update skips
            // ProfilerPatches.Tick unless those patches were installed.
            ProfilerEnabled = B(c, Category.Diagnostics, "1 - Profiler", "Enabled", false,
                "Log average/max time per game subsystem (MonoUpdaters, WearNTear, lights...) to the BepInEx log. Use it to find what is actually slow in YOUR world. Costs a little CPU, keep off for normal play.",
                restart: true); // patch installed only at start: the option is created here, but an off -> on change needs a restart.
            ProfilerInterval = B(c, Category.Diagnostics, "1 - Profiler", "ReportIntervalSeconds", 15f,
                "How often the profiler writes its report.", R(5f, 120f), unit: "s", low: "Frequent reports: a busy log.", high: "Rare reports, averaged over 2 minutes.");
            HitchThresholdMs = B(c, Category.Diagnostics, "1 - Profiler", "HitchThresholdMs", 100f,
                "Log every frame slower than this (a freeze) with what took the time. 0 = off. Only works while the profiler is enabled.", R(0f, 2000f),
                unit: "ms", zero: "Off", low: "0 = off. Small values (about 50 ms): even small stutters are logged, a busy log.", high: "Only freezes of 2 seconds or longer are logged.");
            ProfilerTrackAllocations = B(c, Category.Diagnostics, "1 - Profiler", "TrackAllocations", true,
                "Also measure how much memory (garbage) each subsystem allocates per frame, to find what causes garbage collection freezes. Approximate. Only works while the profiler is enabled.");
            FeatureLogInterval = B(c, Category.Diagnostics, "1 - Profiler", "FeatureLogIntervalSeconds", 60f,
                "How often each logic feature (Terrain, Garbage) writes its one-line summary to the log. Works with the profiler on or off.", R(10f, 600f),
                unit: "s", low: "A summary every 10 seconds: a busy log.", high: "One summary every 10 minutes.");
            LogGarbageCollections = B(c, Category.Diagnostics, "1 - Profiler", "LogGarbageCollections", true,
                "Write a [LeanHeim Garbage] line for every garbage collection (frame length, heap size, time since the previous one). Works with the profiler on or off.");
        }
        /// <summary>
        /// Filled only by B during Bind. It starts empty, and its order follows the B calls above.
        /// </summary>
        internal static readonly List<Option> Options = new List<Option>();
    }
}
