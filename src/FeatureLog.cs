/*
 * Collects string callbacks and, when Tick is called repeatedly, logs each callback's non-null
 * result once per configured real-time interval.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LeanHeim;

internal static class FeatureLog
{
    private static readonly List<Func<string>> Reporters = new List<Func<string>>();

    private static float _next;

    internal static void Register(Func<string> reporter)
    {
        Reporters.Add(reporter);
    }

    internal static void Tick()
    {
        if (Reporters.Count == 0)
        {
            return;
        }

        float now = Time.realtimeSinceStartup;
        // Zero means the timer is not yet armed, so the first Tick only schedules a report.
        if (_next == 0f)
        {
            _next = now + Settings.FeatureLogInterval.Value;
            return;
        }

        // If the interval setting shrinks, the pending deadline is pulled forward instead of
        // waiting out the old one.
        _next = Mathf.Min(_next, now + Settings.FeatureLogInterval.Value);
        if (now < _next)
        {
            return;
        }

        _next = now + Settings.FeatureLogInterval.Value;
        foreach (Func<string> r in Reporters)
        {
            string line = r();
            // A reporter returns null to skip this round.
            if (line != null)
            {
                Plugin.Log.LogInfo(line);
            }
        }
    }
}
