/*
 * Patches the game's building wear and support code in three ways. Around each UpdateWear call, a
 * prefix records the piece in thread-static fields. A transpiler reroutes that method's
 * Time.deltaTime reads to SnowDeltaTime and its ZDO.Set(int, float) calls to SetFloat, and the
 * postfix puts back a snow value whose write was skipped, then clears the state. The updater's
 * once-a-second cover pass is replaced by one spread over frames in batches, tracked by the shared
 * _passIndex. UpdateSupport's parent-piece lookups go through a cache keyed by collider instance
 * ID, whose hit and miss counts SupportCacheReport prints and resets.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace LeanHeim.Patches;

[HarmonyPatch]
static class WearNTearPatches
{
    // Snow values between 0 and 1 closer than this step to the stored one are not written to the ZDO.
    private const float SnowWriteStep = 0.02f;

    /// <summary>
    /// Set only between UpdateWear's prefix and postfix, so SnowDeltaTime and SetFloat know which
    /// piece they run for; outside that window it is null and both fall back to the plain behavior.
    /// </summary>
    [ThreadStatic] private static WearNTear _current;
    /// <summary>
    /// When SetFloat drops a snow write, this flag and the value below let the postfix copy that
    /// value into m_snowBuildup.
    /// </summary>
    [ThreadStatic] private static bool _snowWriteSkipped;
    [ThreadStatic] private static float _snowSkippedValue;
    /// <summary>
    /// Weak keys, so an entry does not keep a destroyed piece alive.
    /// </summary>
    private static readonly ConditionalWeakTable<WearNTear, SnowState> SnowStates = new();
    /// <summary>
    /// Refs to the updater's private sleep times, read and written by UpdateWearNTear_Prefix to
    /// follow the native schedule.
    /// </summary>
    private static readonly AccessTools.FieldRef<WearNTearUpdater, float> SleepUntil =
        AccessTools.FieldRefAccess<WearNTearUpdater, float>("m_sleepUntil");
    private static readonly AccessTools.FieldRef<WearNTearUpdater, float> SleepUntilNext =
        AccessTools.FieldRefAccess<WearNTearUpdater, float>("m_sleepUntilNext");
    private static readonly int AshlandsWearTextureId = Shader.PropertyToID("_AshlandsWearTexture");

    /// <summary>
    /// On reaching this size the whole collider cache is cleared, not trimmed.
    /// </summary>
    private const int MaxCachedColliders = 200000;

    /// <summary>
    /// Index of the next piece in the running spread cover pass, or -1 when no pass is running.
    /// </summary>
    private static int _passIndex = -1;

    private sealed class SnowState
    {
        /// <summary>
        /// Negative means the piece has not been timed yet; its first call then counts as one
        /// second.
        /// </summary>
        public float LastUpdateTime = -1f;
    }

    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.UpdateWear))]
    [HarmonyPrefix]
    static void UpdateWear_Prefix(WearNTear __instance)
    {
        _current = __instance;
        _snowWriteSkipped = false;
    }

    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.UpdateWear))]
    [HarmonyPostfix]
    static void UpdateWear_Postfix(WearNTear __instance)
    {
        // Only when SetFloat dropped the write does the computed value go into m_snowBuildup; the
        // flag is cleared so the next piece starts fresh.
        if (_snowWriteSkipped)
            __instance.m_snowBuildup = _snowSkippedValue;
        _snowWriteSkipped = false;
        _current = null;
    }

    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.UpdateWear))]
    [HarmonyTranspiler]
    static IEnumerable<CodeInstruction> UpdateWear_Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        // SnowDeltaTime takes no arguments and SetFloat takes the ZDO plus the same two arguments,
        // so each swapped call leaves the stack as before; labels move so branches still land on
        // the new call.
        var getDeltaTime = AccessTools.PropertyGetter(typeof(Time), nameof(Time.deltaTime));
        var zdoSetFloat = AccessTools.Method(typeof(ZDO), nameof(ZDO.Set), new[] { typeof(int), typeof(float) });
        var ourDelta = AccessTools.Method(typeof(WearNTearPatches), nameof(SnowDeltaTime));
        var ourSet = AccessTools.Method(typeof(WearNTearPatches), nameof(SetFloat));
        int replacedDelta = 0, replacedSet = 0;
        foreach (var instruction in instructions)
        {
            if (instruction.Calls(getDeltaTime))
            {
                yield return new CodeInstruction(OpCodes.Call, ourDelta).MoveLabelsFrom(instruction);
                replacedDelta++;
            }
            else if (instruction.Calls(zdoSetFloat))
            {
                yield return new CodeInstruction(OpCodes.Call, ourSet).MoveLabelsFrom(instruction);
                replacedSet++;
            }
            else
            {
                yield return instruction;
            }
        }
        // If either call is not found, that part is left unpatched and only a warning is logged.
        if (replacedDelta == 0 || replacedSet == 0)
            Plugin.Log.LogWarning($"WearNTear.UpdateWear changed in this game version (deltaTime {replacedDelta}, ZDO.Set {replacedSet}); snow fix partially inactive.");
    }

    private static float SnowDeltaTime()
    {
        var wnt = _current;
        if (wnt == null || !Settings.BuildingsEnabled.Value || !Settings.SnowFixFps.Value)
            return Time.deltaTime;
        var state = SnowStates.GetOrCreateValue(wnt);
        float now = Time.time;
        // Snow growth uses the time since this piece's last update instead of the frame time.
        // Example: last update 0.8 s ago with a reference of 30 gives 0.8 / 30 ≈ 0.027. Gaps above
        // 5 s count as 5.
        float elapsed = state.LastUpdateTime < 0f ? 1f : Mathf.Clamp(now - state.LastUpdateTime, 0f, 5f);
        state.LastUpdateTime = now;
        return elapsed / Settings.SnowReferenceFps.Value;
    }

    private static void SetFloat(ZDO zdo, int hash, float value)
    {
        // Only snow values strictly between 0 and 1 can be skipped, so empty and full states
        // always reach the ZDO. Example: stored 0.50, new 0.515 differs by 0.015 and is skipped;
        // 0.53 differs by 0.03 and is written. A skipped value still goes into m_snowBuildup, so
        // small steps add up until the gap reaches the step.
        if (_current != null && Settings.BuildingsEnabled.Value &&
            Settings.SnowQuantizeWrites.Value && hash == ZDOVars.s_snow && value > 0f && value < 1f)
        {
            float current = zdo.GetFloat(hash, 0f);
            if (Mathf.Abs(value - current) < SnowWriteStep)
            {
                _snowWriteSkipped = true;
                _snowSkippedValue = value;
                return;
            }
        }
        zdo.Set(hash, value);
    }

    [HarmonyPatch(typeof(WearNTearUpdater), nameof(WearNTearUpdater.UpdateWearNTear))]
    [HarmonyPrefix]
    static bool UpdateWearNTear_Prefix(WearNTearUpdater __instance, float deltaTime, float time)
    {
        // With the feature off, a pass still running is finished at once before the native method
        // runs.
        if (!Settings.BuildingsEnabled.Value || !Settings.SpreadCoverPass.Value)
        {
            if (_passIndex >= 0) FinishPass(deltaTime);
            return true;
        }

        // Every frame first advances a running pass by one batch.
        if (_passIndex >= 0)
            ContinuePass(deltaTime);

        // Scheduling matches the native one: whole pass once per second for the whole world.
        if (!SleepUntilNext(__instance).Equals(SleepUntil(__instance)))
            return true;
        // This prefix takes over only when the two sleep times are equal. It then sets the next
        // time one second ahead and returns false, which skips the native method.
        SleepUntilNext(__instance) = time + 1f;
        Shader.SetGlobalTexture(AshlandsWearTextureId, __instance.m_ashlandsWearTexture);

        if (_passIndex >= 0)
            FinishPass(deltaTime);   // a new pass would start before one finished; rare
        // A new pass starts at index 0, and its first batch runs in this same frame.
        _passIndex = 0;
        ContinuePass(deltaTime);
        return false;
    }

    private static void ContinuePass(float deltaTime)
    {
        // The list is read again for each batch, so a pass covers whatever sits at each index when
        // its batch runs.
        var list = WearNTear.GetAllInstances();
        // The batch is at least 1, so a pass always moves forward. Example: 1000 pieces at 300 per
        // frame run 0–299, 300–599, 600–899 and 900–999, and then _passIndex becomes -1.
        int batch = Mathf.Max(Settings.CoverPassPiecesPerFrame.Value, 1);
        int end = Mathf.Min(_passIndex + batch, list.Count);
        float shaderTime = Time.time;
        for (int i = _passIndex; i < end; i++)
        {
            var wnt = list[i];
            if (wnt == null) continue;
            // Disabled pieces skip cover but still get their Ashlands material values.
            if (wnt.enabled)
                wnt.UpdateCover(deltaTime);
            wnt.UpdateAshlandsMaterialValues(shaderTime);
        }
        _passIndex = end >= list.Count ? -1 : end;
    }

    private static void FinishPass(float deltaTime)
    {
        // Runs all remaining batches in one go.
        while (_passIndex >= 0)
            ContinuePass(deltaTime);
    }

    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.UpdateSupport))]
    [HarmonyTranspiler]
    static IEnumerable<CodeInstruction> UpdateSupport_Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var ourLookup = AccessTools.Method(typeof(WearNTearPatches), nameof(ParentPiece));
        int replaced = 0;
        foreach (var instruction in instructions)
        {
            // Matches the parameterless GetComponentInParent<WearNTear>; the instance already on
            // the stack becomes ParentPiece's argument, and exception blocks move with the call.
            if (instruction.operand is MethodInfo method && method.Name == nameof(Component.GetComponentInParent) &&
                method.IsGenericMethod && method.GetGenericArguments()[0] == typeof(WearNTear) &&
                method.GetParameters().Length == 0)
            {
                yield return new CodeInstruction(OpCodes.Call, ourLookup)
                    .MoveLabelsFrom(instruction).MoveBlocksFrom(instruction);
                replaced++;
            }
            else
            {
                yield return instruction;
            }
        }
        if (replaced == 0)
            Plugin.Log.LogWarning("WearNTear.UpdateSupport changed in this game version; support lookup cache inactive.");
    }

    /// <summary>
    /// Counts since the last SupportCacheReport.
    /// </summary>
    internal static long SupportCacheHits, SupportCacheMisses;

    /// <summary>
    /// Null results are cached too, so colliders with no parent piece also count as hits.
    /// </summary>
    private static readonly Dictionary<int, WearNTear> PieceByCollider = new();

    private static WearNTear ParentPiece(Component collider)
    {
        // With the cache off, the plain lookup runs and nothing is counted.
        if (!Settings.BuildingsEnabled.Value || !Settings.CacheSupportLookups.Value)
            return collider.GetComponentInParent<WearNTear>();
        int id = collider.GetInstanceID();
        if (PieceByCollider.TryGetValue(id, out var piece))
        {
            SupportCacheHits++;
            return piece;
        }
        SupportCacheMisses++;
        piece = collider.GetComponentInParent<WearNTear>();
        if (PieceByCollider.Count >= MaxCachedColliders)
            PieceByCollider.Clear();
        PieceByCollider[id] = piece;
        return piece;
    }

    internal static string SupportCacheReport()
    {
        long total = SupportCacheHits + SupportCacheMisses;
        // Null when no lookups happened since the last report. Example: 900 hits and 100 misses
        // print 90%; both counters then reset.
        if (total == 0) return null;
        string line = $"  Support lookup cache: {PieceByCollider.Count} colliders, hits {SupportCacheHits} ({100.0 * SupportCacheHits / total:0}%), misses {SupportCacheMisses}";
        SupportCacheHits = SupportCacheMisses = 0;
        return line;
    }
}
