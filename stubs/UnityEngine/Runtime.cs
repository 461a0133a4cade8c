// Stand-in for the Unity engine's Time, Input (with stub-only Press/Hold/Scroll), KeyCode, Cursor, Screen and Debug.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        private static readonly Stopwatch s_clock = Stopwatch.StartNew();
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float realtimeSinceStartup => (float)s_clock.Elapsed.TotalSeconds;

        /// <summary>
        /// time and deltaTime move only when Advance is called and stay 0 until then, unlike Unity,
        /// where the engine advances them each frame.
        /// </summary>
        internal static void Advance(float dt) { deltaTime = dt; time += dt; }
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();
        private static float s_scroll;

        public static Vector2 mouseScrollDelta => new Vector2(0f, s_scroll);

        // Stub-only: the key is down until the end of the next frame (GetKeyDown and GetKey true during it).
        public static void Press(KeyCode key) => s_down.Add(key);
        // Stub-only: the key stays down until released with Hold(key, false).
        public static void Hold(KeyCode key, bool down)
        {
            if (down) { if (s_held.Add(key)) s_down.Add(key); }
            else s_held.Remove(key);
        }
        // Stub-only: mouseScrollDelta.y for the next frame.
        public static void Scroll(float y) => s_scroll += y;

        internal static void EndFrame()
        {
            s_down.Clear();
            s_scroll = 0f;
        }

        public static bool GetKey(KeyCode key) => s_held.Contains(key) || s_down.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39, LeftParen = 40, RightParen = 41,
        Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126, Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268, KeypadMinus = 269, KeypadPlus = 270, KeypadEnter = 271, KeypadEquals = 272,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306,
        RightAlt = 307, LeftAlt = 308, RightCommand = 309, RightApple = 309, LeftCommand = 310, LeftApple = 310, LeftWindows = 311, RightWindows = 312,
        AltGr = 313, Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }

    public enum CursorLockMode { None, Locked }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Screen
    {
        /// <summary>
        /// Settable in this stub; in Unity width and height are read-only and follow the window.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Debug
    {
        public static void LogException(Exception e) => Write("Exception", e);
        /// <summary>
        /// Writes to standard output as "[Unity Exception] " plus the exception, where Unity sends
        /// it to the console and the player log.
        /// </summary>
        private static void Write(string type, object message) => System.Console.WriteLine("[Unity " + type + "] " + message);
    }
}
