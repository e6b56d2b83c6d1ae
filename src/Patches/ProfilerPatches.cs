/*
 * Measures selected game methods per frame and logs a periodic performance summary. Harmony
 * prefix/postfix pairs call Begin, which captures a Stopwatch timestamp plus the GC count and heap
 * size when allocation tracking is on. The Sample travels through __state to Record, which adds
 * the elapsed ticks to Stats, kept for the report window, and to FrameStats, kept for one frame.
 * Tick is meant to run once per frame. It first checks the frame just ended for a hitch, logging
 * its busiest FrameStats scopes, then samples Unity frame timings and profiler markers. Once
 * ProfilerInterval seconds have passed it writes the window report and resets the window counters.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace LeanHeim.Patches
{
    internal static class ProfilerPatches
    {
        /// <summary>
        /// Accumulator for one scope. FrameStats entries use only Ticks and Calls.
        /// </summary>
        private sealed class Stat
        {
            public long Ticks;
            public long MaxTicks;
            public int Calls;
            public long Bytes;
        }

        internal static bool Installed { get; private set; }

        /// <summary>
        /// Keyed by scope name and cleared after each report.
        /// </summary>
        private static readonly Dictionary<string, Stat> Stats = new Dictionary<string, Stat>();
        /// <summary>
        /// A value of 0 means no window has started yet; the first Tick sets it and returns without
        /// reporting.
        /// </summary>
        private static float _windowStart;
        private static int _windowFrames;
        private static int _windowStartGc;
        private static bool _trackAlloc;
        /// <summary>
        /// Example: with Stopwatch.Frequency at 10,000,000, one tick is 0.0001 ms.
        /// </summary>
        private static readonly double TickToMs = 1000.0 / Stopwatch.Frequency;

        // Per-frame data for hitch attribution (hitches are single-frame spikes, so they disappear
        // in averages).
        private static readonly Dictionary<string, Stat> FrameStats = new Dictionary<string, Stat>();
        /// <summary>
        /// Heap size at the previous Tick. A value of 0 means no baseline yet, so the first tracked
        /// frame only records one.
        /// </summary>
        private static long _lastFrameMem;
        private static long _windowAllocBytes;
        private static int _windowAllocFrames;
        /// <summary>
        /// Timestamp of the previous Tick. It is 0 before the first, so the first frame's length
        /// reads 0 and can never count as a hitch.
        /// </summary>
        private static long _lastFrameTs;
        private static int _lastGcCount;
        /// <summary>
        /// Counts every hitch in the window, including the ones not logged past
        /// MaxHitchLogsPerWindow.
        /// </summary>
        private static int _hitchesThisWindow;
        private static int _hitchesSuppressed;
        private const int MaxHitchLogsPerWindow = 15;

        // Main thread vs render thread vs GPU, from Unity itself rather than guesswork.
        private static readonly FrameTiming[] Timings = new FrameTiming[1];
        /// <summary>
        /// Sums over the window, later divided by _timingSamples.
        /// </summary>
        private static double _cpuMain, _cpuRender, _gpu;
        private static int _timingSamples;

        /// <summary>Unity's own markers - these are what the Unity profiler shows.</summary>
        private static readonly (Unity.Profiling.ProfilerCategory Cat, string Name)[] MarkerNames =
        {
            (Unity.Profiling.ProfilerCategory.Internal, "Main Thread"),
            (Unity.Profiling.ProfilerCategory.Internal, "PlayerLoop"),
            (Unity.Profiling.ProfilerCategory.Render, "Gfx.WaitForPresentOnGfxThread"),
            (Unity.Profiling.ProfilerCategory.Render, "Gfx.WaitForRenderThread"),
            (Unity.Profiling.ProfilerCategory.Render, "Camera.Render"),
            (Unity.Profiling.ProfilerCategory.Render, "Shadows.RenderShadowMap"),
            (Unity.Profiling.ProfilerCategory.Physics, "Physics.Simulate"),
            (Unity.Profiling.ProfilerCategory.Animation, "Animators.Update"),
            (Unity.Profiling.ProfilerCategory.Animation, "Animators.WriteJob"),
            (Unity.Profiling.ProfilerCategory.Scripts, "BehaviourUpdate"),
            (Unity.Profiling.ProfilerCategory.Scripts, "FixedBehaviourUpdate"),
            (Unity.Profiling.ProfilerCategory.Scripts, "LateBehaviourUpdate"),
            (Unity.Profiling.ProfilerCategory.Internal, "GC.Collect"),
        };

        private sealed class Marker
        {
            public string Name;
            public Unity.Profiling.ProfilerRecorder Recorder;
            public double TotalNs;
        }

        /// <summary>
        /// Created lazily on the first SampleMarkers call, one per MarkerNames entry, in the same
        /// order.
        /// </summary>
        private static Marker[] _markers;

        internal static void Install(Harmony harmony)
        {
            // The nested classes are applied by hand here, so the profiler's patches only exist
            // once Install is called.
            Installed = true;
            harmony.CreateClassProcessor(typeof(MonoUpdaterScopes)).Patch();
            harmony.CreateClassProcessor(typeof(NamedScopes)).Patch();
            Plugin.Log.LogInfo("Enabled module ProfilerPatches");
        }

        // ------------------------------------------------------------------ scopes

        internal struct Sample
        {
            /// <summary>
            /// Mem and Gc stay 0 when allocation tracking is off.
            /// </summary>
            public long Ts;
            public long Mem;
            public int Gc;
        }

        /// <summary>
        /// The timestamp is taken last, so reading the GC counters is not counted in the scope.
        /// </summary>
        internal static Sample Begin()
        {
            var s = new Sample();
            if (_trackAlloc)
            {
                s.Gc = GC.CollectionCount(0);
                s.Mem = GC.GetTotalMemory(false);
            }
            s.Ts = Stopwatch.GetTimestamp();
            return s;
        }

        /// <summary>
        /// Adds the elapsed ticks since start to the scope's window and frame entries. Bytes are
        /// counted only if no gen0 collection happened since Begin; a shrinking heap is clamped to
        /// 0. The frame entry gets no bytes or maximum.
        /// </summary>
        internal static void Record(string key, in Sample start)
        {
            long dt = Stopwatch.GetTimestamp() - start.Ts;
            long bytes = 0;
            if (_trackAlloc && GC.CollectionCount(0) == start.Gc)
            {
                // Only meaningful when no GC ran inside the scope.
                bytes = Math.Max(0, GC.GetTotalMemory(false) - start.Mem);
            }
            if (!Stats.TryGetValue(key, out var s))
            {
                Stats[key] = s = new Stat();
            }
            s.Ticks += dt;
            s.Calls++;
            s.Bytes += bytes;
            if (dt > s.MaxTicks)
            {
                s.MaxTicks = dt;
            }

            // Per-frame bucket for hitch attribution.
            if (!FrameStats.TryGetValue(key, out var f))
            {
                FrameStats[key] = f = new Stat();
            }
            f.Ticks += dt;
            f.Calls++;
        }

        // ------------------------------------------------------------------ per-frame

        internal static void Tick()
        {
            // Re-read every frame, so toggling the setting takes effect on the next frame.
            _trackAlloc = Settings.ProfilerTrackAllocations.Value;
            _windowFrames++;

            // This runs before the sampling below, so it sees the frame that just ended and then
            // clears FrameStats for the next one.
            CheckHitch();
            BuildingStats.Tick();

            SampleFrameTimings();

            SampleMarkers();

            float now = Time.realtimeSinceStartup;
            if (_windowStart == 0f)
            {
                _windowStart = now;
                _windowStartGc = GC.CollectionCount(0);
                return;
            }
            // Example: ProfilerInterval 10 with 600 frames in 10.0 s reports 16.7 ms/frame and 60
            // fps.
            float span = now - _windowStart;
            if (span < Settings.ProfilerInterval.Value)
            {
                return;
            }

            var sb = new StringBuilder();
            sb.AppendLine($"[LeanHeim profiler] {span:0.#}s, {_windowFrames} frames, avg {1000f * span / Math.Max(1, _windowFrames):0.0} ms/frame ({_windowFrames / span:0} fps)");
            if (_timingSamples > 0)
            {
                sb.AppendLine($"  Unity frame timings (avg): cpuMain {_cpuMain / _timingSamples:0.0} ms, cpuRender {_cpuRender / _timingSamples:0.0} ms, gpu {_gpu / _timingSamples:0.0} ms");
            }
            else
            {
                sb.AppendLine("  Unity frame timings: not available");
            }
            sb.AppendLine($"  GC: gen0 collections {GC.CollectionCount(0) - _windowStartGc}, mono heap {GC.GetTotalMemory(false) / 1048576} MB");
            _windowStartGc = GC.CollectionCount(0);

            if (_trackAlloc && _windowAllocFrames > 0)
            {
                // Average bytes per measured frame, scaled by frames per second. Example: 200
                // KB/frame at 600 frames in 10 s is about 11.7 MB/s.
                double bytesPerFrame = (double)_windowAllocBytes / _windowAllocFrames;
                sb.AppendLine($"  Garbage: ~{bytesPerFrame / 1024:0} KB/frame, ~{bytesPerFrame * _windowFrames / span / 1048576:0.0} MB/s (whole frame, approximate)");
            }
            // Cleared even with tracking off, so turning it on later starts from zero.
            _windowAllocBytes = 0;
            _windowAllocFrames = 0;

            // AppendMarkers also zeroes each marker's total.
            AppendMarkers(sb, _windowFrames);

            sb.AppendLine(
                $"  Objects: characters {Character.GetAllCharacters().Count}, wearNTear pieces {WearNTear.GetAllInstances().Count}, " +
                $"smoke {Smoke.GetTotalSmoke()}, fixedDelta {Time.fixedDeltaTime * 1000f:0.#} ms, maxDelta {Time.maximumDeltaTime * 1000f:0} ms, " +
                $"vsync {QualitySettings.vSyncCount}, lodBias {QualitySettings.lodBias:0.##}, shadowDist {QualitySettings.shadowDistance:0}, " +
                $"cascades {QualitySettings.shadowCascades}, texLimit {QualitySettings.globalTextureMipmapLimit}, screen {Screen.width}x{Screen.height}");
            sb.AppendLine($"  Hitches (>{Settings.HitchThresholdMs.Value:0} ms) this window: {_hitchesThisWindow}{(_hitchesSuppressed > 0 ? $" ({_hitchesSuppressed} not logged)" : "")}");
            string buildings = BuildingStats.Report();
            if (buildings != null)
            {
                sb.AppendLine(buildings);
            }
            string supportCache = WearNTearPatches.SupportCacheReport();
            if (supportCache != null)
            {
                sb.AppendLine(supportCache);
            }
            _hitchesThisWindow = 0;
            _hitchesSuppressed = 0;

            sb.AppendLine("  ms/frame   max ms   calls/frame  scope");
            // Copies Stats, sorts it by total ticks descending and prints at most 20 rows.
            // Example: 30,000,000 ticks at 10 MHz over 600 frames is 3000 ms, which is 5 ms/frame.
            var rows = new List<KeyValuePair<string, Stat>>(Stats);
            rows.Sort((a, b) => b.Value.Ticks.CompareTo(a.Value.Ticks));
            int n = 0;
            foreach (var r in rows)
            {
                if (n++ >= 20)
                {
                    break;
                }
                var s = r.Value;
                double ms = s.Ticks * TickToMs / _windowFrames;
                sb.AppendLine($"  {ms,8:0.000} {s.MaxTicks * TickToMs,8:0.00} {(double)s.Calls / _windowFrames,12:0.0}  {r.Key}");
            }
            if (_trackAlloc)
            {
                // Re-sorted by bytes. Because the order is descending, the first zero means all
                // remaining rows are zero, so the loop stops there.
                rows.Sort((a, b) => b.Value.Bytes.CompareTo(a.Value.Bytes));
                sb.AppendLine("  Top garbage producers (KB/frame, nested scopes are counted in their parents too):");
                n = 0;
                foreach (var r in rows)
                {
                    if (n++ >= 10)
                    {
                        break;
                    }
                    if (r.Value.Bytes == 0)
                    {
                        break;
                    }
                    sb.AppendLine($"  {r.Value.Bytes / 1024.0 / _windowFrames,8:0.0}  {r.Key}");
                }
            }
            Plugin.Log.LogInfo(sb.ToString());

            // FrameStats is not cleared here; CheckHitch resets it every frame.
            Stats.Clear();
            _cpuMain = _cpuRender = _gpu = 0;
            _timingSamples = 0;
            _windowFrames = 0;
            _windowStart = now;
        }

        private static void CheckHitch()
        {
            long ts = Stopwatch.GetTimestamp();
            int gc = GC.CollectionCount(0);
            // The time between the previous Tick and this one, which is the length of the frame
            // just ended.
            double frameMs = _lastFrameTs == 0 ? 0 : (ts - _lastFrameTs) * TickToMs;
            int gcDelta = gc - _lastGcCount;
            _lastFrameTs = ts;
            _lastGcCount = gc;

            // Garbage is measured as the rise in mono heap size between frames. A frame that
            // triggered a GC is skipped because the rise then only shows what survived + what the
            // collector reserved.
            if (_trackAlloc)
            {
                long mem = GC.GetTotalMemory(false);
                // Frames with a gen0 collection, or with no baseline yet, are left out of the
                // garbage average.
                if (gcDelta == 0 && _lastFrameMem > 0)
                {
                    _windowAllocBytes += Math.Max(0, mem - _lastFrameMem);
                    _windowAllocFrames++;
                }
                _lastFrameMem = mem;
            }

            float threshold = Settings.HitchThresholdMs.Value;
            // A threshold of 0 turns hitch checks off, and they run only while a local player
            // exists. Example: with a threshold of 50, an 80 ms frame counts. The first 15 in a
            // window are logged and the rest are only counted.
            if (threshold > 0 && frameMs >= threshold && Player.m_localPlayer != null)
            {
                if (_hitchesThisWindow++ < MaxHitchLogsPerWindow)
                {
                    LogHitch(frameMs, gcDelta);
                }
                else
                {
                    _hitchesSuppressed++;
                }
            }

            // Entries are zeroed rather than removed, so keys persist; this is why LogHitch
            // filters on Calls > 0.
            foreach (var s in FrameStats.Values)
            {
                s.Ticks = 0;
                s.Calls = 0;
            }
        }

        private static void LogHitch(double frameMs, int gcDelta)
        {
            // Keeps only scopes that ran in the hitch frame, sorted by ticks. At most 6 are
            // printed, with the call count added when it is above 1.
            var rows = new List<KeyValuePair<string, Stat>>();
            foreach (var r in FrameStats)
            {
                if (r.Value.Calls > 0)
                {
                    rows.Add(r);
                }
            }
            rows.Sort((a, b) => b.Value.Ticks.CompareTo(a.Value.Ticks));

            // FixedUpdate calls are accumulated per call, so the count is the number of physics
            // steps that ran this frame.
            FrameStats.TryGetValue("MonoUpdaters.FixedUpdate.Character", out var fixedU);
            // A null environment interpolates as empty text, while a missing EnvMan prints "?".
            string env = EnvMan.instance != null ? EnvMan.instance.GetCurrentEnvironment()?.m_name : "?";

            var sb = new StringBuilder();
            sb.Append($"[LeanHeim hitch] {frameMs:0} ms frame | physics steps {(fixedU != null ? fixedU.Calls : 0)} | GC {(gcDelta > 0 ? "YES x" + gcDelta : "no")} | heap {GC.GetTotalMemory(false) / 1048576} MB | env {env} | chars {Character.GetAllCharacters().Count} | smoke {Smoke.GetTotalSmoke()} | top:");
            int n = 0;
            foreach (var r in rows)
            {
                if (n++ >= 6)
                {
                    break;
                }
                sb.Append($" {r.Key}={r.Value.Ticks * TickToMs:0.0}ms");
                if (r.Value.Calls > 1)
                {
                    sb.Append($"(x{r.Value.Calls})");
                }
            }
            Plugin.Log.LogWarning(sb.ToString());
        }

        private static void SampleFrameTimings()
        {
            // Unity's own timing splits, which are what actually separates CPU from GPU bound.
            try
            {
                FrameTimingManager.CaptureFrameTimings();
                // A return of 0 means no timing was ready, so that frame is left out and the
                // averages cover only frames with data.
                if (FrameTimingManager.GetLatestTimings(1, Timings) == 0)
                {
                    return;
                }
                _cpuMain += Timings[0].cpuMainThreadFrameTime;
                _cpuRender += Timings[0].cpuRenderThreadFrameTime;
                _gpu += Timings[0].gpuFrameTime;
                _timingSamples++;
            }
            catch
            {
                // Timings are not available on every platform/graphics API.
            }
        }

        /// <summary>
        /// Recorders are created once. A failed StartNew leaves a default recorder whose Valid is
        /// false, and that marker then reports n/a.
        /// </summary>
        private static void SampleMarkers()
        {
            if (_markers == null)
            {
                _markers = new Marker[MarkerNames.Length];
                for (int i = 0; i < MarkerNames.Length; i++)
                {
                    var name = MarkerNames[i].Name;
                    var m = new Marker { Name = name };
                    try
                    {
                        m.Recorder = Unity.Profiling.ProfilerRecorder.StartNew(MarkerNames[i].Cat, name);
                    }
                    catch
                    {
                        // Not created on this thread, or the marker name is wrong on this version.
                    }
                    _markers[i] = m;
                }
            }
            foreach (var m in _markers)
            {
                if (m.Recorder.Valid)
                {
                    // LastValue is added as nanoseconds; AppendMarkers divides by 1e6 to get ms.
                    m.TotalNs += m.Recorder.LastValue;
                }
            }
        }

        /// <summary>
        /// Example: a TotalNs of 1.2e9 over 600 frames prints 2.0 ms/frame. Each total is reset
        /// after printing.
        /// </summary>
        private static void AppendMarkers(StringBuilder sb, int frames)
        {
            if (_markers == null)
            {
                return;
            }
            sb.Append("  Unity markers (ms/frame):");
            foreach (var m in _markers)
            {
                if (m.Recorder.Valid)
                {
                    sb.Append($" {m.Name}={m.TotalNs / 1e6 / Math.Max(1, frames):0.0}");
                }
                else
                {
                    sb.Append($" {m.Name}=n/a");
                }
                m.TotalNs = 0;
            }
            sb.AppendLine();
        }

        // ------------------------------------------------------------------ patches

        /// <summary>Times the MonoUpdatersExtra update loops under their profile scope key.</summary>
        [HarmonyPatch]
        private static class MonoUpdaterScopes
        {
            /// <summary>
            /// Only names that resolve on MonoUpdatersExtra are patched; the rest are silently
            /// skipped.
            /// </summary>
            private static IEnumerable<MethodBase> TargetMethods()
            {
                foreach (string name in new[] { "CustomUpdate", "CustomFixedUpdate", "CustomLateUpdate", "UpdateAI" })
                {
                    var m = AccessTools.Method(typeof(MonoUpdatersExtra), name);
                    if (m != null)
                    {
                        yield return m;
                    }
                }
            }

            private static void Prefix(out Sample __state)
            {
                __state = Begin();
            }

            /// <summary>
            /// The patched method's profileScope argument becomes the Stats key, so each scope gets
            /// its own row.
            /// </summary>
            private static void Postfix(string profileScope, Sample __state)
            {
                Record(profileScope, __state);
            }
        }

        /// <summary>The hot calls we still run through vanilla code: each gets a "Type.Method" key.</summary>
        [HarmonyPatch]
        private static class NamedScopes
        {
            // "Type:Method" entries.
            private static readonly string[] Targets =
            {
                "WearNTearUpdater:Update",
                "LightLod:UpdateLights",
                "EnvMan:Update",
                "ZNetScene:Update",
                "ZDOMan:Update",
                "ZoneSystem:Update",
                "Player:Update",
                "Player:FixedUpdate",
                "Hud:Update",
                "GameCamera:LateUpdate",
                "Piece:Awake",
                "ZNetView:Awake",
                "WearNTear:UpdateWear",
                "WearNTear:UpdateCover",
                "WearNTear:UpdateSupport",
                "WearNTear:UpdateAshlandsMaterialValues",
                "Character:CalculateLiquidDepth",
                "Character:UpdateContinousEffects",
                "Character:UpdateWater",
                "Character:UpdateGroundTilt",
                "Character:SetVisible",
                "Character:UpdateGroundContact",
                "Character:UpdateMotion",
                "Character:UpdateNoise",
                "Character:UpdatePheromones",
                "Character:UpdateHeatEffects",
                "SEMan:Update",
                // World-save path:
                "ZNet:Save",
                "ZNet:SaveWorld",
                "ZDOMan:PrepareSave",
                "ZoneSystem:PrepareSave",
                "Game:SavePlayerProfile",
                "Minimap:SaveMapData",
                "ZNetScene:CreateDestroyObjects",
                "ZoneSystem:PlaceZoneCtrl",
                "Heightmap:Regenerate",
                "DungeonGenerator:Spawn",
                "DungeonGenerator:SetupColliders",
                "SnapToGround:SnappAll",
                "EffectList:Create",
                "Hud:UpdateCrosshair",
                "Player:UpdateHover",
                // HUD refresh (every frame while the map/inventory is open):
                "Minimap:Update",
                "InventoryGui:Update",
                // Environment/weather per-frame work:
                "ClutterSystem:LateUpdate",
                "ZNet:Update",
                "Projectile:FixedUpdate",
                "MessageHud:Update",
                "Chat:Update",
                "AudioMan:Update",
            };

            private static readonly Dictionary<MethodBase, string> Names = new Dictionary<MethodBase, string>();

            /// <summary>
            /// Splits each entry at ':' and resolves the type and method by name. Entries that do
            /// not resolve are logged at debug level and skipped rather than failing the whole
            /// patch.
            /// </summary>
            private static IEnumerable<MethodBase> TargetMethods()
            {
                foreach (string target in Targets)
                {
                    var p = target.Split(':');
                    var type = AccessTools.TypeByName(p[0]);
                    var m = type == null ? null : AccessTools.Method(type, p[1]);
                    if (m == null)
                    {
                        Plugin.Log.LogDebug($"Profiler: skipping missing target {target}");
                        continue;
                    }
                    yield return m;
                }
            }

            private static void Prefix(out Sample __state)
            {
                __state = Begin();
            }

            /// <summary>
            /// The key is built once per method and cached, for example "Player.Update", to avoid
            /// building a string on every call.
            /// </summary>
            private static void Postfix(MethodBase __originalMethod, Sample __state)
            {
                if (!Names.TryGetValue(__originalMethod, out string key))
                {
                    Names[__originalMethod] = key = __originalMethod.DeclaringType.Name + "." + __originalMethod.Name;
                }
                Record(key, __state);
            }
        }
    }
}
