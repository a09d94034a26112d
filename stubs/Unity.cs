// Stand-in for the Unity engine (UnityEngine), which no registry serves here: a plain host that creates
// components, runs their Awake, Update, OnGUI and OnDestroy the way the engine does, with the keys, clicks
// and mouse moves the host sends, and an IMGUI that draws nothing: it records the text of each control it
// is asked to draw, for the host to read, and a click reaches the button that shows the clicked text.
// Written from what src/ calls; only those members exist.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static float Distance(Vector3 a, Vector3 b) =>
            (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMax => x + width;
        public float yMax => y + height;
        public bool Contains(Vector2 p) => p.x >= x && p.x < xMax && p.y >= y && p.y < yMax;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
    }

    public enum KeyCode { None, Tab, F8 }

    public static class Mathf
    {
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
        public static float Abs(float f) => Math.Abs(f);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime => time;
    }

    public static class Debug
    {
        /// <summary>What was logged, for the host to read.</summary>
        public static readonly List<string> Logged = new List<string>();
        public static void LogWarning(object message) { Logged.Add("warning: " + message); Console.Error.WriteLine(message); }
    }

    public class Transform
    {
        public Vector3 position;
    }

    public class GameObject
    {
        public string name;
        public readonly Transform transform = new Transform();
        readonly List<Component> components = new List<Component>();

        public GameObject(string name = "GameObject") { this.name = name; }

        /// <summary>Creates the component on this object and runs its Awake, as the engine does.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            components.Add(c);
            if (c is MonoBehaviour mb) Engine.Live.Add(mb);
            Engine.Call(c, "Awake");
            return c;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (var c in components) if (c is T t) return t;
            return null;
        }
    }

    public class Component
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component { }
    public class MonoBehaviour : Behaviour { }

    /// <summary>
    /// The engine's frame loop, driven by the host: each Step advances the clock, then calls every
    /// live behaviour's Update and then its OnGUI.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();
        internal static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();

        internal static void Call(object target, string method)
        {
            MethodInfo m = null;
            // The engine finds the message on the object's own class or the nearest base class.
            for (var t = target.GetType(); m == null && t != null; t = t.BaseType)
                m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            if (m != null)
            {
                try { m.Invoke(target, null); }
                catch (TargetInvocationException e) { throw e.InnerException; }
            }
        }

        static Event input;
        /// <summary>The text of the control a click in this frame's input pass is on, until a control takes it.</summary>
        internal static string ClickOn;
        static string clickOn;

        /// <summary>Presses a key for the next frame.</summary>
        public static void Press(KeyCode key) { Pressed.Add(key); }

        /// <summary>A click, in the next frame, on the control that shows this text (tags aside).</summary>
        public static void Click(string text, int button = 0)
        {
            Mouse(EventType.MouseUp, new Vector2(-1f, -1f), button);
            clickOn = text;
        }

        /// <summary>A mouse event at a screen position, in the next frame.</summary>
        public static void Mouse(EventType type, Vector2 position, int button = 0)
        {
            input = new Event { type = type, rawType = type, button = button, mousePosition = position };
            clickOn = null;
        }

        /// <summary>One frame: the clock, every Update, then OnGUI with the frame's input, if any, and the repaint.</summary>
        public static void Step(float seconds = 1f / 60f)
        {
            Time.deltaTime = seconds;
            Time.time += seconds;
            foreach (var b in Live.ToArray()) Call(b, "Update");
            if (input != null)
            {
                Event.current = input;
                ClickOn = clickOn;
                input = null;
                foreach (var b in Live.ToArray()) Call(b, "OnGUI");
                ClickOn = null;
            }
            GUI.Drawn.Clear();
            Event.current = new Event { type = EventType.Repaint, rawType = EventType.Repaint };
            foreach (var b in Live.ToArray()) Call(b, "OnGUI");
            Pressed.Clear();
        }

        /// <summary>Steps frames until the given seconds have passed.</summary>
        public static void Run(float seconds, float frame = 0.1f)
        {
            for (float t = 0f; t < seconds - 1e-4f; t += frame) Step(frame);
        }

        /// <summary>The scene unloaded: no behaviour of it lives on.</summary>
        public static void Reset() { Live.Clear(); }

        /// <summary>Removes the component and runs its OnDestroy.</summary>
        public static void Destroy(MonoBehaviour b)
        {
            Live.Remove(b);
            Call(b, "OnDestroy");
        }
    }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) => Engine.Pressed.Contains(key);
    }

    public static class Cursor
    {
        public static bool visible { get; set; }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum EventType { MouseDown, MouseUp, MouseDrag, Repaint, Used }

    public class Event
    {
        public static Event current { get; set; } = new Event();
        public EventType type = EventType.Repaint;
        public EventType rawType = EventType.Repaint;
        public int button;
        public Vector2 mousePosition;
        public void Use() { type = EventType.Used; }
    }

    public class Texture2D
    {
        readonly Color[] pixels;
        readonly int width;
        public Texture2D(int width, int height) { this.width = width; pixels = new Color[width * height]; }
        public void SetPixel(int x, int y, Color c) { pixels[y * width + x] = c; }
        public void Apply() { }
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public enum TextClipping { Overflow, Clip }
    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { UpperLeft, MiddleLeft }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor;
    }

    public class GUIStyle
    {
        public static GUIStyle none => new GUIStyle();
        public bool richText, wordWrap;
        public int fontSize = 13;
        public RectOffset margin, padding;
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(),
            active = new GUIStyleState(), focused = new GUIStyleState();
        public TextClipping clipping;
        public FontStyle fontStyle;
        public TextAnchor alignment;

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            richText = other.richText; wordWrap = other.wordWrap; fontSize = other.fontSize;
            margin = other.margin; padding = other.padding; clipping = other.clipping;
            fontStyle = other.fontStyle; alignment = other.alignment;
        }

        /// <summary>A line of the font's size, plus spacing, per line of text.</summary>
        public float CalcHeight(GUIContent content, float width) =>
            (content.text.Split('\n').Length) * (fontSize + 4f);
    }

    public class GUIContent
    {
        public string text;
        public GUIContent(string text) { this.text = text; }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle(), button = new GUIStyle(), textArea = new GUIStyle(),
            verticalScrollbar = new GUIStyle();
    }

    public class GUILayoutOption { }

    public static class GUI
    {
        public static GUISkin skin { get; } = new GUISkin();

        /// <summary>The text of every label, button and text area drawn in this frame's repaint, in order.</summary>
        public static readonly List<string> Drawn = new List<string>();

        internal static void Record(string text)
        {
            if (Event.current.rawType == EventType.Repaint) Drawn.Add(text);
        }

        /// <summary>A button is clicked once, by the click of the input pass that names its text.</summary>
        internal static bool Clicked(string text)
        {
            Record(text);
            if (Engine.ClickOn == null || !System.Text.RegularExpressions.Regex.Replace(text, "<[^>]*>", "").Contains(Engine.ClickOn))
                return false;
            Engine.ClickOn = null;
            return true;
        }

        public static void DrawTexture(Rect position, Texture2D image) { }
        public static void Label(Rect position, string text, GUIStyle style) { Record(text); }
        public static void Label(Rect position, GUIContent content, GUIStyle style) { Record(content.text); }
        public static bool Button(Rect position, string text, GUIStyle style) => Clicked(text);
    }

    public static class GUILayout
    {
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption();
        public static GUILayoutOption Height(float height) => new GUILayoutOption();
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { GUI.Record(text); }
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Clicked(text);
        public static string TextArea(string text, GUIStyle style, params GUILayoutOption[] options) { GUI.Record(text); return text; }
        public static void BeginArea(Rect screenRect) { }
        public static void EndArea() { }
        public static Vector2 BeginScrollView(Vector2 scroll, bool alwaysHorizontal, bool alwaysVertical, GUIStyle horizontal, GUIStyle vertical) => scroll;
        public static void EndScrollView() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void FlexibleSpace() { }
        public static void Space(float pixels) { }
    }

    public static class GUILayoutUtility
    {
        public static Rect GetLastRect() => new Rect();
    }

    public static class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
    }
}
