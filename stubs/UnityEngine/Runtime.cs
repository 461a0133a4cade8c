// Stand-in for the Unity engine's Time, Input (with stub-only Press/Hold/Scroll), KeyCode, Cursor, Screen, Debug and Application.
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
        public static float unscaledTime => time;
        public static float unscaledDeltaTime => deltaTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        public static float realtimeSinceStartup => (float)s_clock.Elapsed.TotalSeconds;

        internal static void Advance(float dt) { deltaTime = dt; time += dt; frameCount++; }
        internal static void Reset() { time = 0f; deltaTime = 0f; frameCount = 0; }
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_up = new HashSet<KeyCode>();
        private static float s_scroll;

        public static Vector3 mousePosition { get; set; } = new Vector3(960f, 540f, 0f);
        public static Vector2 mouseScrollDelta => new Vector2(0f, s_scroll);
        public static bool anyKey => s_held.Count > 0 || s_down.Count > 0;
        public static bool anyKeyDown => s_down.Count > 0;
        // Stub-only setter: the characters typed during the next frame.
        public static string inputString { get; set; } = "";

        // Stub-only: the key is down until the end of the next frame (GetKeyDown and GetKey true during it); GetKeyUp the frame after.
        public static void Press(KeyCode key) => s_down.Add(key);
        // Stub-only: the key stays down until released with Hold(key, false).
        public static void Hold(KeyCode key, bool down)
        {
            if (down) { if (s_held.Add(key)) s_down.Add(key); }
            else if (s_held.Remove(key)) s_up.Add(key);
        }
        // Stub-only: mouseScrollDelta.y for the next frame.
        public static void Scroll(float y) => s_scroll += y;

        internal static void EndFrame()
        {
            s_up.Clear();
            foreach (KeyCode k in s_down) if (!s_held.Contains(k)) s_up.Add(k);
            s_down.Clear();
            s_scroll = 0f;
            inputString = "";
        }
        internal static void Reset() { inputString = ""; s_held.Clear(); s_down.Clear(); s_up.Clear(); s_scroll = 0f; }

        public static bool GetKey(KeyCode key) => s_held.Contains(key) || s_down.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => s_up.Contains(key);
        public static bool GetKey(string name) => GetKey(Parse(name));
        public static bool GetKeyDown(string name) => GetKeyDown(Parse(name));
        public static bool GetKeyUp(string name) => GetKeyUp(Parse(name));
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
        public static float GetAxis(string axis) => axis == "Mouse ScrollWheel" ? s_scroll * 0.1f : 0f;

        private static KeyCode Parse(string name)
        {
            name = name.Replace(" ", "");
            if (name.Length == 1 && char.IsDigit(name[0])) name = "Alpha" + name;
            return Enum.TryParse(name, true, out KeyCode k) ? k : KeyCode.None;
        }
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

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        public static bool isDebugBuild => true;
        public static void Log(object message) => Write("Log", message);
        public static void Log(object message, Object context) => Write("Log", message);
        public static void LogWarning(object message) => Write("Warning", message);
        public static void LogWarning(object message, Object context) => Write("Warning", message);
        public static void LogError(object message) => Write("Error", message);
        public static void LogError(object message, Object context) => Write("Error", message);
        public static void LogException(Exception e) => Write("Exception", e);
        public static void LogFormat(string format, params object[] args) => Log(string.Format(format, args));
        public static void LogWarningFormat(string format, params object[] args) => LogWarning(string.Format(format, args));
        public static void LogErrorFormat(string format, params object[] args) => LogError(string.Format(format, args));
        public static void Assert(bool condition, object message = null) { if (!condition) Write("Assert", message ?? "Assertion failed"); }
        private static void Write(string type, object message) => System.Console.WriteLine("[Unity " + type + "] " + message);
    }

    public enum RuntimePlatform { WindowsPlayer = 2, LinuxPlayer = 13, OSXPlayer = 1 }

    public static class Application
    {
        public static bool isPlaying => true;
        public static bool isBatchMode => true;
        public static string version => "0.0.1";
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static string dataPath => System.IO.Path.Combine(AppContext.BaseDirectory, "Data");
        public static string persistentDataPath { get; set; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "engine-stand-in");
        public static void Quit() { }
    }
}
