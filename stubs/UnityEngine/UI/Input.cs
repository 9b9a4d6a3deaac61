// Stand-in for the engine's keyboard and mouse (Input, KeyCode, Cursor): the host or a test presses keys; a press counts as "down" in the next frame.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>The keys the project names (letters, top-row digits, function keys and a few others); the ranges A-Z, Alpha0-Alpha9 and F1-F12 are contiguous.</summary>
    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftShift, LeftControl, LeftAlt, Mouse0, Mouse1, Mouse2
    }

    public static partial class Input
    {
        static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        static readonly Dictionary<KeyCode, int> s_down = new Dictionary<KeyCode, int>(), s_up = new Dictionary<KeyCode, int>();
        static Vector2 s_scroll;
        static int s_scrollFrame = -1;

        /// <summary>The pointer in screen pixels.</summary>
        public static Vector3 mousePosition { get; set; }
        /// <summary>This frame's wheel movement.</summary>
        public static Vector2 mouseScrollDelta => s_scrollFrame == Time.frameCount ? s_scroll : Vector2.zero;

        public static bool GetKey(KeyCode key) => s_held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_down.TryGetValue(key, out int frame) && frame == Time.frameCount;
        public static bool GetKeyUp(KeyCode key) => s_up.TryGetValue(key, out int frame) && frame == Time.frameCount;
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);

        /// <summary>Forgets every key and button (a new session of the engine).</summary>
        public static void ResetInputAxes() { s_held.Clear(); s_down.Clear(); s_up.Clear(); s_scrollFrame = -1; }

        // ---- the keyboard and mouse (driven by the host or a test) ----

        /// <summary>Presses a key: it is down in the next frame and held until released.</summary>
        public static void PressKey(KeyCode key) { s_held.Add(key); s_down[key] = Time.frameCount + 1; }
        /// <summary>Releases a key: it is up in the next frame.</summary>
        public static void ReleaseKey(KeyCode key) { if (s_held.Remove(key)) s_up[key] = Time.frameCount + 1; }
        /// <summary>Presses and releases a key: down in the next frame, released in the one after.</summary>
        public static void TapKey(KeyCode key) { PressKey(key); s_held.Remove(key); s_up[key] = Time.frameCount + 2; }
        public static void PressMouseButton(int button) => PressKey(KeyCode.Mouse0 + button);
        public static void ReleaseMouseButton(int button) => ReleaseKey(KeyCode.Mouse0 + button);
        /// <summary>Turns the wheel: the movement counts in the next frame.</summary>
        public static void Scroll(float delta) { s_scroll = new Vector2(0f, delta); s_scrollFrame = Time.frameCount + 1; }
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static partial class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }
}
