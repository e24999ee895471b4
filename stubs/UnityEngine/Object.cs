// Stand-in for the Unity engine's object model: Object, GameObject, Component, Transform, RectTransform and
// MonoBehaviour with its messages (Awake, LateUpdate, OnDestroy) and coroutines. The host drives the frames
// with Time.RunFrame, a call of this stand-in only.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
#pragma warning disable CS0660, CS0661 // Unity compares objects with == alone
    public class Object
    {
        // The objects that are loaded: every live object, but for assets that still lie in Resources.
        internal static readonly List<Object> s_loaded = new List<Object>();
        private string m_name = "";
        internal bool m_destroyed;

        public Object() => s_loaded.Add(this);

        public virtual string name { get => m_name; set => m_name = value; }

        private static bool IsNull(Object obj) => ReferenceEquals(obj, null) || obj.m_destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object obj) => !IsNull(obj);

        // Destroys at once, where Unity waits for the end of the frame.
        public static void Destroy(Object obj)
        {
            if (IsNull(obj)) return;
            if (obj is GameObject go)
            {
                go.m_transform.SetParent(null);
                foreach (Transform child in go.m_transform) Destroy(child.gameObject);
                foreach (Component component in go.m_components.ToArray()) Destroy(component);
            }
            else if (obj is Component component)
            {
                MonoBehaviour.Send(component, "OnDestroy");
                component.m_gameObject.m_components.Remove(component);
            }
            obj.m_destroyed = true;
            s_loaded.Remove(obj);
        }

        public static T[] FindObjectsOfType<T>() where T : Object =>
            s_loaded.OfType<T>().Where(obj => !(obj is Component component) || component.gameObject.activeInHierarchy).ToArray();
    }
#pragma warning restore CS0660, CS0661

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal readonly Transform m_transform;
        private bool m_active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            m_transform = (Transform)AddComponent(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            foreach (Type type in components.Where(type => !typeof(Transform).IsAssignableFrom(type)))
                AddComponent(type);
        }

        public Transform transform => m_destroyed ? null : m_transform;
        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && (m_transform.parent == null || m_transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes here: no OnEnable or OnDisable is sent, where Unity sends those
        /// messages on activation and deactivation.
        /// </summary>
        public void SetActive(bool value) => m_active = value;

        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type);
            component.m_gameObject = this;
            m_components.Add(component);
            // Awake is sent even when the object is inactive, where Unity holds it back until the
            // object first becomes active.
            MonoBehaviour.Send(component, "Awake");
            return component;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!m_active && !includeInactive) return;
            found.AddRange(m_components.OfType<T>());
            foreach (Transform child in m_transform) child.gameObject.Collect(found, includeInactive);
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_destroyed ? null : m_gameObject;
        public Transform transform => gameObject?.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>()
        {
            for (Transform node = transform; node != null; node = node.parent)
                if (node.gameObject.GetComponent<T>() is T found) return found;
            return default;
        }
    }

    public class Transform : Component, IEnumerable
    {
        private Transform m_parent;
        private readonly List<Transform> m_children = new List<Transform>();
        public Vector3 localPosition;
        public Vector3 localScale = new Vector3(1f, 1f, 1f);

        public Transform parent => m_parent;
        public Transform root => m_parent == null ? this : m_parent.root;
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];
        public IEnumerator GetEnumerator() => m_children.ToList().GetEnumerator();

        // Keeps the local position, where Unity keeps the world position.
        public void SetParent(Transform parent)
        {
            m_parent?.m_children.Remove(this);
            m_parent = parent;
            parent?.m_children.Add(this);
        }

        public Vector3 position
        {
            // Only the parents' positions are added, with no scale or rotation. A child at local x
            // 10 under a parent at x 5 scaled by 2 lies at x 15 here, and at 25 in Unity.
            get => m_parent == null ? localPosition : m_parent.position + localPosition;
            set => localPosition = m_parent == null ? value : value - m_parent.position;
        }

        public Vector3 lossyScale
        {
            get
            {
                Vector3 scale = m_parent == null ? new Vector3(1f, 1f, 1f) : m_parent.lossyScale;
                return new Vector3(scale.x * localScale.x, scale.y * localScale.y, scale.z * localScale.z);
            }
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta;
        public Vector2 pivot = new Vector2(0.5f, 0.5f);

        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);

        // Bottom-left, top-left, top-right, bottom-right.
        public void GetWorldCorners(Vector3[] corners)
        {
            Vector3 origin = position, scale = lossyScale;
            Rect r = rect;
            corners[0] = origin + new Vector3(r.x * scale.x, r.y * scale.y, 0f);
            corners[1] = origin + new Vector3(r.x * scale.x, r.yMax * scale.y, 0f);
            corners[2] = origin + new Vector3(r.xMax * scale.x, r.yMax * scale.y, 0f);
            corners[3] = origin + new Vector3(r.xMax * scale.x, r.y * scale.y, 0f);
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float m_seconds;
        public WaitForSeconds(float seconds) => m_seconds = seconds;
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour m_owner;
        internal IEnumerator m_routine;
        internal int m_frame;
        internal double m_time;
    }

    public class MonoBehaviour : Component
    {
        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();
        private static readonly List<Coroutine> s_coroutines = new List<Coroutine>();

        // Runs the routine to its first yield at once, as Unity does.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine { m_owner = this, m_routine = routine };
            if (Step(coroutine)) s_coroutines.Add(coroutine);
            return coroutine;
        }

        private static bool Step(Coroutine coroutine)
        {
            if (!coroutine.m_routine.MoveNext()) return false;
            coroutine.m_frame = Time.frameCount;
            coroutine.m_time = coroutine.m_routine.Current is WaitForSeconds wait ? Time.s_time + wait.m_seconds : 0d;
            return true;
        }

        // Resumes the coroutines that are due: null waits for the next frame, WaitForSeconds for its time.
        internal static void RunCoroutines()
        {
            foreach (Coroutine coroutine in s_coroutines.ToArray())
            {
                // A coroutine ends here only when its owner is destroyed. Unity also stops it when
                // the owner's object is deactivated.
                if (coroutine.m_owner == null) s_coroutines.Remove(coroutine);
                else if (Time.frameCount > coroutine.m_frame && Time.s_time >= coroutine.m_time && !Step(coroutine))
                    s_coroutines.Remove(coroutine);
            }
        }

        // Calls a message method by name, as Unity does; an exception is logged and the frame goes on.
        internal static void Send(Component target, string message)
        {
            if (!(target is MonoBehaviour)) return;
            Type type = target.GetType();
            if (!s_messages.TryGetValue((type, message), out MethodInfo method))
                s_messages[(type, message)] = method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            try
            {
                method?.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null);
            }
            catch (Exception exception)
            {
                Debug.Write(LogType.Exception, exception);
            }
        }
    }

    public static class Time
    {
        internal static double s_time;

        public static int frameCount { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        /// <summary>
        /// This is the sum of the frame lengths the host passed to RunFrame, where Unity reads the
        /// real clock.
        /// </summary>
        public static float realtimeSinceStartup => (float)s_time;

        // Stand-in only: the host runs one frame of the given length.
        public static void RunFrame(float deltaTime)
        {
            frameCount++;
            unscaledDeltaTime = deltaTime;
            s_time += deltaTime;
            MonoBehaviour.RunCoroutines();
            foreach (MonoBehaviour behaviour in Object.FindObjectsOfType<MonoBehaviour>())
                if (behaviour != null) MonoBehaviour.Send(behaviour, "LateUpdate");
        }
    }
}
