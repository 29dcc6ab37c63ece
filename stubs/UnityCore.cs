// Stand-in for Unity's UnityEngine core types (not the real engine): the object model (Object with a live registry
// and Unity-style null, GameObject/Component/Transform/RectTransform hierarchy, Instantiate/Destroy/Find*), the
// frame driver StandIn, Time and Input.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Il2CppSystem.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Stand-in only (not Unity API): drives frames. Per frame the host calls StandIn.Step(dt), then the mod's
    /// OnUpdate and OnGUI.
    /// </summary>
    public static class StandIn
    {
        /// <summary>Raised once per Step with the scaled delta time (Time.deltaTime); game stand-ins move NPCs here.</summary>
        public static event System.Action<float> Frame;

        /// <summary>
        /// Advances the clocks by dt seconds (scaled ones by dt * Time.timeScale), bumps frameCount, makes the keys
        /// queued by Input.Press "down" for this frame (the previous frame's keys are released), clears GUI.Drawn,
        /// and raises Frame.
        /// </summary>
        public static void Step(float dt)
        {
            Time.Advance(dt);
            Input.NextFrame();
            GUI.NextFrame();
            Frame?.Invoke(Time.deltaTime);
        }
    }

    /// <summary>Clocks, advanced only by StandIn.Step.</summary>
    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            unscaledDeltaTime = dt;
            // Unity caps deltaTime at Time.maximumDeltaTime. Here any dt passes straight through,
            // scaled only by timeScale, so one large Step advances time and deltaTime by the full
            // amount.
            deltaTime = dt * timeScale;
            unscaledTime += dt;
            time += deltaTime;
            frameCount++;
        }
    }

    /// <summary>Keyboard and mouse state, driven by the host through Press/mousePosition/imeIsSelected.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> Queued = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();

        /// <summary>Stand-in only: the key is "down" during the next frame (after the next StandIn.Step).</summary>
        public static void Press(KeyCode key) => Queued.Add(key);

        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);

        /// <summary>Settable in the stand-in.</summary>
        public static Vector3 mousePosition { get; set; }

        /// <summary>Settable in the stand-in (true while an IME composition is active).</summary>
        public static bool imeIsSelected { get; set; }

        internal static void NextFrame()
        {
            Down.Clear();
            Down.UnionWith(Queued);
            Queued.Clear();
        }
    }

    /// <summary>Unity's key codes with their real numeric values.</summary>
    public enum KeyCode
    {
        None = 0,
        Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39,
        LeftParen = 40, RightParen = 41, Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1 = 49, Alpha2 = 50, Alpha3 = 51, Alpha4 = 52, Alpha5 = 53, Alpha6 = 54, Alpha7 = 55,
        Alpha8 = 56, Alpha9 = 57,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B = 98, C = 99, D = 100, E = 101, F = 102, G = 103, H = 104, I = 105, J = 106, K = 107, L = 108,
        M = 109, N = 110, O = 111, P = 112, Q = 113, R = 114, S = 115, T = 116, U = 117, V = 118, W = 119, X = 120,
        Y = 121, Z = 122,
        LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126, Delete = 127,
        Keypad0 = 256, Keypad1 = 257, Keypad2 = 258, Keypad3 = 259, Keypad4 = 260, Keypad5 = 261, Keypad6 = 262,
        Keypad7 = 263, Keypad8 = 264, Keypad9 = 265, KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268,
        KeypadMinus = 269, KeypadPlus = 270, KeypadEnter = 271, KeypadEquals = 272,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278, End = 279,
        PageUp = 280, PageDown = 281,
        F1 = 282, F2 = 283, F3 = 284, F4 = 285, F5 = 286, F6 = 287, F7 = 288, F8 = 289, F9 = 290, F10 = 291,
        F11 = 292, F12 = 293, F13 = 294, F14 = 295, F15 = 296,
        Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304, RightControl = 305,
        LeftControl = 306, RightAlt = 307, LeftAlt = 308,
        RightMeta = 309, RightCommand = 309, RightApple = 309, LeftMeta = 310, LeftCommand = 310, LeftApple = 310,
        LeftWindows = 311, RightWindows = 312, AltGr = 313, Help = 315, Print = 316, SysReq = 317, Break = 318,
        Menu = 319,
        Mouse0 = 323, Mouse1 = 324, Mouse2 = 325, Mouse3 = 326, Mouse4 = 327, Mouse5 = 328, Mouse6 = 329,
        JoystickButton0 = 330, JoystickButton1 = 331, JoystickButton2 = 332, JoystickButton3 = 333,
        JoystickButton4 = 334, JoystickButton5 = 335, JoystickButton6 = 336, JoystickButton7 = 337,
        JoystickButton8 = 338, JoystickButton9 = 339, JoystickButton10 = 340, JoystickButton11 = 341,
        JoystickButton12 = 342, JoystickButton13 = 343, JoystickButton14 = 344, JoystickButton15 = 345,
        JoystickButton16 = 346, JoystickButton17 = 347, JoystickButton18 = 348, JoystickButton19 = 349,
        Joystick1Button0 = 350, Joystick1Button1 = 351, Joystick1Button2 = 352, Joystick1Button3 = 353,
        Joystick1Button4 = 354, Joystick1Button5 = 355, Joystick1Button6 = 356, Joystick1Button7 = 357,
        Joystick1Button8 = 358, Joystick1Button9 = 359, Joystick1Button10 = 360, Joystick1Button11 = 361,
        Joystick1Button12 = 362, Joystick1Button13 = 363, Joystick1Button14 = 364, Joystick1Button15 = 365,
        Joystick1Button16 = 366, Joystick1Button17 = 367, Joystick1Button18 = 368, Joystick1Button19 = 369,
        Joystick2Button0 = 370, Joystick2Button1 = 371, Joystick2Button2 = 372, Joystick2Button3 = 373,
        Joystick2Button4 = 374, Joystick2Button5 = 375, Joystick2Button6 = 376, Joystick2Button7 = 377,
        Joystick2Button8 = 378, Joystick2Button9 = 379, Joystick2Button10 = 380, Joystick2Button11 = 381,
        Joystick2Button12 = 382, Joystick2Button13 = 383, Joystick2Button14 = 384, Joystick2Button15 = 385,
        Joystick2Button16 = 386, Joystick2Button17 = 387, Joystick2Button18 = 388, Joystick2Button19 = 389,
        Joystick3Button0 = 390, Joystick3Button1 = 391, Joystick3Button2 = 392, Joystick3Button3 = 393,
        Joystick3Button4 = 394, Joystick3Button5 = 395, Joystick3Button6 = 396, Joystick3Button7 = 397,
        Joystick3Button8 = 398, Joystick3Button9 = 399, Joystick3Button10 = 400, Joystick3Button11 = 401,
        Joystick3Button12 = 402, Joystick3Button13 = 403, Joystick3Button14 = 404, Joystick3Button15 = 405,
        Joystick3Button16 = 406, Joystick3Button17 = 407, Joystick3Button18 = 408, Joystick3Button19 = 409,
        Joystick4Button0 = 410, Joystick4Button1 = 411, Joystick4Button2 = 412, Joystick4Button3 = 413,
        Joystick4Button4 = 414, Joystick4Button5 = 415, Joystick4Button6 = 416, Joystick4Button7 = 417,
        Joystick4Button8 = 418, Joystick4Button9 = 419, Joystick4Button10 = 420, Joystick4Button11 = 421,
        Joystick4Button12 = 422, Joystick4Button13 = 423, Joystick4Button14 = 424, Joystick4Button15 = 425,
        Joystick4Button16 = 426, Joystick4Button17 = 427, Joystick4Button18 = 428, Joystick4Button19 = 429,
        Joystick5Button0 = 430, Joystick5Button1 = 431, Joystick5Button2 = 432, Joystick5Button3 = 433,
        Joystick5Button4 = 434, Joystick5Button5 = 435, Joystick5Button6 = 436, Joystick5Button7 = 437,
        Joystick5Button8 = 438, Joystick5Button9 = 439, Joystick5Button10 = 440, Joystick5Button11 = 441,
        Joystick5Button12 = 442, Joystick5Button13 = 443, Joystick5Button14 = 444, Joystick5Button15 = 445,
        Joystick5Button16 = 446, Joystick5Button17 = 447, Joystick5Button18 = 448, Joystick5Button19 = 449,
        Joystick6Button0 = 450, Joystick6Button1 = 451, Joystick6Button2 = 452, Joystick6Button3 = 453,
        Joystick6Button4 = 454, Joystick6Button5 = 455, Joystick6Button6 = 456, Joystick6Button7 = 457,
        Joystick6Button8 = 458, Joystick6Button9 = 459, Joystick6Button10 = 460, Joystick6Button11 = 461,
        Joystick6Button12 = 462, Joystick6Button13 = 463, Joystick6Button14 = 464, Joystick6Button15 = 465,
        Joystick6Button16 = 466, Joystick6Button17 = 467, Joystick6Button18 = 468, Joystick6Button19 = 469,
        Joystick7Button0 = 470, Joystick7Button1 = 471, Joystick7Button2 = 472, Joystick7Button3 = 473,
        Joystick7Button4 = 474, Joystick7Button5 = 475, Joystick7Button6 = 476, Joystick7Button7 = 477,
        Joystick7Button8 = 478, Joystick7Button9 = 479, Joystick7Button10 = 480, Joystick7Button11 = 481,
        Joystick7Button12 = 482, Joystick7Button13 = 483, Joystick7Button14 = 484, Joystick7Button15 = 485,
        Joystick7Button16 = 486, Joystick7Button17 = 487, Joystick7Button18 = 488, Joystick7Button19 = 489,
        Joystick8Button0 = 490, Joystick8Button1 = 491, Joystick8Button2 = 492, Joystick8Button3 = 493,
        Joystick8Button4 = 494, Joystick8Button5 = 495, Joystick8Button6 = 496, Joystick8Button7 = 497,
        Joystick8Button8 = 498, Joystick8Button9 = 499, Joystick8Button10 = 500, Joystick8Button11 = 501,
        Joystick8Button12 = 502, Joystick8Button13 = 503, Joystick8Button14 = 504, Joystick8Button15 = 505,
        Joystick8Button16 = 506, Joystick8Button17 = 507, Joystick8Button18 = 508, Joystick8Button19 = 509,
        F16 = 670, F17 = 671, F18 = 672, F19 = 673, F20 = 674, F21 = 675, F22 = 676, F23 = 677, F24 = 678,
    }

    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61,
    }

    /// <summary>
    /// Base of every engine object. Constructed objects join a registry of live objects (used by the Find*
    /// methods); Destroy removes them and makes `obj == null` true, as in Unity.
    /// </summary>
    public class Object : Il2CppSystem.Object
    {
        internal static readonly System.Collections.Generic.List<Object> Live = new System.Collections.Generic.List<Object>();

        private string _name = "";
        internal bool Destroyed;

        public Object() { Live.Add(this); }

        public virtual string name
        {
            get => _name;
            set => _name = value ?? "";
        }

        public HideFlags hideFlags { get; set; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.Destroyed;
            bool bNull = b is null || b.Destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => o != null;

        public override string ToString() => $"{name} ({GetType().FullName})";

        /// <summary>Destroys the object now (Unity defers to the end of the frame). A GameObject takes its components and children with it.</summary>
        public static void Destroy(Object obj)
        {
            if (obj is null || obj.Destroyed) return;
            obj.DestroyNow();
        }

        internal virtual void DestroyNow()
        {
            Destroyed = true;
            Live.Remove(this);
        }

        /// <summary>First live, active, in-scene object of type T.</summary>
        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (var o in Live)
                if (o is T t && IsFindable(o)) return t;
            return null;
        }

        /// <summary>All live, active, in-scene objects of type T.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new System.Collections.Generic.List<T>();
            foreach (var o in Live)
                if (o is T t && IsFindable(o)) found.Add(t);
            return found.ToArray();
        }

        private static bool IsFindable(Object o)
        {
            GameObject go = o as GameObject ?? (o as Component)?.gameObject;
            return go is null || (go.activeInHierarchy && go.scene.IsValid());
        }

        /// <summary>Clones original (a GameObject with its whole hierarchy, or a component's GameObject) under parent.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            // Unity adds "(Clone)" to the root clone's name. Here the member-wise copy keeps the
            // original name unchanged, so a clone and its source share one name.
            if (original is GameObject go) return (T)(Object)CloneHierarchy(go, parent);
            if (original is Component c)
            {
                var map = new Dictionary<Object, Object>();
                CloneHierarchy(c.gameObject, parent, map);
                return (T)map[c];
            }
            // Unity can instantiate any Object, such as a ScriptableObject or a material. This
            // stub throws NotSupportedException for everything except GameObjects and components.
            throw new NotSupportedException("Instantiate supports GameObjects and components only");
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        internal static GameObject CloneHierarchy(GameObject original, Transform parent, Dictionary<Object, Object> map = null)
        {
            map ??= new Dictionary<Object, Object>();
            CollectClones(original, map);
            foreach (var clone in map.Values) RepointFields(clone, map);
            var root = (GameObject)map[original];
            root.transform.ParentField = null;
            root.transform.SetParent(parent, false);
            // Awake runs on every cloned component at once, even under an inactive GameObject.
            // Unity waits until the object is active before calling Awake and then calls OnEnable,
            // which this stub never calls.
            foreach (var clone in map.Values)
                if (clone is Component comp) Component.CallAwake(comp);
            return root;
        }

        private static void CollectClones(GameObject original, Dictionary<Object, Object> map)
        {
            var goClone = (GameObject)original.CloneForInstantiate();
            goClone.IsPrefab = false;
            map[original] = goClone;
            foreach (var c in original.Components) map[c] = c.CloneForInstantiate();
            foreach (var child in original.transform.Children) CollectClones(child.gameObject, map);
        }

        /// <summary>Member-wise copy with a fresh identity, registered as live.</summary>
        internal Object CloneForInstantiate()
        {
            var clone = (Object)MemberwiseClone();
            clone.RenewPointer();
            Live.Add(clone);
            return clone;
        }

        /// <summary>Re-points every field of clone that refers into the cloned hierarchy at the clones; copies lists; gives events fresh listener lists.</summary>
        private static void RepointFields(Object clone, Dictionary<Object, Object> map)
        {
            object Map(object v) => v is Object o && map.TryGetValue(o, out var mapped) ? mapped : v;
            for (var type = clone.GetType(); type != typeof(Il2CppSystem.Object); type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var value = field.GetValue(clone);
                    switch (value)
                    {
                        case null:
                            break;
                        case Object o:
                            field.SetValue(clone, Map(o));
                            break;
                        case Events.UnityEventBase _:
                            field.SetValue(clone, Activator.CreateInstance(value.GetType()));
                            break;
                        case IStandInList il2cppList:
                            field.SetValue(clone, il2cppList.CloneMapped(Map));
                            break;
                        case IList list when !(value is Array) && value.GetType().IsGenericType:
                            var copy = (IList)Activator.CreateInstance(value.GetType());
                            foreach (var item in list) copy.Add(Map(item));
                            field.SetValue(clone, copy);
                            break;
                    }
                }
            }
        }
    }

    /// <summary>A node of the scene graph: a name, an active flag, a layer and components (the first is its Transform).</summary>
    public sealed class GameObject : Object
    {
        internal System.Collections.Generic.List<Component> Components = new System.Collections.Generic.List<Component>();
        private Transform _transform;
        private bool _activeSelf = true;
        internal bool IsPrefab;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            _transform = new Transform();
            Attach(_transform);
        }

        public Transform transform => _transform;

        public GameObject gameObject => this;

        public int layer { get; set; }

        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy => _activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// This only flips the flag. Unity also calls OnEnable or OnDisable on the object's
        /// behaviours, and a pending Awake on first activation; none of these run here.
        /// </summary>
        public void SetActive(bool value) => _activeSelf = value;

        /// <summary>Valid unless this object or an ancestor was marked with MarkAsPrefab.</summary>
        public SceneManagement.Scene scene
        {
            get
            {
                for (var t = transform; !(t is null); t = t.parent)
                    if (t.gameObject.IsPrefab) return default;
                return SceneManagement.SceneManager.GetActiveScene();
            }
        }

        /// <summary>Stand-in only: marks this object (and so its hierarchy) as a prefab asset: scene.IsValid() is false and Find* skip it. Instantiate's clones are not prefabs.</summary>
        public void MarkAsPrefab() => IsPrefab = true;

        /// <summary>Adds a new T. Adding a RectTransform replaces the plain Transform (keeping parent, children and place), as Unity does.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            if (typeof(Transform).IsAssignableFrom(typeof(T)))
            {
                if (_transform is T existing) return existing;
                var replacement = new T();
                var rect = replacement as Transform;
                rect.TakeOver(_transform);
                Components[0] = rect;
                rect.GameObjectField = this;
                _transform.GameObjectField = null;
                _transform.DestroyNowQuiet();
                _transform = rect;
                return replacement;
            }
            var c = new T();
            Attach(c);
            // Unity calls Awake only when the GameObject is active and follows it with OnEnable.
            // Here Awake runs straight away, whether the object is active or not, and OnEnable is
            // never called.
            Component.CallAwake(c);
            return c;
        }

        private void Attach(Component c)
        {
            c.GameObjectField = this;
            Components.Add(c);
        }

        internal void Detach(Component c) => Components.Remove(c);

        public T GetComponent<T>()
        {
            foreach (var c in Components)
                if (c is T t) return t;
            return default;
        }

        public T[] GetComponents<T>()
        {
            var found = new System.Collections.Generic.List<T>();
            foreach (var c in Components)
                if (c is T t) found.Add(t);
            return found.ToArray();
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        /// <summary>Depth-first: this object, then its children in order.</summary>
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return default;
            var own = GetComponent<T>();
            if (own != null) return own;
            foreach (var child in transform.Children)
            {
                var found = child.gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new System.Collections.Generic.List<T>();
            CollectInChildren(found, includeInactive);
            return found.ToArray();
        }

        private void CollectInChildren<T>(System.Collections.Generic.List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(GetComponents<T>());
            foreach (var child in transform.Children) child.gameObject.CollectInChildren(found, includeInactive);
        }

        /// <summary>This object, then its ancestors.</summary>
        public T GetComponentInParent<T>()
        {
            // Inactive GameObjects are searched too. Unity's GetComponentInParent<T>() skips
            // inactive GameObjects by default, so this stub can return a component that Unity
            // would not.
            for (var t = transform; !(t is null); t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        /// <summary>
        /// No OnDisable or OnDestroy is called on the components. Unity calls them when it destroys
        /// a GameObject.
        /// </summary>
        internal override void DestroyNow()
        {
            foreach (var child in transform.Children.ToArray()) child.gameObject.DestroyNow();
            transform.SetParent(null, false);
            foreach (var c in Components.ToArray()) c.DestroyNowQuiet();
            base.DestroyNow();
        }
    }

    /// <summary>Something attached to a GameObject; created only through GameObject.AddComponent.</summary>
    public class Component : Object
    {
        internal GameObject GameObjectField;

        public GameObject gameObject => GameObjectField;

        public Transform transform => GameObjectField?.transform;

        /// <summary>A component's name is its GameObject's name.</summary>
        public override string name
        {
            get => GameObjectField?.name ?? base.name;
            set { if (GameObjectField is null) base.name = value; else GameObjectField.name = value; }
        }

        public T GetComponent<T>() => GameObjectField.GetComponent<T>();

        public T[] GetComponents<T>() => GameObjectField.GetComponents<T>();

        public T GetComponentInChildren<T>() => GameObjectField.GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) => GameObjectField.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive) => GameObjectField.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>() => GameObjectField.GetComponentInParent<T>();

        /// <summary>Destroying a component detaches it from its GameObject (a Transform cannot be destroyed alone).</summary>
        internal override void DestroyNow()
        {
            // Unity logs an error when code tries to destroy a Transform on its own. This stub
            // silently returns and leaves the Transform attached.
            if (this is Transform && !(GameObjectField is null) && !GameObjectField.Destroyed) return;
            DestroyNowQuiet();
        }

        internal void DestroyNowQuiet()
        {
            GameObjectField?.Detach(this);
            base.DestroyNow();
        }

        /// <summary>Like Unity, calls a component's own Awake() (any visibility) when it is added or cloned.</summary>
        internal static void CallAwake(Component c)
        {
            var awake = c.GetType().GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            awake?.Invoke(c, null);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;

        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    /// <summary>Place in the hierarchy: parent, ordered children, position (parent position + local offset; rotation and scale do not propagate).</summary>
    public class Transform : Component
    {
        internal Transform ParentField;
        internal System.Collections.Generic.List<Transform> Children = new System.Collections.Generic.List<Transform>();
        private Vector3 _localPosition;

        public Transform parent
        {
            get => ParentField;
            set => SetParent(value, true);
        }

        public int childCount => Children.Count;

        public Transform GetChild(int index) => Children[index];

        public Vector3 localPosition
        {
            get => _localPosition;
            set => _localPosition = value;
        }

        public Vector3 position
        {
            get => ParentField is null ? _localPosition : ParentField.position + _localPosition;
            set => _localPosition = ParentField is null ? value : value - ParentField.position;
        }

        public Quaternion localRotation { get; set; } = Quaternion.identity;

        /// <summary>Same as localRotation in the stand-in.</summary>
        public Quaternion rotation
        {
            get => localRotation;
            set => localRotation = value;
        }

        public Vector3 localScale { get; set; } = Vector3.one;

        public Vector3 forward => rotation * Vector3.forward;

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            var world = position;
            ParentField?.Children.Remove(this);
            ParentField = newParent;
            newParent?.Children.Add(this);
            if (worldPositionStays) position = world;
        }

        /// <summary>Path lookup among children ("Mask/Image"), inactive ones included.</summary>
        public Transform Find(string path)
        {
            var current = this;
            foreach (var part in path.Split('/'))
            {
                Transform next = null;
                foreach (var child in current.Children)
                    if (child.name == part) { next = child; break; }
                if (next is null) return null;
                current = next;
            }
            return current;
        }

        public void SetSiblingIndex(int index)
        {
            if (ParentField is null) return;
            ParentField.Children.Remove(this);
            ParentField.Children.Insert(Math.Max(0, Math.Min(index, ParentField.Children.Count)), this);
        }

        public void SetAsFirstSibling() => SetSiblingIndex(0);

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        /// <summary>Moves place, parent and children of the transform being replaced onto this one.</summary>
        internal void TakeOver(Transform old)
        {
            _localPosition = old._localPosition;
            localRotation = old.localRotation;
            localScale = old.localScale;
            ParentField = old.ParentField;
            if (!(ParentField is null)) ParentField.Children[ParentField.Children.IndexOf(old)] = this;
            foreach (var child in old.Children) child.ParentField = this;
            Children = old.Children;
            old.Children = new System.Collections.Generic.List<Transform>();
            old.ParentField = null;
        }
    }

    /// <summary>UI transform: anchors, pivot and size are plain values; rect is the sizeDelta around the pivot.</summary>
    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        /// <summary>
        /// These are plain stored values here. In Unity, offsetMin and offsetMax are derived from
        /// the anchors, anchoredPosition, sizeDelta and pivot, and setting them changes those other
        /// values.
        /// </summary>
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }

        /// <summary>
        /// Unity's rect also adds the parent's size where anchorMin and anchorMax differ. This stub
        /// uses sizeDelta alone, so stretched anchors give the same rect as point anchors.
        /// </summary>
        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);
    }
}
