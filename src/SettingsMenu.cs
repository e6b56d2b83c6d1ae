/*
 * Opens and closes the in-game settings window and stops the game from reacting to input while it
 * is open. Install hooks menu visibility, Menu.Show, both TakeInput paths, mouse delta and wheel,
 * and mouse capture. Each hook checks IsOpen, so they only act while the window is up. Toggle
 * holds config autosave off while open, saves once on close if MarkDirty was called, and may pause
 * the game. LiveApply collects the sections of changed entries and, once changes stop for 0.3 s,
 * runs each section's apply method again.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace LeanHeim;

internal static class SettingsMenu {
    internal static bool IsOpen { get; private set; }

    private static bool _savedAutoSave, _dirty, _paused;

    internal static void MarkDirty() => _dirty = true;

    internal static void Install(Harmony harmony) {
        var isVisible = AccessTools.Method(typeof(Menu), nameof(Menu.IsVisible));
        if (isVisible != null)
            harmony.Patch(isVisible, postfix: new HarmonyMethod(typeof(SettingsMenu), nameof(IsVisiblePostfix)));

        var show = AccessTools.Method(typeof(Menu), nameof(Menu.Show));
        // Only the parameterless Show overload is patched.
        if (show != null && show.GetParameters().Length == 0)
            harmony.Patch(show, prefix: new HarmonyMethod(typeof(SettingsMenu), nameof(ShowPrefix)));

        PatchTakeInput(harmony, typeof(PlayerController), "TakeInput");
        PatchTakeInput(harmony, typeof(Player), "TakeInput");

        var mouseDelta = AccessTools.Method(typeof(ZInput), nameof(ZInput.GetMouseDelta));
        var mouseWheel = AccessTools.Method(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel));

        if (mouseDelta != null)
            harmony.Patch(mouseDelta, postfix: new HarmonyMethod(typeof(SettingsMenu), nameof(MouseDeltaPostfix)));
        else Plugin.Log.LogWarning("Menu: ZInput.GetMouseDelta not found - the camera may turn while the menu is open.");

        if (mouseWheel != null)
            harmony.Patch(mouseWheel, postfix: new HarmonyMethod(typeof(SettingsMenu), nameof(MouseWheelPostfix)));

        var mouseCapture = AccessTools.Method(typeof(GameCamera), "UpdateMouseCapture");
        if (mouseCapture != null)
            harmony.Patch(mouseCapture, prefix: new HarmonyMethod(typeof(SettingsMenu), nameof(MouseCapturePrefix)));
        else Plugin.Log.LogWarning("Menu: GameCamera.UpdateMouseCapture not found - the mouse may stay locked while the menu is open.");
    }

    private static void PatchTakeInput(Harmony harmony, System.Type type, string name) {
        var m = AccessTools.Method(type, name);
        // The postfix writes a ref bool result, so only a parameterless method returning bool is
        // patched; anything else is logged and skipped.
        if (m == null || m.ReturnType != typeof(bool) || m.GetParameters().Length != 0) {
            Plugin.Log.LogWarning($"Menu: {type.Name}.{name} not found - game input is not blocked by that path.");
            return;
        }
        harmony.Patch(m, postfix: new HarmonyMethod(typeof(SettingsMenu), nameof(TakeInputPostfix)));
    }

    private static void TakeInputPostfix(ref bool __result) {
        // While open, TakeInput reports false, so that input path does not reach the game.
        if (IsOpen) __result = false;
    }

    private static void IsVisiblePostfix(ref bool __result) {
        // While open, the game's menu reports itself as visible.
        if (IsOpen) __result = true;
    }

    /// <summary>
    /// A Show call while the window is open closes the window and skips the game's own Show.
    /// </summary>
    private static bool ShowPrefix() {
        if (!IsOpen) return true;
        Close();
        return false;
    }

    private static void MouseDeltaPostfix(ref Vector2 __result) {
        if (IsOpen) __result = Vector2.zero;
    }

    private static void MouseWheelPostfix(ref float __result) {
        if (IsOpen) __result = 0f;
    }

    private static bool MouseCapturePrefix() {
        if (!IsOpen) return true;
        // Keeps the cursor unlocked and visible and skips the camera's own capture logic.
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        return false;
    }

    internal static void Toggle() {
        IsOpen = !IsOpen;
        var cfg = Plugin.Instance.Config;
        if (IsOpen) {
            // The autosave flag is restored on close, or right away when opening fails, so entry
            // changes made meanwhile are not each written to disk.
            _savedAutoSave = cfg.SaveOnConfigSet;
            cfg.SaveOnConfigSet = false;
            if (!NativeMenu.TryOpen()) {
                Plugin.Log.LogError("Menu: could not build the settings window from the game's UI (see the warning above).");
                IsOpen = false;
                cfg.SaveOnConfigSet = _savedAutoSave;
                return;
            }
            // Pauses only if the setting is on, a local player exists and the game is not already
            // paused. _paused records that this class paused it, so closing unpauses only its own
            // pause.
            if (Settings.MenuPausesGame.Value && Player.m_localPlayer != null && !Game.IsPaused()) {
                Game.Pause();
                _paused = true;
            }
        } else {
            NativeMenu.Hide();
            if (_paused) Game.Unpause();
            _paused = false;
            cfg.SaveOnConfigSet = _savedAutoSave;
            // A single save on close covers all changes marked while the window was open.
            if (_dirty) cfg.Save();
            _dirty = false;
        }
    }

    internal static void Close() {
        if (IsOpen) Toggle();
    }
}

// Reacts to entry changes in every source (this menu, the BepInEx config manager, a .cfg file).
internal static class LiveApply {
    /// <summary>
    /// A set, so many changes in one section trigger one apply.
    /// </summary>
    private static readonly HashSet<string> Pending = [];
    private static float _lastChange;
    private const float Delay = 0.3f;

    internal static void Init(ConfigFile cfg) {
        // The handler only records the section and the time; the work is left to Tick.
        cfg.SettingChanged += (_, e) => {
            Pending.Add(e.ChangedSetting.Definition.Section);
            _lastChange = Time.unscaledTime;
        };
    }

    internal static void Tick() {
        // Debounce: with changes at 10.0 s and 10.2 s, the first Tick at or after 10.5 s applies
        // both.
        if (Pending.Count == 0 || Time.unscaledTime - _lastChange < Delay) return;
        foreach (var section in Pending)
            switch (section) {
                case "2 - Weather": Patches.WeatherPatches.ReapplyAll(); break;
                case "3 - Lights": Patches.LightPatches.ReapplyAll(); break;
                case "4 - Rendering": Patches.RenderingPatches.Reapply(); break;
                case "5 - Low-end GPU": Patches.GpuPatches.Reapply(); break;
                case "9 - Engine": Patches.EnginePatches.ApplyCollisionCallbacks(); break;
                case "8 - Memory": Patches.MemoryPatches.ApplyGc(); break;
            }
        Pending.Clear();
    }
}
