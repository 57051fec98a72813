// Stand-in of the engine (UnityEngine), not the engine itself: only the members the plugin and
// its host use, with the least behaviour that lets the plugin run and its result be seen. The
// renderer records what a frame draws, and the host presses keys and clicks buttons through
// Input and GUI.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;
    }

    public class Component : Object
    {
        public GameObject gameObject;
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class ScriptableObject : Object
    {
    }

    public class GameObject : Object
    {
        private readonly List<Component> componentes = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T componente = new T();
            componente.gameObject = this;
            componente.name = name;
            componentes.Add(componente);
            Chamar(componente, "Awake");
            return componente;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (Component componente in componentes)
            {
                if (componente is T) return (T)componente;
            }
            return null;
        }

        public void SendMessage(string methodName)
        {
            foreach (Component componente in componentes.ToArray()) Chamar(componente, methodName);
        }

        private static void Chamar(Component componente, string metodo)
        {
            MethodInfo m = componente.GetType().GetMethod(metodo, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            // A component without the method is skipped silently, whereas Unity's SendMessage by
            // default logs an error when no component receives the message.
            if (m == null) return;
            try
            {
                m.Invoke(componente, null);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }
    }

    public class Texture : Object
    {
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height)
        {
        }

        /// <summary>
        /// The stand-in renderer draws no pixels, so none are kept.
        /// </summary>
        public void SetPixel(int x, int y, Color color)
        {
        }

        public void Apply()
        {
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white { get { return new Color(1f, 1f, 1f, 1f); } }
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero { get { return new Vector2(0f, 0f); } }
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public class RectOffset
    {
        public int left, right, top, bottom;

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }
    }

    public class GUIContent
    {
        public string text;

        public GUIContent(string text)
        {
            this.text = text;
        }
    }

    public class GUIStyleState
    {
        public Color textColor;
    }

    public class GUIStyle
    {
        public int fontSize = 12;
        public bool wordWrap;
        public bool richText;
        public GUIStyleState normal = new GUIStyleState();
        public RectOffset padding = new RectOffset(0, 0, 0, 0);

        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            wordWrap = other.wordWrap;
            richText = other.richText;
            normal = new GUIStyleState { textColor = other.normal.textColor };
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
        }

        /// <summary>
        /// A character takes about half the font size; each wrapped line takes the font size.
        /// </summary>
        public float CalcHeight(GUIContent content, float width)
        {
            int porLinha = Math.Max(1, (int)(width / (fontSize * 0.5f)));
            int linhas = 0;
            foreach (string linha in (content.text ?? "").Split('\n'))
                linhas += wordWrap ? Math.Max(1, (linha.Length + porLinha - 1) / porLinha) : 1;
            return linhas * fontSize + padding.top + padding.bottom;
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    /// <summary>
    /// The stand-in renderer. Screen lists what this frame drew, in order; Clicked is the text of
    /// the one button the host clicks this frame.
    /// </summary>
    public static class GUI
    {
        public static GUISkin skin = new GUISkin();
        public static readonly List<string> Screen = new List<string>();
        public static string Clicked;

        public static void DrawTexture(Rect position, Texture image)
        {
            Screen.Add("panel " + position.x + "," + position.y + " " + position.width + "x" + position.height);
        }
    }

    public class GUILayoutOption
    {
        public readonly float size;

        public GUILayoutOption(float size)
        {
            this.size = size;
        }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) { return new GUILayoutOption(width); }

        public static GUILayoutOption Height(float height) { return new GUILayoutOption(height); }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            // The style and options are ignored; only the text is recorded.
            GUI.Screen.Add("label: " + text);
        }

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            GUI.Screen.Add("button: " + text);
            return text == GUI.Clicked;
        }

        public static void BeginArea(Rect screenRect) { }

        public static void EndArea() { }

        /// <summary>
        /// The position comes back unchanged because nothing scrolls here, whereas Unity returns
        /// the position the user scrolled to.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) { return scrollPosition; }

        public static void EndScrollView() { }

        public static void BeginHorizontal(params GUILayoutOption[] options) { }

        public static void EndHorizontal() { }
    }

    /// <summary>
    /// The host sets what is pressed this frame: Keys, the mouse delta and the mouse buttons held
    /// and released.
    /// </summary>
    public static class Input
    {
        public static readonly HashSet<KeyCode> Keys = new HashSet<KeyCode>();
        public static readonly HashSet<int> ButtonsHeld = new HashSet<int>();
        public static readonly HashSet<int> ButtonsReleased = new HashSet<int>();
        public static Vector2 mouseDelta;

        /// <summary>
        /// This returns true for as long as the host keeps the key in Keys, not only on the frame
        /// the key went down, as Unity does.
        /// </summary>
        public static bool GetKeyDown(KeyCode key) { return Keys.Contains(key); }

        public static bool GetMouseButton(int button) { return ButtonsHeld.Contains(button); }

        public static bool GetMouseButtonUp(int button) { return ButtonsReleased.Contains(button); }
    }

    public enum KeyCode
    {
        Escape,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15
    }

    public static class Time
    {
        /// <summary>
        /// Nothing advances this count in this stub, whereas Unity raises it every frame.
        /// </summary>
        public static int frameCount;
    }

    public enum CursorLockMode
    {
        None,
        Locked,
        Confined
    }
}
