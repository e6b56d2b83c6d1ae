// Stand-in for the Unity engine's object model (Object, GameObject, Component, Behaviour, MonoBehaviour,
// Transform, RectTransform). A plain replacement written from how this plug-in and the game's stand-in call it:
// the hierarchy, the lifecycle messages, destroyed objects comparing equal to null, and Instantiate. Rotation
// and scale take no part in the hierarchy's position math, except for a scale that is set.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        static int s_nextId;
        static readonly List<Object> s_pendingDestroy = new List<Object>();
        internal bool m_destroyed;
        internal int m_id = ++s_nextId;

        public virtual string name { get; set; }

        public int GetInstanceID() => m_id;

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_destroyed;

        public static implicit operator bool(Object o) => !IsNull(o);
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other) || (other == null && m_destroyed);
        public override int GetHashCode() => m_id;

        /// <summary>Takes effect at the end of the frame.</summary>
        public static void Destroy(Object o)
        {
            if (o) s_pendingDestroy.Add(o);
        }

        public static void DestroyImmediate(Object o)
        {
            // A Transform passed here is left in place with no message; Unity refuses to destroy a
            // Transform and logs an error.
            if (o is GameObject g) g.Kill();
            else if (o is Component c && !(c is Transform)) c.Kill();
        }

        internal static void DestroyPending()
        {
            Object[] pending = s_pendingDestroy.ToArray();
            s_pendingDestroy.Clear();
            foreach (Object o in pending) DestroyImmediate(o);
        }

        /// <summary>There are no scene loads here, so every object already lives on.</summary>
        public static void DontDestroyOnLoad(Object o) { }

        /// <summary>
        /// sortMode is ignored, so results follow the order in which GameObjects were created,
        /// where Unity sorts by instance ID when InstanceID is asked.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var found = new List<T>();
            foreach (GameObject g in GameObject.s_all)
            {
                if (!g.activeInHierarchy) continue;
                if (g is T t) found.Add(t);
                foreach (Component c in g.m_components)
                    if (c is T ct) found.Add(ct);
            }
            return found.ToArray();
        }

        /// <summary>
        /// Clones the whole hierarchy with its components. References that point into the original
        /// hierarchy point into the clone; listeners added at run time are not copied.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent, bool instantiateInWorldSpace)
        {
            var map = new Dictionary<Object, Object>();
            GameObject clone = CloneTree(original, map);
            foreach (Object o in map.Values)
                if (o is Component c) Remap(c, map);
            clone.transform.SetParent(parent, instantiateInWorldSpace);
            clone.Wake();
            return clone;
        }

        static GameObject CloneTree(GameObject original, Dictionary<Object, Object> map)
        {
            // The copy keeps the original's name; Unity names the root copy after the original
            // with "(Clone)" appended.
            var copy = new GameObject(original.name, original.activeSelf, original.layer);
            map[original] = copy;
            foreach (Component c in original.m_components)
            {
                // MemberwiseClone copies every field, private and non-serialized ones included,
                // where Unity's Instantiate copies only serialized fields and leaves the rest at
                // their initial values.
                var cc = (Component)c.MemberwiseClone();
                cc.m_id = ++s_nextId;
                cc.m_gameObject = copy;
                cc.m_awoken = cc.m_started = false;
                copy.m_components.Add(cc);
                map[c] = cc;
                if (cc is Transform t)
                {
                    t.m_parent = null;
                    t.m_children = new List<Transform>();
                    copy.transform = t;
                }
            }
            foreach (Transform child in original.transform.m_children)
            {
                Transform ct = CloneTree(child.gameObject, map).transform;
                ct.m_parent = copy.transform;
                copy.transform.m_children.Add(ct);
            }
            return copy;
        }

        static void Remap(Component c, Dictionary<Object, Object> map)
        {
            for (Type t = c.GetType(); t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object v = f.GetValue(c);
                    // Every event field gets a new, empty event, so listeners set up in the editor
                    // are dropped too, whereas Unity copies those persistent listeners to the
                    // clone.
                    if (v is Object o && map.TryGetValue(o, out Object clone)) f.SetValue(c, clone);
                    else if (v is Events.UnityEventBase) f.SetValue(c, Activator.CreateInstance(v.GetType()));
                    else if (v is RectOffset r) f.SetValue(c, new RectOffset(r.left, r.right, r.top, r.bottom));
                    else if (v is IList && HoldsObjects(v.GetType()))
                    {
                        IList copy = v is Array a ? (IList)a.Clone() : (IList)Activator.CreateInstance(v.GetType(), v);
                        for (int i = 0; i < copy.Count; i++)
                            if (copy[i] is Object e && map.TryGetValue(e, out Object ec)) copy[i] = ec;
                        f.SetValue(c, copy);
                    }
                }
        }

        static bool HoldsObjects(Type listType) => typeof(Object).IsAssignableFrom(
            listType.IsArray ? listType.GetElementType() : listType.IsGenericType ? listType.GetGenericArguments()[0] : typeof(object));
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        bool m_active;

        public int layer;
        public Transform transform { get; internal set; }
        public GameObject gameObject => this;

        public GameObject(string name, params Type[] components) : this(name, true, 0)
        {
            transform = Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
            Attach(transform);
            foreach (Type type in components)
                if (type != typeof(RectTransform)) AddComponent(type);
        }

        internal GameObject(string name, bool active, int layer)
        {
            this.name = name;
            m_active = active;
            this.layer = layer;
            s_all.Add(this);
        }

        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            // Only Awake is sent on activation here; Unity also sends OnEnable and OnDisable as
            // the object becomes active or inactive in the hierarchy.
            m_active = value;
            Wake();
        }

        /// <summary>Runs Awake on every component that has become active and has not had it yet.</summary>
        internal void Wake()
        {
            if (!activeInHierarchy) return;
            foreach (Component c in m_components.ToArray()) c.Wake();
            foreach (Transform child in transform.m_children.ToArray()) child.gameObject.Wake();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (activeInHierarchy) c.Wake();
            return c;
        }

        void Attach(Component c)
        {
            c.m_gameObject = this;
            m_components.Add(c);
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_components)
                if (c is T t) return t;
            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] found = GetComponentsInChildren<T>(includeInactive);
            return found.Length > 0 ? found[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            if (includeInactive || activeInHierarchy) Collect(found, includeInactive);
            return found.ToArray();
        }

        void Collect<T>(List<T> found, bool includeInactive)
        {
            foreach (Component c in m_components)
                if (c is T t) found.Add(t);
            foreach (Transform child in transform.m_children)
                if (includeInactive || child.gameObject.activeSelf) child.gameObject.Collect(found, includeInactive);
        }

        internal void Kill()
        {
            if (m_destroyed) return;
            foreach (Transform child in transform.m_children.ToArray()) child.gameObject.Kill();
            foreach (Component c in m_components.ToArray())
                if (!(c is Transform)) c.Kill();
            transform.m_parent?.m_children.Remove(transform);
            transform.m_destroyed = m_destroyed = true;
            s_all.Remove(this);
        }
    }

    public class Component : Object
    {
        static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();
        internal GameObject m_gameObject;
        internal bool m_awoken, m_started;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public override string name { get => m_gameObject.name; set => m_gameObject.name = value; }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        internal void Wake()
        {
            if (m_awoken) return;
            m_awoken = true;
            Send("Awake");
        }

        /// <summary>One frame message; Start comes before the first one.</summary>
        internal void Tick(string message)
        {
            if (m_destroyed || this is Behaviour b && !b.enabled) return;
            if (!m_started)
            {
                m_started = true;
                Send("Start");
            }
            Send(message);
        }

        internal void Kill()
        {
            if (m_destroyed) return;
            if (m_awoken) Send("OnDestroy");
            m_destroyed = true;
            m_gameObject.m_components.Remove(this);
        }

        void Send(string message)
        {
            Type type = GetType();
            if (!s_messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                s_messages[(type, message)] = method;
            }
            try
            {
                method?.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Changing it sends no OnEnable or OnDisable, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal Transform m_parent;
        internal List<Transform> m_children = new List<Transform>();
        Vector3 m_localPosition;

        public Vector3 localScale = Vector3.one;
        public Quaternion rotation = Quaternion.identity;

        public Transform parent => m_parent;
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];
        /// <summary>
        /// A root transform gives 0 here; Unity gives its index among the scene's root objects.
        /// </summary>
        public int GetSiblingIndex() => m_parent != null ? m_parent.m_children.IndexOf(this) : 0;

        public virtual Vector3 localPosition { get => m_localPosition; set => m_localPosition = value; }

        public Vector3 position
        {
            get => m_parent == null ? localPosition : m_parent.TransformPoint(localPosition);
            set => localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }

        public Vector3 lossyScale => m_parent == null ? localScale : Vector3.Scale(m_parent.lossyScale, localScale);

        public Vector3 TransformPoint(Vector3 point) => position + Vector3.Scale(lossyScale, point);

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 s = lossyScale, d = point - position;
            return new Vector3(d.x / s.x, d.y / s.y, d.z / s.z);
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 world = position;
            m_parent?.m_children.Remove(this);
            m_parent = parent;
            parent?.m_children.Add(this);
            if (worldPositionStays) position = world;
            gameObject.Wake();
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.m_parent)
                if (t == parent) return true;
            return false;
        }
    }

    /// <summary>
    /// The rect follows the parent's rect through the anchors, as the engine's does; the layout code
    /// and the settings window measure and place with it.
    /// </summary>
    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta = new Vector2(100f, 100f);
        public Vector2 anchoredPosition;

        Rect ParentRect => parent is RectTransform p ? p.rect : default;

        Vector2 AnchorPoint
        {
            get
            {
                Rect pr = ParentRect;
                return pr.position + Vector2.Scale(pr.size, anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot));
            }
        }

        public Rect rect
        {
            get
            {
                Vector2 size = Vector2.Scale(ParentRect.size, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        public override Vector3 localPosition
        {
            get => AnchorPoint + anchoredPosition;
            set => anchoredPosition = (Vector2)value - AnchorPoint;
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += Vector2.Scale(d, pivot);
            }
        }

        /// <summary>Bottom left, top left, top right, bottom right.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = TransformPoint(new Vector2(r.xMin, r.yMin));
            corners[1] = TransformPoint(new Vector2(r.xMin, r.yMax));
            corners[2] = TransformPoint(new Vector2(r.xMax, r.yMax));
            corners[3] = TransformPoint(new Vector2(r.xMax, r.yMin));
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Vector2 parentSize = ParentRect.size;
            if (axis == Axis.Horizontal) sizeDelta.x = size - parentSize.x * (anchorMax.x - anchorMin.x);
            else sizeDelta.y = size - parentSize.y * (anchorMax.y - anchorMin.y);
        }
    }
}
