// Stand-in for the Unity engine (there is no engine here): math types, time, input, logging,
// screen, application and the inspector attributes, written from what the game's scripts call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public float sqrMagnitude => x * x + y * y;

        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static Vector2 operator *(float d, Vector2 a) => new Vector2(a.x * d, a.y * d);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);

        public static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
        public static Vector2 Lerp(Vector2 a, Vector2 b, float t) => LerpUnclamped(a, b, Mathf.Clamp01(t));
        public static Vector2 LerpUnclamped(Vector2 a, Vector2 b, float t) => new Vector2(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2})", x, y);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z = 0f) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f, 1f);
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }

        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 min => new Vector2(x, y);
        public Vector2 size => new Vector2(width, height);
    }

    public struct RectInt
    {
        public int x, y, width, height;

        public RectInt(int x, int y, int width, int height) { this.x = x; this.y = y; this.width = width; this.height = height; }

        // Setting a min edge keeps the max edge where it was, as the engine's RectInt does.
        public int xMin { get => x; set { int xm = xMax; x = value; width = xm - x; } }
        public int yMin { get => y; set { int ym = yMax; y = value; height = ym - y; } }
        public int xMax { get => x + width; set => width = value - x; }
        public int yMax { get => y + height; set => height = value - y; }
    }

    public static class Mathf
    {
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Abs(float v) => Math.Abs(v);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float Round(float v) => (float)Math.Round(v, MidpointRounding.ToEven);
        public static int RoundToInt(float v) => (int)Math.Round(v, MidpointRounding.ToEven);
        public static int FloorToInt(float v) => (int)Math.Floor(v);
        public static int CeilToInt(float v) => (int)Math.Ceiling(v);
        public static float Exp(float v) => (float)Math.Exp(v);
        public static float Pow(float v, float p) => (float)Math.Pow(v, p);
        public static float Log10(float v) => (float)Math.Log10(v);
        public static bool Approximately(float a, float b) => Math.Abs(b - a) < Math.Max(1E-06f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8f);
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }

        internal static void Reset()
        {
            deltaTime = unscaledDeltaTime = 0f;
            timeScale = 1f;
            frameCount = 0;
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.WriteLine("Exception: " + exception);
    }

    public enum KeyCode
    {
        None = 0, Return = 13, Escape = 27, Space = 32,
        Alpha1 = 49, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        H = 104, S = 115, W = 119,
        Keypad1 = 257, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadEnter = 271, UpArrow = 273, DownArrow = 274, F5 = 286, F9 = 290,
        RightControl = 305, LeftControl = 306
    }

    /// <summary>Key and pointer states; the setters are stand-in only, for the host to press keys.</summary>
    public static class Input
    {
        static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        static readonly HashSet<int> mouseDown = new HashSet<int>();

        public static Vector3 mousePosition { get; set; }
        public static Vector3 acceleration { get; set; }

        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        /// <summary>
        /// A key set only with SetKeyDown reads as held for that one frame, since EndFrame clears
        /// it; in the engine a pressed key stays held until it is released.
        /// </summary>
        public static bool GetKey(KeyCode key) => held.Contains(key) || down.Contains(key);
        public static bool GetMouseButtonDown(int button) => mouseDown.Contains(button);

        /// <summary>Stand-in only: the key goes down in the next frame.</summary>
        public static void SetKeyDown(KeyCode key) => down.Add(key);

        /// <summary>Stand-in only: the key stays held until released.</summary>
        public static void SetKey(KeyCode key, bool isHeld)
        {
            if (isHeld) held.Add(key);
            else held.Remove(key);
        }

        /// <summary>Stand-in only: the mouse button goes down in the next frame.</summary>
        public static void SetMouseButtonDown(int button) => mouseDown.Add(button);

        internal static void EndFrame()
        {
            down.Clear();
            mouseDown.Clear();
        }

        internal static void Reset()
        {
            EndFrame();
            held.Clear();
            mousePosition = Vector3.zero;
            acceleration = Vector3.zero;
        }
    }

    public static class Screen
    {
        /// <summary>
        /// The size is fixed at 1920 by 1080, whatever the host does; the engine reports the real
        /// window or screen size in pixels.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        /// <summary>
        /// The cursor values are only stored: nothing hides, locks or confines a pointer, as the
        /// engine does when they are set.
        /// </summary>
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public static class Application
    {
        /// <summary>A per-user folder; the setter is stand-in only, so a run or a test keeps its own data.</summary>
        public static string persistentDataPath { get; set; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "vn-game");

        /// <summary>
        /// Only raises QuitRequested for the host to read, and frames go on until the host stops
        /// stepping; a built engine player shuts down instead.
        /// </summary>
        public static void Quit() => EngineHost.QuitRequested = true;
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class TextAreaAttribute : Attribute { public TextAreaAttribute(int minLines, int maxLines) { } }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HideInInspector : Attribute { }

    /// <summary>
    /// The type argument is dropped, and AddComponent never looks at this attribute, so no required
    /// component is added; the engine adds it when a component carrying the attribute is added.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute { public RequireComponent(Type type) { } }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DisallowMultipleComponent : Attribute { }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ContextMenu : Attribute { public ContextMenu(string itemName) { } }
}
