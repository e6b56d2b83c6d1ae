using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace LeanHeim.Tests;

/// <summary>
/// Loads the plug-in as the mod loader does, into the game's world, as a fresh process would: every static of
/// the plug-in and of the stand-ins starts anew. Then it runs the game's frames.
/// </summary>
public sealed class Host : IDisposable
{
    public const string CfgPath = "BepInEx/config/" + Plugin.Guid + ".cfg";
    public readonly List<string> Log = new();
    public readonly GameObject PluginObject;

    /// <summary>Every static field of the plug-in and the stand-ins, with its value when the process began.</summary>
    static readonly List<(FieldInfo Field, object Start)> Statics = new();

    static Host()
    {
        foreach (Type t in typeof(Plugin).Assembly.GetTypes().Concat(typeof(GameObject).Assembly.GetTypes()).Where(t => !t.ContainsGenericParameters))
        {
            RuntimeHelpers.RunClassConstructor(t.TypeHandle);
            foreach (FieldInfo f in t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                if (!f.IsLiteral) Statics.Add((f, f.GetValue(null)));
        }
    }

    public Host(string cfg = null, bool headless = false)
    {
        new Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
        // As a new process: collections held for good are emptied, and every other static gets its first value
        // back, or a new object of its kind.
        foreach ((FieldInfo f, object start) in Statics)
        {
            if (f.IsInitOnly) f.GetValue(null)?.GetType().GetMethod("Clear", Type.EmptyTypes)?.Invoke(f.GetValue(null), null);
            else f.SetValue(null, start == null || start is string || f.FieldType.IsValueType ? start : Activator.CreateInstance(start.GetType(), true));
        }
        ManualLogSource.LineWritten += Log.Add;
        if (Directory.Exists("BepInEx")) Directory.Delete("BepInEx", true);
        if (cfg != null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CfgPath));
            File.WriteAllText(CfgPath, cfg);
        }
        if (headless) SystemInfo.graphicsDeviceType = GraphicsDeviceType.Null;
        PluginObject = new GameObject("BepInEx_Manager");
        PluginObject.AddComponent<Plugin>();
        GameWorld.Create();
    }

    public void Frames(int count, float seconds = 1f / 60f)
    {
        for (int i = 0; i < count; i++) Engine.Step(seconds);
    }

    /// <summary>The key is down in the next frame.</summary>
    public void Press(KeyCode key)
    {
        Input.keysDown.Add(key);
        Engine.Step(1f / 60f);
    }

    public int Count(string part) => Log.Count(l => l.Contains(part));

    public static IEnumerable<MethodBase> OurPatches() =>
        Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid)).ToList();

    public void Dispose()
    {
        UnityEngine.Object.Destroy(PluginObject);
        Engine.Step(1f / 60f);
    }
}
