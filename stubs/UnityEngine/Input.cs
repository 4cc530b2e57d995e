// Stand-in for the Unity engine API (not Unity): keyboard and mouse as a device fed by the player's input script, the cursor and the screen.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Return = 13, Escape = 27, Space = 32, Alpha1 = 49, Alpha2 = 50, Alpha3 = 51, Alpha4 = 52,
        A = 97, B = 98, D = 100, E = 101, F = 102, H = 104, J = 106, M = 109, R = 114, S = 115, W = 119,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, Mouse0 = 323, JoystickButton7 = 337
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    // The window: Unity's -screen-width and -screen-height flags, else 1920x1080.
    public static class Screen
    {
        public static int width { get; } = Flag("-screen-width", 1920);
        public static int height { get; } = Flag("-screen-height", 1080);
        public static bool fullScreen { get; set; } = true;
        static int Flag(string name, int fallback)
        {
            string[] a = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(a, name);
            return i >= 0 && i + 1 < a.Length && int.TryParse(a[i + 1], out int v) && v > 0 ? v : fallback;
        }
    }

    public static class Input
    {
        // Unity's default Input Manager scales mouse movement by 0.1 for the "Mouse X" and "Mouse Y" axes.
        const float MouseSensitivity = 0.1f;
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), before = new HashSet<KeyCode>();
        static Vector2 motion;
        // The pointer in screen pixels, origin at the top left (the GUI convention).
        internal static Vector2 pointer = new Vector2(Screen.width / 2f, Screen.height / 2f);

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => held.Contains(key) && !before.Contains(key);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static float GetAxisRaw(string axisName)
        {
            if (axisName == "Mouse X") return motion.x * MouseSensitivity;
            if (axisName == "Mouse Y") return motion.y * MouseSensitivity;
            throw new System.ArgumentException("Input Axis " + axisName + " is not setup.");
        }

        // The first keyboard key that went down this frame (KeyCode.None if none did).
        internal static KeyCode KeyDownThisFrame()
        {
            foreach (KeyCode k in held) if (k != KeyCode.Mouse0 && !before.Contains(k)) return k;
            return KeyCode.None;
        }

        // Called by the frame loop at the start of each frame: the keys held now against last frame give the down edges;
        // the mouse movement fed since the last frame lasts this frame and moves the pointer unless the cursor is locked.
        internal static void NextFrame()
        {
            before.Clear(); before.UnionWith(held);
            held.Clear(); held.UnionWith(InputFeed.held);
            motion = InputFeed.motion; InputFeed.motion = Vector2.zero;
            pointer = Cursor.lockState == CursorLockMode.Locked ? new Vector2(Screen.width / 2f, Screen.height / 2f)
                : new Vector2(Mathf.Clamp(pointer.x + motion.x, 0, Screen.width), Mathf.Clamp(pointer.y - motion.y, 0, Screen.height));
        }
    }

    // What the player's input script (and the tests) feed the devices with; it takes effect from the next frame.
    public static class InputFeed
    {
        internal static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        internal static Vector2 motion;
        internal static string typed = "";
        internal static readonly Queue<string> clicks = new Queue<string>();

        public static void Hold(params KeyCode[] keys) { held.UnionWith(keys); }
        public static void Release(params KeyCode[] keys) { held.ExceptWith(keys); }
        public static void ReleaseAll() { held.Clear(); }
        // A fresh world starts with no key held, nothing typed or clicked, and a free cursor.
        internal static void Reset() { ReleaseAll(); typed = ""; clicks.Clear(); Cursor.lockState = CursorLockMode.None; }
        // Mouse movement in pixels (dy up); "Mouse X"/"Mouse Y" report it scaled by 0.1 for one frame.
        public static void Look(float dx, float dy) { motion += new Vector2(dx, dy); }
        // Text typed into the focused IMGUI text field during the next OnGUI pass.
        public static void Type(string text) { typed += text; }
        // Presses the IMGUI control with this caption during the next OnGUI pass (one click a pass).
        public static void Click(string caption) { clicks.Enqueue(caption); }
    }
}
