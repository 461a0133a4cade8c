// Stand-in for the Unity engine's immediate-mode GUI layout. Nothing is drawn: each call is recorded (stub-only GUILayout.Drawn,
// lines "[button] X" and "label X"), and GUILayout.PressNext(label) makes the next Button(label) call return true once.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GUILayoutOption
    {
        internal GUILayoutOption(string kind, object value) { }
    }

    public static class GUILayout
    {
        private static readonly List<string> s_pending = new List<string>();
        public static readonly List<string> Drawn = new List<string>();

        // Stub-only: the next Button with this label reports a click (once).
        public static void PressNext(string label) => s_pending.Add(label);
        // Stub-only: forgets what was drawn and any pending presses.
        public static void Clear() { Drawn.Clear(); s_pending.Clear(); }

        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption("expandWidth", expand);
        public static GUILayoutOption Height(float height) => new GUILayoutOption("height", height);

        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }

        public static void Label(string text, params GUILayoutOption[] options) => Drawn.Add("label " + text);

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            Drawn.Add("[button] " + text);
            return s_pending.Remove(text);
        }
    }
}
