// Stand-in for Unity's UnityEngine.dll, with Host.RunFrame, by which the host runs a frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
#pragma warning disable CS0660, CS0661 // == and != only add Unity's null rule
    public class Object
    {
        internal bool destroyed;

        public virtual string name { get; set; }

        // As in Unity, a destroyed object compares equal to null.
        private static Object Live(Object o) => o is null || o.destroyed ? null : o;
        public static bool operator ==(Object a, Object b) => ReferenceEquals(Live(a), Live(b));
        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>
        /// Destroys at once and only a GameObject, since a component fails the cast. Unity instead
        /// defers destruction to the end of the frame and can remove a single component.
        /// </summary>
        public static void Destroy(Object obj)
        {
            var go = (GameObject)obj;
            go.transform.SetParent(null);
            go.Kill();
        }

        // There are no scene loads here, so nothing is ever unloaded.
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>
        /// Awake is not called on the copy, unlike Unity's Instantiate.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            var copy = original.Copy();
            copy.transform.SetParent(parent);
            return copy;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes; Unity would also call OnEnable or OnDisable.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T();
            component.AttachTo(this);
            // Awake runs even on an inactive object, where Unity waits until the object is active.
            component.Call("Awake");
            return component;
        }

        public T GetComponent<T>() => GetComponents<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        // Depth first, this object before its children.
        public T GetComponentInChildren<T>(bool includeInactive) => !includeInactive && !activeInHierarchy ? default
            : components.OfType<T>().Concat(transform.Cast<Transform>().Select(
                child => child.gameObject.GetComponentInChildren<T>(includeInactive)).Where(c => c != null)).FirstOrDefault();

        internal GameObject Copy()
        {
            var copy = new GameObject(name) { activeSelf = activeSelf };
            foreach (var component in components.Skip(1)) component.CopyTo(copy);
            foreach (Transform child in transform) child.gameObject.Copy().transform.SetParent(copy.transform);
            return copy;
        }

        internal void Kill()
        {
            destroyed = true;
            foreach (var component in components) component.destroyed = true;
            foreach (Transform child in transform) child.gameObject.Kill();
        }
    }

    public class Component : Object
    {
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        public GameObject gameObject { get; private set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);

        internal void AttachTo(GameObject go)
        {
            gameObject = go;
            go.components.Add(this);
            if (this is MonoBehaviour behaviour) MonoBehaviour.live.Add(behaviour);
        }

        // Fields are copied, but a copy gets none of the original's runtime listeners.
        internal void CopyTo(GameObject go)
        {
            // Copies every field shallowly, private ones included, whereas Unity's Instantiate
            // copies only serialized fields.
            var copy = (Component)MemberwiseClone();
            foreach (var field in GetType().GetFields(Members))
                if (typeof(UnityEventBase).IsAssignableFrom(field.FieldType))
                    field.SetValue(copy, Activator.CreateInstance(field.FieldType));
            copy.AttachTo(go);
        }

        internal void Call(string message) => GetType().GetMethod(message, Members)?.Invoke(this, null);
    }

    public class MonoBehaviour : Component
    {
        internal static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();
    }

    public class Transform : Component, IEnumerable
    {
        private readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }
        public int childCount => children.Count;

        public void SetParent(Transform value)
        {
            parent?.children.Remove(this);
            parent = value;
            value?.children.Add(this);
        }

        public Transform Find(string path)
        {
            var found = this;
            foreach (var part in path.Split('/'))
                if ((found = found.children.FirstOrDefault(c => c.name == part)) is null) return null;
            return found;
        }

        public int GetSiblingIndex() => parent.children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            parent.children.Remove(this);
            parent.children.Insert(index, this);
        }

        // Over a copy, so that children can be destroyed or moved while they are enumerated.
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
    }

    public enum KeyCode { Escape = 27 }

    public static class Input
    {
        internal static KeyCode[] pressed = new KeyCode[0];

        public static bool GetKeyDown(KeyCode key) => Array.IndexOf(pressed, key) >= 0;
    }

    // Not in Unity: the host's side of the player loop.
    public static class Host
    {
        public static void RunFrame(float seconds, params KeyCode[] keysDown)
        {
            Time.unscaledTime += seconds;
            Input.pressed = keysDown;
            foreach (var behaviour in MonoBehaviour.live.ToList())
                if (!behaviour.destroyed && behaviour.gameObject.activeInHierarchy) behaviour.Call("Update");
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase { }

    public class UnityEvent : UnityEventBase
    {
        private UnityAction calls;
        public void AddListener(UnityAction call) => calls += call;
        public void Invoke() => calls?.Invoke();
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        private UnityAction<T0> calls;
        public void AddListener(UnityAction<T0> call) => calls += call;
        public void Invoke(T0 arg0) => calls?.Invoke(arg0);
    }
}
