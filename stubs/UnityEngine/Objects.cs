/*
 * Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component,
 * Transform, RectTransform, MonoBehaviour, ScriptableObject). It is not Unity: it keeps a plain
 * hierarchy of objects in memory so the plug-in and the host program can run without the engine.
 * Like Unity, a destroyed object compares equal to null, AddComponent calls Awake, and
 * FindObjectOfType only finds live objects that are active.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; } = "";
        internal bool destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;
        public override int GetHashCode() => base.GetHashCode();

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            // Throws for anything but a GameObject, whereas Unity also accepts a component and
            // clones that component's GameObject.
            if (original is not GameObject go) throw new NotSupportedException("only GameObjects are cloned");
            GameObject copy = go.CloneInto(parent);
            copy.name = go.name + "(Clone)";
            return (T)(Object)copy;
        }

        public static T FindObjectOfType<T>() where T : Object =>
            GameObject.All.Where(g => !g.destroyed && g.activeInHierarchy)
                .SelectMany(g => g.Components).OfType<T>().FirstOrDefault();

        /// <summary>
        /// Destroys at once, where Unity waits until the end of the frame; destroying a Transform
        /// is silently ignored here.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is Component c && obj is not Transform) { c.destroyed = true; c.gameObject.Components.Remove(c); return; }
            if (obj is not GameObject go) return;
            foreach (Transform child in go.transform.Children.ToList()) Destroy(child.gameObject);
            go.destroyed = true;
            foreach (Component component in go.Components) component.destroyed = true;
            go.transform.SetParent(null);
            GameObject.All.Remove(go);
        }
    }

    public sealed class GameObject : Object
    {
        /// <summary>Every live GameObject, in creation order; the host runs their behaviours.</summary>
        public static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        public Transform transform { get; private set; }
        public bool activeSelf { get; private set; } = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            All.Add(this);
        }

        public bool activeInHierarchy =>
            activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only sets the flag: unlike Unity, no OnEnable, OnDisable or first Awake is called.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        private T Attach<T>(T component) where T : Component
        {
            component.gameObject = this;
            component.name = name;
            Components.Add(component);
            return component;
        }

        /// <summary>Adds the component and, as Unity does, calls its Awake when the object is active.</summary>
        public T AddComponent<T>() where T : Component, new() => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component component = Attach((Component)Activator.CreateInstance(type, true));
            // Only Awake is sent; Unity would also call OnEnable and later Start.
            if (activeInHierarchy) component.SendMessage("Awake");
            return component;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => Components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive) =>
            GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(Components.OfType<T>());
            foreach (Transform child in transform.Children) child.gameObject.Collect(found, includeInactive);
        }

        internal GameObject CloneInto(Transform parent)
        {
            // Cloned components get no Awake call, unlike Unity's Instantiate of an active object.
            var copy = new GameObject(name) { activeSelf = activeSelf };
            copy.Components.Clear();
            foreach (Component c in Components)
            {
                Component clone = c.CloneComponent();
                copy.Attach(clone);
                if (clone is Transform t) copy.transform = t;
            }
            copy.transform.SetParent(parent);
            foreach (Transform child in transform.Children.ToList()) child.gameObject.CloneInto(copy.transform);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);

        /// <summary>Calls a Unity message method (Awake, Update, OnGUI, ...) by name when the class has one.</summary>
        public void SendMessage(string method)
        {
            // Unlike Unity, which calls the method on every script of the GameObject, this
            // searches only this component.
            for (Type t = GetType(); t != null; t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) { m.Invoke(this, null); return; }
            }
        }

        internal virtual Component CloneComponent() => (Component)MemberwiseClone();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Unity calls Awake on a new ScriptableObject; this stub only runs the constructor.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public class Transform : Component
    {
        internal List<Transform> Children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 position { get; set; }
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];
        public Transform Find(string childName) => Children.FirstOrDefault(c => c.gameObject.name == childName);
        public int GetSiblingIndex() => parent != null ? parent.Children.IndexOf(this) : 0;

        public void SetAsFirstSibling()
        {
            if (parent == null) return;
            parent.Children.Remove(this);
            parent.Children.Insert(0, this);
        }

        public void SetParent(Transform newParent)
        {
            parent?.Children.Remove(this);
            parent = newParent;
            newParent?.Children.Add(this);
        }

        internal override Component CloneComponent()
        {
            var copy = (Transform)base.CloneComponent();
            copy.Children = new List<Transform>();
            copy.parent = null;
            return copy;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchoredPosition { get; set; }
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 sizeDelta { get; set; }
        /// <summary>
        /// Built from sizeDelta and pivot alone; Unity also adds the parent's size times the anchor
        /// spread.
        /// </summary>
        public Rect rect => new Rect(-sizeDelta.x * pivot.x, -sizeDelta.y * pivot.y, sizeDelta.x, sizeDelta.y);
    }
}
