/*
 * Hooks into the game to start Resources.UnloadUnusedAssets during loading moments such as a
 * distant teleport or a respawn, to put off the game's periodic resource collection, and to set
 * the incremental GC time slice. StartCleanup is the only place that starts an unload. It stores
 * the AsyncOperation in _op, stamps the game's last-collect time and clears any pending hourly
 * request. CleanupRunning polls that operation and drops it once it is done or older than
 * MaxHoldSeconds. The teleport prefix uses it to hold the player in place, and each Tick call uses
 * it as a watchdog. The periodic-collection prefix only marks a pending request; a later teleport
 * or respawn unload satisfies it, or Tick forces it after DeferMaxMinutes.
 */
using HarmonyLib;
using System;
using UnityEngine;
using UnityEngine.Scripting;

namespace LeanHeim.Patches
{
    [HarmonyPatch]
    internal static class MemoryPatches
    {
        /// <summary>Vanilla re-runs UnloadUnusedAssets at most this often (20 min).</summary>
        private static readonly TimeSpan VanillaCooldown = TimeSpan.FromSeconds(1200);

        /// <summary>
        /// A reference to the game's private last-collect timestamp. StartCleanup writes it so the
        /// game counts our unload as a collection, and Tick compares it with the deferral time.
        /// </summary>
        private static readonly AccessTools.FieldRef<Game, DateTime> LastCollect =
            AccessTools.FieldRefAccess<Game, DateTime>("m_lastCollectResources");

        // Player.UpdateTeleport internals
        private static readonly AccessTools.FieldRef<Player, bool> Teleporting =
            AccessTools.FieldRefAccess<Player, bool>("m_teleporting");
        private static readonly AccessTools.FieldRef<Player, bool> DistantTeleport =
            AccessTools.FieldRefAccess<Player, bool>("m_distantTeleport");
        private static readonly AccessTools.FieldRef<Player, float> TeleportTimer =
            AccessTools.FieldRefAccess<Player, float>("m_teleportTimer");
        private static readonly AccessTools.FieldRef<Player, Vector3> TeleportTargetPos =
            AccessTools.FieldRefAccess<Player, Vector3>("m_teleportTargetPos");
        private static readonly AccessTools.FieldRef<Player, Quaternion> TeleportTargetRot =
            AccessTools.FieldRefAccess<Player, Quaternion>("m_teleportTargetRot");
        private static readonly AccessTools.FieldRef<Character, Rigidbody> Body =
            AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");

        /// <summary>
        /// The unload in progress. While it is non-null, StartCleanup refuses to start another.
        /// Only CleanupRunning sets it back to null.
        /// </summary>
        private static AsyncOperation _op;
        /// <summary>
        /// Real time when _op started, used for the MaxHoldSeconds cutoff.
        /// </summary>
        private static float _opStarted;
        /// <summary>
        /// Set once the current teleport's unload has finished, so the remaining frames of that
        /// teleport go straight to the game. It is reset when the player is not teleporting.
        /// </summary>
        private static bool _teleportHandled;
        /// <summary>
        /// Set once this teleport's unload has started, so an unload that the watchdog in Tick
        /// dropped first, in a frame without a physics step, is not started again.
        /// </summary>
        private static bool _teleportCleanupStarted;

        // Deferred hourly cleanup.
        private static bool _hourlyPending;
        /// <summary>
        /// Real time when the deferral began; Tick measures DeferMaxMinutes from it.
        /// </summary>
        private static float _hourlyPendingSince;
        /// <summary>
        /// Wall-clock time of the same moment, compared with LastCollect to see whether anything
        /// collected meanwhile.
        /// </summary>
        private static DateTime _hourlyPendingSinceDate;
        /// <summary>
        /// Example: an unload started at 100.0 s still counts as running at 109.9 s, but at 110.1 s
        /// CleanupRunning drops it.
        /// </summary>
        private const float MaxHoldSeconds = 10f;

        // GarbageCollector properties are static.
        private static ulong _originalSliceNs;
        /// <summary>
        /// Set on the first ApplyGc call, so _originalSliceNs holds the slice from before any
        /// change and can be restored later.
        /// </summary>
        private static bool _originalKnown;

        private static void StartCleanup(string reason)
        {
            var game = Game.instance;
            // A request made while an unload is tracked is ignored, not queued.
            if (game == null || _op != null)
            {
                return;
            }
            Plugin.Log.LogInfo($"Unloading unused assets ({reason})");
            _op = Resources.UnloadUnusedAssets();
            _opStarted = Time.realtimeSinceStartup;
            // The game's own cooldown then counts from this unload.
            LastCollect(game) = DateTime.Now;
            // An unload also satisfies a deferred hourly collection.
            _hourlyPending = false;
        }

        // ------------------------------------------------------------------ teleport

        [HarmonyPatch(typeof(Player), "UpdateTeleport")]
        [HarmonyPrefix]
        private static bool UpdateTeleport_Prefix(Player __instance)
        {
            // Only the local player with both settings on is affected; anything else runs the
            // game's method unchanged.
            if (!Settings.MemoryEnabled.Value || !Settings.CleanupOnTeleport.Value ||
                __instance != Player.m_localPlayer)
            {
                return true;
            }
            // Between teleports both flags are cleared, so the next teleport starts fresh.
            if (!Teleporting(__instance))
            {
                _teleportHandled = false;
                _teleportCleanupStarted = false;
                return true;
            }
            // Short teleports, and teleports whose unload already finished, pass through
            // untouched.
            if (!DistantTeleport(__instance) || _teleportHandled)
            {
                return true;
            }

            var target = TeleportTargetPos(__instance);
            // Until the timer passes 8 and the destination area reports ready, the game's method
            // runs as normal.
            if (TeleportTimer(__instance) > 8f && ZNetScene.instance != null &&
                ZNetScene.instance.IsAreaReady(target))
            {
                // Stops a second unload in the same teleport after the watchdog in Tick has
                // already nulled _op.
                if (_op == null && !_teleportCleanupStarted)
                {
                    StartCleanup("teleport");
                    _teleportCleanupStarted = true;
                }
                // If StartCleanup returned early because there is no game, this is false at once
                // and the teleport just continues.
                if (CleanupRunning())
                {
                    // The unload is still going - keep the player where they are instead of
                    // spawning them under a half-loaded area.
                    __instance.transform.position = target;
                    __instance.transform.rotation = TeleportTargetRot(__instance);
                    var body = Body(__instance);
                    if (body != null)
                    {
                        body.linearVelocity = Vector3.zero;
                    }
                    // Skipping the game's method keeps the teleport from finishing this frame; the
                    // position and rotation written above hold the player at the target with zero
                    // velocity.
                    return false;
                }
                // The unload is done or timed out, so the game's method runs and finishes the
                // teleport.
                _teleportHandled = true;
            }
            return true;
        }

        // ------------------------------------------------------------------ respawn

        [HarmonyPatch(typeof(Game), "_RequestRespawn")]
        [HarmonyPostfix]
        private static void RequestRespawn_Postfix()
        {
            var game = Game.instance;
            if (game == null)
            {
                return;
            }
            if (!Settings.MemoryEnabled.Value)
            {
                // Vanilla behaviour.
                return;
            }
            if (Settings.CleanupOnRespawn.Value)
            {
                // Example: with the last collection 25 min ago (more than 20), an unload starts.
                // At 10 min with nothing pending, it falls through to a plain GC.
                if (_hourlyPending || DateTime.Now - LastCollect(game) > VanillaCooldown)
                {
                    StartCleanup("respawn");
                    // Returning here means no extra GC runs on top of the unload.
                    return;
                }
            }
            if (Settings.GcOnLoadingScreen.Value)
            {
                CollectGarbage("respawn");
            }
        }

        /// <summary>
        /// Runs a full blocking GC.Collect and logs the time taken and the heap size before and
        /// after. Integer division by 1048576 truncates, so 1.9 MB shows as 1. Failures are only
        /// logged.
        /// </summary>
        private static void CollectGarbage(string reason)
        {
            try
            {
                long before = GC.GetTotalMemory(false);
                float t0 = Time.realtimeSinceStartup;
                GC.Collect();
                long after = GC.GetTotalMemory(false);
                Plugin.Log.LogInfo($"Garbage collection on loading screen ({reason}): " +
                    $"{(Time.realtimeSinceStartup - t0) * 1000f:0} ms, heap {before / 1048576} -> {after / 1048576} MB");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Garbage collection on loading screen failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Besides answering the question, this clears _op once the operation is done or
        /// MaxHoldSeconds have passed, which frees StartCleanup to run again.
        /// </summary>
        private static bool CleanupRunning()
        {
            if (_op == null)
            {
                return false;
            }
            if (_op.isDone || Time.realtimeSinceStartup - _opStarted > MaxHoldSeconds)
            {
                _op = null;
                return false;
            }
            return true;
        }

        // ------------------------------------------------------------------ hourly cleanup

        [HarmonyPatch(typeof(Game), "CollectResourcesCheckPeriodic")]
        [HarmonyPrefix]
        private static bool CollectResourcesCheckPeriodic_Prefix()
        {
            // While deferral is on, the game's periodic check is always skipped. Only the first
            // skip records the times, so the timeout counts from the earliest deferred request.
            if (!Settings.MemoryEnabled.Value || !Settings.DeferHourlyCleanup.Value)
            {
                return true;
            }
            if (!_hourlyPending)
            {
                _hourlyPending = true;
                _hourlyPendingSince = Time.realtimeSinceStartup;
                _hourlyPendingSinceDate = DateTime.Now;
            }
            return false;
        }

        /// <summary>Applies the incremental GC time slice, restoring the original when disabled.</summary>
        internal static void ApplyGc()
        {
            try
            {
                bool incremental = GarbageCollector.isIncremental;
                GarbageCollector.Mode mode = GarbageCollector.GCMode;
                // Without incremental GC the current slice is treated as 0.
                ulong current = incremental ? GarbageCollector.incrementalTimeSliceNanoseconds : 0UL;
                if (!_originalKnown)
                {
                    _originalSliceNs = current;
                    _originalKnown = true;
                    Plugin.Log.LogInfo($"GC mode: {mode}, incremental {incremental}, " +
                        $"time slice {current / 1e6:0.##} ms, mono heap {GC.GetTotalMemory(false) / 1048576} MB");
                }

                // A wanted value of 0, from the memory setting being off or the slice set to 0,
                // means restore the original.
                float wanted = Settings.MemoryEnabled.Value ? Settings.GcTimeSliceMs.Value : 0f;
                if (!incremental)
                {
                    if (wanted > 0)
                    {
                        Plugin.Log.LogWarning("IncrementalGcTimeSliceMs is set but this build does not " +
                            "use incremental GC - ignored.");
                    }
                    return;
                }
                // Example: 1.5 ms becomes 1,500,000 ns.
                ulong target = wanted > 0 ? (ulong)(wanted * 1e6f) : _originalSliceNs;
                // Nothing is written or logged when the value already matches.
                if (target == current)
                {
                    return;
                }
                GarbageCollector.incrementalTimeSliceNanoseconds = target;
                Plugin.Log.LogInfo($"GC time slice {current / 1e6:0.##} ms -> {target / 1e6:0.##} ms" +
                    (wanted > 0 ? "" : " (restored original)"));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"GC settings not available: {ex.Message}");
            }
        }

        internal static void Tick()
        {
            // Watchdog: never let the loading screen hang on a slow unload.
            CleanupRunning();

            if (!_hourlyPending)
            {
                return;
            }
            var game = Game.instance;
            // The last-collect time reached the deferral date, so some other path (StartCleanup or
            // the game itself) collected during the wait.
            if (game != null && LastCollect(game) >= _hourlyPendingSinceDate)
            {
                // Already collected another way during the wait.
                _hourlyPending = false;
                return;
            }
            // Example: DeferMaxMinutes 5 gives 300 s. The pending flag is cleared before the
            // game's own CollectResources is forced.
            if (Time.realtimeSinceStartup - _hourlyPendingSince > Settings.DeferMaxMinutes.Value * 60f)
            {
                _hourlyPending = false;
                game?.CollectResources(true);
            }
        }
    }
}
