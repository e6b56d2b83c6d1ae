/*
 * Drives game logic through Host frames with a chosen frame time and checks what each patch module
 * changes. It covers character visual updates, snow buildup and its network writes, the building
 * cover pass and support cache, teleport and respawn asset unloading, the GC time slice, physics
 * callback reuse, and terrain rebuild pacing. Most tests read counters kept on game objects or
 * lines in the log. Several build one host with a feature on and another with it off and compare
 * the two runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LeanHeim.Patches;
using UnityEngine;
using UnityEngine.Scripting;
using Xunit;

namespace LeanHeim.Tests;

public class LogicTests
{
    [Fact]
    public void CreaturesRunVisualUpdatesOncePerFrameAndFarOnesSkipTheTilt()
    {
        using var host = new Host();
        Character near = GameWorld.AddCreature(new Vector3(5f, 0f, 5f)), far = GameWorld.AddCreature(new Vector3(200f, 0f, 0f));
        Player player = Player.m_localPlayer;
        // Baselines are read after one frame, so the later deltas cover only steady frames.
        host.Frames(1, 0.06f);
        int nearTilt = near.m_groundTiltUpdates, nearFx = near.m_effectUpdates, playerTilt = player.m_groundTiltUpdates;

        host.Frames(10, 0.06f);
        // Once per frame means 10 frames give 10 tilt updates, each receiving the whole 0.06 s
        // frame time.
        Assert.Equal(nearTilt + 10, near.m_groundTiltUpdates);
        Assert.Equal(0.06f, near.m_lastGroundTiltDt, 4);
        Assert.Equal(nearFx + 10, near.m_effectUpdates);
        // The creature 200 m away is past the tilt distance and never tilts.
        Assert.Equal(0, far.m_groundTiltUpdates);
        // The local player keeps its per-step updates: 30 in 10 frames of 0.06 s is three per
        // frame, matching the 0.02 s step seen below.
        Assert.Equal(playerTilt + 30, player.m_groundTiltUpdates);

        far.transform.position = new Vector3(5f, 0f, -5f);
        host.Frames(1, 0.06f);
        // Once moved into range, its first tilt is given 0.25 s rather than the 0.06 s frame time.
        Assert.Equal(0.25f, far.m_lastGroundTiltDt);

        Settings.CharactersEnabled.Value = false;
        nearTilt = near.m_groundTiltUpdates;
        host.Frames(10, 0.06f);
        // With the section off the per-step path returns: 30 updates in 10 frames, at 0.02 s each,
        // as for the player above.
        Assert.Equal(nearTilt + 30, near.m_groundTiltUpdates);
        Assert.Equal(0.02f, near.m_lastGroundTiltDt, 4);
    }

    /// <summary>The snow on a piece after 20 seconds of game time at that frame rate.</summary>
    static WearNTear Snowed(int fps, string buildings = "")
    {
        // The piece is read after its host is disposed, and the tests use only its stored fields.
        using var host = new Host("[7 - Buildings]\n" + buildings);
        // Twenty seconds of frames: 400 at 20 FPS and 1200 at 60 FPS.
        host.Frames(20 * fps, 1f / fps);
        return WearNTear.GetAllInstances()[0];
    }

    [Fact]
    public void SnowGrowsAsFastAtAnyFrameRateWithTheFix()
    {
        float at20 = Snowed(20).m_snowBuildup, at60 = Snowed(60).m_snowBuildup;
        float off20 = Snowed(20, "FixSnowFpsDependency = false").m_snowBuildup, off60 = Snowed(60, "FixSnowFpsDependency = false").m_snowBuildup;

        // With the fix, both frame rates end within 3% of each other. Without it, 20 FPS ends with
        // about three times the snow of 60 FPS, the ratio of the two rates. The fixed 60 FPS
        // result matches the unfixed one, so the fix keeps the 60 FPS growth rate.
        Assert.InRange(at20 / at60, 0.97f, 1.03f);
        Assert.InRange(off20 / off60, 2.9f, 3.1f);
        Assert.InRange(at60 / off60, 0.97f, 1.03f);
    }

    [Fact]
    public void SnowIsWrittenOnlyOnTwoPercentStepsWhileThePieceKeepsTheComputedValue()
    {
        WearNTear quantized = Snowed(60), plain = Snowed(60, "ReduceSnowNetworkWrites = false");

        // Quantizing changes only what gets written. The piece's own value matches the unquantized
        // run to four decimals, while the ZDO copy trails it by at most 0.02, one step.
        Assert.Equal(plain.m_snowBuildup, quantized.m_snowBuildup, 4);
        Assert.InRange(quantized.m_snowBuildup - quantized.m_zdo.GetFloat(ZDOVars.s_snow, 0f), 0f, 0.02f);
        // Over 1200 frames the quantized piece bumps the ZDO revision 5 to 9 times, against about
        // 20 times without quantizing.
        Assert.InRange(quantized.m_zdo.DataRevision, 5u, 9u);
        Assert.InRange(plain.m_zdo.DataRevision, 19u, 21u);
    }

    static List<WearNTear> Base(int count)
    {
        // Tops the world up to count pieces, counting those already there, on a 50-wide grid 3 m
        // apart starting at (100, 100); piece 137 lands at x = 211, z = 106.
        for (int i = WearNTear.GetAllInstances().Count; i < count; i++) GameWorld.AddPiece(new Vector3(100f + 3f * (i % 50), 0f, 100f + 3f * (i / 50)));
        return WearNTear.GetAllInstances();
    }

    [Fact]
    public void TheCoverPassIsSpreadOverFramesAndEachPieceGetsOneASecond()
    {
        using (var host = new Host())
        {
            List<WearNTear> pieces = Base(2500);
            // Each frame covers 1000 more pieces until all 2500 have had one update. The fourth
            // frame adds none, since each piece is covered once a second.
            foreach (int covered in new[] { 1000, 2000, 2500, 2500 })
            {
                host.Frames(1);
                Assert.Equal(covered, pieces.Count(p => p.m_coverUpdates == 1));
            }
            // After 170 more frames every piece has been covered exactly three times.
            host.Frames(170);
            Assert.All(pieces, p => Assert.Equal(3, p.m_coverUpdates));
        }
        // With spreading off, a single frame covers all 2500 pieces.
        using (var host = new Host("[7 - Buildings]\nSpreadPerSecondPass = false\n"))
        {
            List<WearNTear> pieces = Base(2500);
            host.Frames(1);
            Assert.All(pieces, p => Assert.Equal(1, p.m_coverUpdates));
        }
    }

    [Fact]
    public void SupportLookupsAreAnsweredFromTheCacheWithTheSameResult()
    {
        float[] Supports(bool cache)
        {
            using var host = new Host("[7 - Buildings]\nCacheSupportLookups = " + cache + "\n");
            // The first frame fills the cache. During the next 60 frames no lookup misses, and
            // hits rise only when the cache is on.
            host.Frames(1);
            long misses = WearNTearPatches.SupportCacheMisses, hits = WearNTearPatches.SupportCacheHits;
            host.Frames(60);
            Assert.Equal(misses, WearNTearPatches.SupportCacheMisses);
            Assert.Equal(cache, WearNTearPatches.SupportCacheHits > hits);
            return WearNTear.GetAllInstances().Select(p => p.m_support).ToArray();
        }

        float[] cached = Supports(true);
        // Both runs give the same support for every piece, and the distinct values are 100, 90 and
        // 80.
        Assert.Equal(Supports(false), cached);
        Assert.Equal(new[] { 100f, 90f, 80f }, cached.Distinct().OrderDescending());
    }

    [Fact]
    public void ADistantTeleportUnloadsAssetsAndHoldsThePlayerUntilTheUnloadEnds()
    {
        using var host = new Host();
        Player player = Player.m_localPlayer;
        var target = new Vector3(3000f, 0f, 3000f);
        player.TeleportTo(target, Quaternion.identity, true);
        // At 100 FPS the unload ends in a frame without a physics step, and the per-frame watchdog sees it first.
        for (int i = 0; i < 1000 && host.Count("Unloading unused assets (teleport)") == 0; i++) host.Frames(1, 0.01f);

        Assert.True(player.IsTeleporting());
        // Moving the player while the unload runs is undone: two frames later it is back at the
        // target and still teleporting.
        player.transform.position = Vector3.zero;
        host.Frames(2, 0.01f);
        Assert.True(player.IsTeleporting());
        Assert.Equal(target, player.transform.position);
        // Ten more frames let the unload finish, and the teleport ends.
        host.Frames(10, 0.01f);
        Assert.False(player.IsTeleporting());

        // A 10 m teleport with the last argument false finishes within one frame.
        player.TeleportTo(new Vector3(3010f, 0f, 3000f), Quaternion.identity, false);
        host.Frames(1, 0.1f);
        Assert.False(player.IsTeleporting());
        // The shorter text also matches the earlier teleport line, so a count of 1 means this hop
        // logged no unload.
        Assert.Equal(1, host.Count("Unloading unused assets"));
    }

    [Fact]
    public void RespawnCleansUpAfterTwentyMinutesOrElseCollectsGarbage()
    {
        using var host = new Host("[8 - Memory]\nCollectGarbageOnLoadingScreen = true\n");
        Game game = Game.instance;
        // With the last cleanup recent, a respawn only collects garbage and unloads nothing.
        game._RequestRespawn();
        host.Frames(1);
        Assert.Equal(1, host.Count("Garbage collection on loading screen (respawn)"));
        Assert.Equal(0, host.Count("Unloading unused assets"));

        // Backdating the last cleanup to 21 minutes ago, past twenty, makes the next respawn
        // unload assets instead. It logs no second garbage collection line and resets the cleanup
        // time to now.
        game.m_lastCollectResources = DateTime.Now - TimeSpan.FromMinutes(21);
        game._RequestRespawn();
        Assert.Equal(1, host.Count("Unloading unused assets (respawn)"));
        Assert.Equal(1, host.Count("Garbage collection on loading screen"));
        Assert.True(DateTime.Now - game.m_lastCollectResources < TimeSpan.FromMinutes(1));
    }

    [Fact]
    public void TheHourlyCleanupWaitsForARespawnOrDeferMaxMinutes()
    {
        using var host = new Host("[8 - Memory]\nDeferMaxMinutes = 1\n");
        Game game = Game.instance;
        DateTime last = game.m_lastCollectResources;
        // The periodic check is held back: ten frames later the cleanup time is unchanged, and the
        // next respawn runs it.
        game.CollectResourcesCheckPeriodic();
        host.Frames(10);
        Assert.Equal(last, game.m_lastCollectResources);
        game._RequestRespawn();
        Assert.Equal(1, host.Count("Unloading unused assets (respawn)"));

        host.Frames(10);
        last = game.m_lastCollectResources;
        game.CollectResourcesCheckPeriodic();
        // With DeferMaxMinutes = 1, 55 one-second frames still hold the cleanup back. Six more
        // frames make 61 s, past the minute, and the cleanup runs.
        host.Frames(55, 1f);
        Assert.Equal(last, game.m_lastCollectResources);
        host.Frames(6, 1f);
        Assert.True(game.m_lastCollectResources > last);
    }

    [Fact]
    public void TheGcTimeSliceIsSetAndItsOriginalRestored()
    {
        using var host = new Host("[8 - Memory]\nIncrementalGcTimeSliceMs = 2\n");
        // A setting of 2 ms is applied as 2,000,000 ns.
        Assert.Equal(2000000UL, GarbageCollector.incrementalTimeSliceNanoseconds);

        // Zero hands the slice back, and within 30 frames the value the host had before, 3,000,000
        // ns, returns.
        Settings.GcTimeSliceMs.Value = 0f;
        host.Frames(30);
        Assert.Equal(3000000UL, GarbageCollector.incrementalTimeSliceNanoseconds);
    }

    [Fact]
    public void CollisionCallbacksAreReusedWhileTheEngineSectionIsOn()
    {
        using var host = new Host();
        // Callback reuse is on by default; turning the Engine section off resets it within 30
        // frames.
        Assert.True(Physics.reuseCollisionCallbacks);

        Settings.EngineEnabled.Value = false;
        host.Frames(30);
        Assert.False(Physics.reuseCollisionCallbacks);
    }

    static List<Heightmap> FarTiles() => Enumerable.Range(0, 200).Select(i =>
    {
        var tile = new GameObject("Terrain", typeof(Heightmap));
        tile.transform.position = new Vector3(2000f + 64f * i, 0f, 2000f);
        return tile.GetComponent<Heightmap>();
    }).ToList();

    [Fact]
    public void FarTerrainRebuildsMoveToLaterFramesPastTheBudget()
    {
        using (var host = new Host("[12 - World streaming]\nTerrainRebuildBudgetMs = 1\n[1 - Profiler]\nFeatureLogIntervalSeconds = 10\n"))
        {
            List<Heightmap> far = FarTiles();
            // The single tile the host places at the origin stands for the terrain near the
            // player.
            Heightmap near = UnityEngine.Object.FindObjectsByType<Heightmap>(FindObjectsSortMode.None).Single(h => h.transform.position == Vector3.zero);
            // Counts the far tiles still waiting on a late rebuild.
            int Waiting() => far.Count(h => h.m_doLateUpdate != Heightmap.Control.None);

            host.Frames(1);
            // Near terrain is rebuilt in the first frame, whatever the budget.
            Assert.Equal(Heightmap.Control.None, near.m_doLateUpdate);
            int frames = 1;
            // Every frame must finish some far tiles, and under a 1 ms budget the 200 tiles must
            // take more than two frames.
            for (int left = Waiting(); left > 0; frames++)
            {
                host.Frames(1);
                Assert.True(Waiting() < left);
                left = Waiting();
            }
            Assert.True(frames > 2);
            // Eleven one-second frames cross the 10 s report interval once, giving one terrain
            // report line.
            host.Frames(11, 1f);
            Assert.Equal(1, host.Count("[LeanHeim Terrain] terrain rebuilds"));
        }
        using (var host = new Host("[12 - World streaming]\nPaceTerrainRebuilds = false\nTerrainRebuildBudgetMs = 1\n"))
        {
            List<Heightmap> far = FarTiles();
            // With pacing off, every far tile rebuilds in the first frame.
            host.Frames(1);
            Assert.All(far, h => Assert.Equal(Heightmap.Control.None, h.m_doLateUpdate));
        }
    }
}
