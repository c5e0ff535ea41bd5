// Stand-in for Unity's Input and KeyCode, fed by the caller (tests, examples/Play): see README.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Input state is kept in static sets: Set marks a control pressed or released only when its
    /// held state really changes, and EndFrame clears those one-frame marks.
    /// </summary>
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2
    }

    // Buttons are kept by name (string), keys by KeyCode and mouse buttons by number (int).
    public static class Input
    {
        static readonly HashSet<object> held = new HashSet<object>();
        static readonly HashSet<object> pressed = new HashSet<object>();
        static readonly HashSet<object> released = new HashSet<object>();
        static readonly Dictionary<string, float> axes = new Dictionary<string, float>();

        public static Vector3 mousePosition { get; private set; }

        public static bool GetButton(string buttonName) { return held.Contains(buttonName); }
        public static bool GetButtonDown(string buttonName) { return pressed.Contains(buttonName); }
        public static bool GetKey(KeyCode key) { return held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return pressed.Contains(key); }
        public static bool GetMouseButton(int button) { return held.Contains(button); }
        public static bool GetMouseButtonDown(int button) { return pressed.Contains(button); }
        public static bool GetMouseButtonUp(int button) { return released.Contains(button); }

        /// <summary>
        /// An axis that was never set reads 0 here, unlike Unity, which throws for an axis that is
        /// not set up.
        /// </summary>
        public static float GetAxis(string axisName)
        {
            float v;
            return axes.TryGetValue(axisName, out v) ? v : 0f;
        }

        public static void SetButton(string name, bool down) { Set(name, down); }
        public static void SetKey(KeyCode key, bool down) { Set(key, down); }
        public static void SetMouseButton(int button, bool down) { Set(button, down); }

        // "Mouse X"/"Mouse Y" are this frame's deltas (zeroed by EndFrame); other axes persist.
        public static void SetAxis(string name, float value) { axes[name] = value; }
        public static void SetMousePosition(Vector3 p) { mousePosition = p; }

        static void Set(object control, bool down)
        {
            if (down && held.Add(control)) pressed.Add(control);
            else if (!down && held.Remove(control)) released.Add(control);
        }

        internal static void EndFrame()
        {
            pressed.Clear();
            released.Clear();
            axes.Remove("Mouse X");
            axes.Remove("Mouse Y");
        }
    }
}
