// Stand-in for the Unity engine's player loop, time, input, cursor, screen and system info. The host (example/
// or a test) sets the input for a frame and calls Engine.Step with the frame's length; Engine.Step is the
// stand-in's own entry point, not the engine's.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class Engine
    {
        static double s_time, s_fixedTime;
        static Vector3 s_lastMousePosition;

        /// <summary>
        /// One frame: advances Time, runs as many physics steps as fit, then Update, LateUpdate and the
        /// destroys of the frame. The keys and the wheel of the frame are cleared after it.
        /// </summary>
        public static void Step(float seconds)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = seconds;
            Time.unscaledTime += seconds;
            Time.realtimeSinceStartup += seconds;
            Time.deltaTime = Mathf.Min(seconds, Time.maximumDeltaTime) * Time.timeScale;
            s_time += Time.deltaTime;
            Time.time = (float)s_time;
            Input.mousePositionDelta = Input.mousePosition - s_lastMousePosition;
            s_lastMousePosition = Input.mousePosition;

            while (Time.fixedDeltaTime > 0f && s_fixedTime + Time.fixedDeltaTime <= s_time + 1e-6)
            {
                s_fixedTime += Time.fixedDeltaTime;
                Broadcast("FixedUpdate");
            }
            Broadcast("Update");
            Broadcast("LateUpdate");
            Object.DestroyPending();
            Input.keysDown.Clear();
            Input.mouseScrollDelta = Vector2.zero;
        }

        static void Broadcast(string message)
        {
            foreach (GameObject g in GameObject.s_all.ToArray())
                if (!g.m_destroyed && g.activeInHierarchy)
                    foreach (Component c in g.m_components.ToArray())
                        c.Tick(message);
        }
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static float timeScale { get; set; } = 1f;
    }

    /// <summary>What the host sets for the coming frame.</summary>
    public static class Input
    {
        public static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();
        public static Vector3 mousePosition;
        public static Vector2 mouseScrollDelta;
        public static Vector3 mousePositionDelta { get; internal set; }

        public static bool GetKeyDown(KeyCode key) => keysDown.Contains(key);
    }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, Delete, Insert, Home, End, PageUp, PageDown,
        UpArrow, DownArrow, LeftArrow, RightArrow, LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState;
        public static bool visible = true;
    }

    public static class Screen
    {
        public static int width = 1920;
        public static int height = 1080;
    }

    public static class SystemInfo
    {
        /// <summary>Null when the process was started with -nographics, as a dedicated server is.</summary>
        public static GraphicsDeviceType graphicsDeviceType =
            Array.IndexOf(Environment.GetCommandLineArgs(), "-nographics") > 0 ? GraphicsDeviceType.Null : GraphicsDeviceType.Vulkan;
    }

    public static class Debug
    {
        public static void LogException(Exception e) => Console.Error.WriteLine(e);
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null, Direct3D11, Direct3D12, OpenGLCore, Vulkan, Metal }
}
