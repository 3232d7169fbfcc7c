// Stand-in for the UnityEngine the game runs on: objects, components, the transform tree and a
// frame step, with only the members that CrowbarShop, the game stand-in and stubs/Host call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private bool _destroyed;

        public string name { get; set; }

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o._destroyed;

        /// <summary>
        /// As in Unity, a destroyed object compares equal to null.
        /// </summary>
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : ReferenceEquals(a, b);

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o && this == o;

        public override int GetHashCode() => base.GetHashCode();

        public static T FindObjectOfType<T>() where T : Object
        {
            return GameObject.Live.Where(g => g.activeInHierarchy).SelectMany(g => g.Components).OfType<T>()
                .FirstOrDefault();
        }

        /// <summary>
        /// Clones the whole GameObject of original under parent and returns the copy of original.
        /// Fields of the copied behaviours that pointed into the original tree point into the copy.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            var source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var copies = new Dictionary<Object, Object>();
            Copy(source, parent, copies);
            foreach (var behaviour in copies.Values.OfType<MonoBehaviour>())
            {
                for (var type = behaviour.GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
                {
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public |
                                                         BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (field.GetValue(behaviour) is Object value && copies.TryGetValue(value, out var copy))
                        {
                            field.SetValue(behaviour, copy);
                        }
                    }
                }
            }
            return (T)copies[original];
        }

        private static void Copy(GameObject source, Transform parent, Dictionary<Object, Object> copies)
        {
            // The copy keeps the source's name, while Unity appends "(Clone)" to the name of the
            // instantiated root.
            var copy = new GameObject(source.name);
            copy.SetActive(source.activeSelf);
            copy.transform.parent = parent;
            copy.transform.position = source.transform.position;
            copies[source] = copy;
            copies[source.transform] = copy.transform;
            foreach (var component in source.Components.Where(c => !(c is Transform)))
            {
                var clone = (Component)component.MemberwiseClone();
                clone.gameObject = copy;
                if (clone is MonoBehaviour behaviour)
                {
                    behaviour.Started = false;
                }
                copy.Components.Add(clone);
                copies[component] = clone;
            }
            foreach (var child in source.transform.Children.ToList())
            {
                Copy(child.gameObject, copy.transform, copies);
            }
        }

        /// <summary>
        /// Destruction happens at once here: the object leaves its parent and compares equal to
        /// null immediately. Unity destroys it only after the current Update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (IsNull(obj))
            {
                return;
            }
            obj._destroyed = true;
            if (obj is Component component)
            {
                component.gameObject.Components.Remove(component);
                return;
            }

            var gameObject = (GameObject)obj;
            gameObject.transform.parent = null;
            GameObject.Live.Remove(gameObject);
            foreach (var c in gameObject.Components.ToList())
            {
                c._destroyed = true;
            }
            foreach (var child in gameObject.transform.Children.ToList())
            {
                Destroy(child.gameObject);
            }
        }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);

        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            activeSelf = true;
            transform = new Transform { gameObject = this, name = name };
            Components.Add(transform);
            Live.Add(this);
        }

        public bool activeSelf { get; private set; }

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public Transform transform { get; }

        public void SetActive(bool value) => activeSelf = value;

        public T GetComponent<T>() where T : Component => Components.OfType<T>().FirstOrDefault();

        public T AddComponent<T>() where T : Component
        {
            var component = (T)Activator.CreateInstance(typeof(T), nonPublic: true);
            component.gameObject = this;
            component.name = name;
            Components.Add(component);
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;
    }

    public class MonoBehaviour : Component
    {
        internal bool Started;
    }

    public class Transform : Component
    {
        private Transform _parent;
        internal readonly List<Transform> Children = new List<Transform>();

        /// <summary>
        /// Stored as set and never moved with the parent, whereas in Unity position is the world
        /// position, derived through the parent chain.
        /// </summary>
        public Vector3 position { get; set; }

        public Transform parent
        {
            get => _parent;
            set
            {
                _parent?.Children.Remove(this);
                _parent = value;
                _parent?.Children.Add(this);
            }
        }

        public int childCount => Children.Count;

        public Transform GetChild(int index) => Children[index];
    }

    public static class Time
    {
        public static float unscaledDeltaTime { get; internal set; }
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    }

    /// <summary>
    /// One frame of the player loop: Start once, then Update, on each active MonoBehaviour.
    /// </summary>
    public static class Frame
    {
        public static void Step(float unscaledDeltaTime)
        {
            Time.unscaledDeltaTime = unscaledDeltaTime;
            foreach (var behaviour in GameObject.Live.Where(g => g.activeInHierarchy).SelectMany(g => g.Components)
                         .OfType<MonoBehaviour>().ToList())
            {
                if (behaviour == null)
                {
                    continue;
                }
                if (!behaviour.Started)
                {
                    behaviour.Started = true;
                    Call(behaviour, "Start");
                }
                Call(behaviour, "Update");
            }
        }

        private static void Call(MonoBehaviour behaviour, string method)
        {
            behaviour.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(behaviour, null);
        }
    }
}
