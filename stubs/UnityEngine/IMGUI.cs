// Stand-in for Unity's immediate-mode GUI (nothing drawn; clicks and typing are fed by the caller): see README.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// These IMGUI types draw nothing: GUILayout answers Button and text fields only from
    /// caller-queued input, and its layout and sizing calls do nothing or return empty options.
    /// </summary>
    public class GUIStyle
    {
    }

    public class GUISkin : Object
    {
        public GUIStyle box = new GUIStyle();
    }

    public sealed class GUILayoutOption
    {
    }

    public static class GUI
    {
        public static GUISkin skin = new GUISkin();
    }

    // Feeding rule: QueueClick(label) makes the next Button with that label answer true; Type(label, text) makes the
    // next TextField/PasswordField drawn after the Label with that text return it. Both are consumed on use, and
    // dropped at the end of the frame (the next OnGUI pass) when nothing drew them.
    public static class GUILayout
    {
        static readonly List<string> clicks = new List<string>();
        static readonly Dictionary<string, string> typed = new Dictionary<string, string>();
        static string lastLabel;

        public static void QueueClick(string label)
        {
            clicks.Add(label);
        }

        public static void Type(string label, string text)
        {
            typed[label] = text;
        }

        internal static void EndFrame()
        {
            clicks.Clear();
            typed.Clear();
            lastLabel = null;
        }

        public static void Label(string text, params GUILayoutOption[] options)
        {
            lastLabel = text;
        }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            lastLabel = text;
        }

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            return clicks.Remove(text);
        }

        public static string TextField(string text, params GUILayoutOption[] options)
        {
            return TextField(text, int.MaxValue, options);
        }

        public static string TextField(string text, int maxLength, params GUILayoutOption[] options)
        {
            string t;
            if (lastLabel != null && typed.TryGetValue(lastLabel, out t))
            {
                typed.Remove(lastLabel);
                text = t.Length > maxLength ? t.Substring(0, maxLength) : t;
            }
            lastLabel = null;
            return text;
        }

        public static string PasswordField(string password, char maskChar, params GUILayoutOption[] options)
        {
            return TextField(password, int.MaxValue, options);
        }

        public static string TextArea(string text, params GUILayoutOption[] options)
        {
            return TextField(text, int.MaxValue, options);
        }

        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        /// <summary>
        /// Returns the scroll position unchanged, unlike Unity, which returns it moved by any
        /// scrolling the user did.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, GUIStyle style, params GUILayoutOption[] options) { return scrollPosition; }
        public static void EndScrollView() { }
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        public static GUILayoutOption Width(float width) { return new GUILayoutOption(); }
        public static GUILayoutOption MinWidth(float minWidth) { return new GUILayoutOption(); }
        public static GUILayoutOption MaxWidth(float maxWidth) { return new GUILayoutOption(); }
    }
}
