/*
 * Tests of the plug-in's profiler and diagnostic logging. Each test starts a fresh Host from a
 * config text, steps frames and counts matching log lines. A Load behaviour added to the scene
 * makes chosen frames slow by sleeping, or forces garbage collections. This lets the tests check
 * hitch and collection logging against their per-report caps, and against settings changed while
 * the game runs.
 */
using System;
using System.Linq;
using System.Threading;
using UnityEngine;
using Xunit;

namespace LeanHeim.Tests;

public class DiagnosticsTests
{
    /// <summary>Makes each of its next frames slow, or collects garbage in it.</summary>
    sealed class Load : MonoBehaviour
    {
        public int SlowFrames, Collections;

        void Update()
        {
            // The post-decrement counts down once per frame, so SlowFrames = 18 gives exactly 18
            // frames of about 60 ms each; after that the counter stays negative and the frames are
            // idle.
            if (SlowFrames-- > 0) Thread.Sleep(60);
            if (Collections-- > 0) GC.Collect();
        }
    }

    static Load Add(int slowFrames = 0, int collections = 0)
    {
        Load load = new GameObject("Load").AddComponent<Load>();
        load.SlowFrames = slowFrames;
        load.Collections = collections;
        return load;
    }

    [Fact]
    public void TheProfilerReportsEveryIntervalWithTheGamesScopes()
    {
        using (var host = new Host("[1 - Profiler]\nEnabled = true\nReportIntervalSeconds = 5\n"))
        {
            Assert.Equal(1, host.Count("Enabled module ProfilerPatches"));
            // 360 frames of 1/60 s make 6 seconds, which passes the 5-second interval once, so
            // Single finds exactly one report.
            host.Frames(6 * 60);

            string report = host.Log.Single(l => l.Contains("[LeanHeim profiler]"));
            foreach (string part in new[]
            {
                "frames, avg", "Unity frame timings: not available", "GC: gen0 collections", "Main Thread=n/a",
                "Objects: characters 4, wearNTear pieces 12, smoke 1", "Hitches (>100 ms) this window: 0",
                "Buildings: pieces 12 (with LODGroup 12), renderers 12, active 12", "with property block 12", "Support lookup cache:",
                "MonoUpdaters.FixedUpdate.Character", "MonoUpdaters.LateUpdate.Heightmap", "WearNTearUpdater.Update", "Top garbage producers",
            })
                Assert.Contains(part, report);
        }
        // The host starts with no config file, and the profiler is switched on only after load;
        // the asserts show this installs no profiler patches and writes no report, even across 20
        // one-second frames.
        using (var host = new Host())
        {
            Settings.ProfilerEnabled.Value = true;
            host.Frames(20, 1f);
            Assert.Equal(0, host.Count("ProfilerPatches"));
            Assert.Equal(0, host.Count("[LeanHeim profiler]"));
        }
    }

    [Fact]
    public void SlowFramesInPlayAreLoggedAsHitchesFifteenAReportAtMost()
    {
        using var host = new Host("[1 - Profiler]\nEnabled = true\nHitchThresholdMs = 50\nReportIntervalSeconds = 5\n");
        host.Frames(10);
        Add(slowFrames: 18);
        host.Frames(20);

        // All 18 slow frames (60 ms each) pass the 50 ms threshold, yet only 15 are logged,
        // because that is the cap for one report window.
        Assert.Equal(15, host.Count("[LeanHeim hitch]"));
        Assert.Contains("top:", host.Log.First(l => l.Contains("[LeanHeim hitch]")));
        host.Frames(300);
        // After 5.5 s the report has been written, and it counts the hitches that were left out of
        // the log.
        Assert.Contains(host.Log, l => l.Contains("[LeanHeim profiler]") && l.Contains("not logged)"));

        Settings.HitchThresholdMs.Value = 0f;
        Add(slowFrames: 2);
        host.Frames(4);
        // A new window has begun since that report, so the cap cannot be what keeps the two new
        // slow frames out; the zero threshold does.
        Assert.Equal(15, host.Count("[LeanHeim hitch]"));
    }

    [Fact]
    public void EachGarbageCollectionInPlayIsLoggedTenAReportAtMost()
    {
        using var host = new Host("[1 - Profiler]\nFeatureLogIntervalSeconds = 10\n");
        host.Frames(2);
        Add(collections: 12);
        host.Frames(14);
        // 12 forced collections are made but only 10 lines are logged, which is the per-report
        // cap. The config never enables the profiler, so this logging does not depend on it.
        Assert.Equal(10, host.Count("[LeanHeim Garbage] collection #"));

        // Ten one-second frames pass the 10 s feature interval, giving one summary line for the
        // collections.
        host.Frames(10, 1f);
        Assert.Equal(1, host.Count("collections since last report"));
        Settings.LogGarbageCollections.Value = false;
        Add(collections: 2);
        host.Frames(4);
        Assert.Equal(10, host.Count("[LeanHeim Garbage] collection #"));
    }

    [Fact]
    public void TheFeatureLogWritesItsSummariesEveryIntervalAndAShortenedOneAppliesAtOnce()
    {
        using var host = new Host("[1 - Profiler]\nFeatureLogIntervalSeconds = 600\n");
        host.Frames(1);
        Add(collections: 1);
        host.Frames(30, 1f);
        Assert.Equal(0, host.Count("[LeanHeim Terrain]"));

        Settings.FeatureLogInterval.Value = 10f;
        host.Frames(9, 1f);
        Assert.Equal(0, host.Count("[LeanHeim Terrain]"));
        // Nine seconds after the change nothing is written, and 11 s after it one summary appears.
        // The 10 s interval therefore counts from about the change, not from the start, which
        // would have fired at once after 39 s.
        host.Frames(2, 1f);
        Assert.Equal(1, host.Count("[LeanHeim Terrain] terrain rebuilds 9"));
        Assert.Equal(1, host.Count("collections since last report"));
    }
}
