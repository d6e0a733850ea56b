// Stand-in for the Unity engine, its UI, EventSystems and TextMeshPro: game objects with
// components and a transform tree, MonoBehaviour.Update once a frame, the frame clock, key input
// set by the host, and the UI classes the plug-in builds. Nothing is drawn: the object tree, the
// texts and Button.onClick are real, so a host can read a panel and click its buttons.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// No == operator is overloaded here, so a destroyed object still compares unequal to null,
    /// unlike Unity, where it compares equal.
    /// </summary>
    public class Object
    {
        /// <summary>Every object not yet destroyed, in creation order.</summary>
        internal static readonly List<Object> Live = new List<Object>();
        private static readonly List<Object> PendingDestroy = new List<Object>();

        protected Object() { Live.Add(this); }

        public string name { get; set; }

        /// <summary>Scenes are not modelled, so every object already outlives a scene load.</summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>Takes effect at the end of the frame, as in Unity.</summary>
        public static void Destroy(Object obj) => PendingDestroy.Add(obj);

        internal static void DestroyPending()
        {
            foreach (Object obj in PendingDestroy.ToList())
                DestroyNow(obj);
            PendingDestroy.Clear();
        }

        private static void DestroyNow(Object obj)
        {
            Live.Remove(obj);
            // A destroyed component stays in its GameObject's list, so GetComponent still returns
            // it, unlike Unity, which removes it from the object.
            if (obj is not GameObject go)
                return;
            go.transform.SetParent(null, false);
            foreach (Component component in go.Components)
                Live.Remove(component);
            foreach (Transform child in go.transform.Children.ToList())
                DestroyNow(child.gameObject);
        }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = Attach(new Transform());
        }

        public int layer { get; set; }
        public Transform transform { get; private set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        internal IReadOnlyList<Component> Components => _components;

        /// <summary>
        /// Only the flag changes: no OnEnable or OnDisable is called, unlike Unity.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component, new()
        {
            var component = Attach(new T());
            // A RectTransform takes the place of the plain Transform, as in Unity.
            if (component is Transform rect)
            {
                _components.Remove(transform);
                Live.Remove(transform);
                transform = rect;
            }
            return component;
        }

        public T GetComponent<T>() where T : class => _components.OfType<T>().FirstOrDefault();

        private T Attach<T>(T component) where T : Component
        {
            component.gameObject = this;
            _components.Add(component);
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();

        public Transform parent { get; private set; }
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];

        /// <summary>
        /// worldPositionStays is ignored here, since no positions are kept, while Unity uses it to
        /// keep or reset the world position.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parent?.Children.Remove(this);
            parent = newParent;
            newParent?.Children.Add(this);
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour { }

    /// <summary>The engine's frame loop for behaviours: Update, then end-of-frame work.</summary>
    internal static class PlayerLoop
    {
        private static readonly Dictionary<Type, MethodInfo> UpdateMethods = new Dictionary<Type, MethodInfo>();

        internal static void RunUpdate()
        {
            foreach (MonoBehaviour behaviour in Object.Live.OfType<MonoBehaviour>().ToList())
            {
                if (!behaviour.gameObject.activeInHierarchy)
                    continue;
                // Only Update is looked up: Awake, OnEnable and Start never run here, unlike
                // Unity, and a behaviour cannot be disabled apart from its GameObject, as
                // Behaviour has no enabled flag.
                Type type = behaviour.GetType();
                if (!UpdateMethods.TryGetValue(type, out MethodInfo update))
                    UpdateMethods[type] = update = type.GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                try { update?.Invoke(behaviour, null); }
                catch (TargetInvocationException ex) { Console.Error.WriteLine($"{type.Name}.Update: {ex.InnerException}"); }
            }
        }

        internal static void EndOfFrame()
        {
            Object.DestroyPending();
            Input.Down.Clear();
        }
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static double timeAsDouble { get; internal set; }
        /// <summary>The stand-in's clock runs with its frames at a time scale of 1.</summary>
        public static double realtimeSinceStartupAsDouble { get; internal set; }
        public static float realtimeSinceStartup => (float)realtimeSinceStartupAsDouble;
    }

    public static class Application
    {
        public static bool isBatchMode { get; internal set; }
    }

    /// <summary>
    /// Only these keys exist, and their numbers differ from Unity's KeyCode values.
    /// </summary>
    public enum KeyCode { None, Q, W, F8 }

    public static class Input
    {
        /// <summary>Keys the host pressed for the current frame.</summary>
        internal static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        /// <summary>
        /// Same as GetKeyDown here, true only in the frame the key was pressed, whereas Unity's
        /// GetKey stays true for every frame the key is held.
        /// </summary>
        public static bool GetKey(KeyCode key) => Down.Contains(key);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f, 1f);
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => _listeners.Add(call);

        public void Invoke()
        {
            foreach (UnityAction listener in _listeners.ToList())
                listener();
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }
}

namespace UnityEngine.UI
{
    using UnityEngine.EventSystems;

    public class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }

    public class MaskableGraphic : Graphic { }

    public sealed class Image : MaskableGraphic { }

    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float fadeDuration { get; set; }
    }

    public class Selectable : UIBehaviour
    {
        public Graphic targetGraphic { get; set; }
        public ColorBlock colors { get; set; }
    }

    public sealed class Button : Selectable
    {
        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();

        public sealed class ButtonClickedEvent : Events.UnityEvent { }
    }

    public sealed class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; }
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }
    }

    public sealed class GraphicRaycaster : UIBehaviour { }
}

namespace TMPro
{
    using UnityEngine;
    using UnityEngine.UI;

    public sealed class TMP_FontAsset : Object { }

    public static class TMP_Settings
    {
        private static TMP_FontAsset _default;
        public static TMP_FontAsset defaultFontAsset => _default ??= new TMP_FontAsset { name = "Default" };
    }

    public enum TextAlignmentOptions { TopLeft, Left, Center, MidlineLeft }
    public enum TextOverflowModes { Overflow, Ellipsis, Truncate }

    public class TMP_Text : MaskableGraphic
    {
        public string text { get; set; } = string.Empty;
        public float fontSize { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public bool enableWordWrapping { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public TMP_FontAsset font { get; set; }
    }

    public sealed class TextMeshProUGUI : TMP_Text { }
}
