// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI, TMPro): game objects with components
// and children, cloning, buttons with click listeners, text labels and a dropdown. Nothing renders.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        // A live object is true, a missing one false, as in `if (obj)`.
        public static implicit operator bool(Object obj)
        {
            // Only null gives false here. In Unity a destroyed object also tests false.
            return !ReferenceEquals(obj, null);
        }

        // Copies the game object with its components and children, the click listeners saved with
        // a button included.
        public static GameObject Instantiate(GameObject original, Transform parent, bool instantiateInWorldSpace)
        {
            // The copy keeps the original's name. Unity appends "(Clone)".
            var copy = original.Copy();
            copy.transform.parent = parent;
            return copy;
        }
    }

    public class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            AddComponent(typeof(Transform));
        }

        public string name { get; set; }
        public bool activeSelf { get; private set; } = true;
        public Transform transform { get; private set; }

        public void SetActive(bool value)
        {
            activeSelf = value;
        }

        public T GetComponent<T>()
        {
            return _components.OfType<T>().FirstOrDefault();
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        // Adding a component runs its Awake, as the engine does.
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            Attach(component);
            // Awake runs even when the game object is inactive. Unity defers it until the object
            // becomes active.
            type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
            return component;
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            // A RectTransform takes the place of the plain Transform.
            if (component is Transform t)
            {
                _components.Remove(transform);
                transform = t;
            }
            _components.Add(component);
        }

        internal GameObject Copy()
        {
            var copy = new GameObject(name) { activeSelf = activeSelf };
            foreach (var component in _components) copy.Attach(component.CopyFor());
            foreach (var child in transform.children) child.gameObject.Copy().transform.parent = copy.transform;
            return copy;
        }

        internal T FindInChildren<T>(bool includeInactive)
        {
            if (!activeSelf && !includeInactive) return default(T);
            var own = GetComponent<T>();
            if (own != null) return own;
            return transform.children.Select(c => c.gameObject.FindInChildren<T>(includeInactive)).FirstOrDefault(found => found != null);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return gameObject.FindInChildren<T>(includeInactive);
        }

        // A copy for a cloned game object; components holding lists or listeners copy those too.
        internal virtual Component CopyFor()
        {
            return (Component)MemberwiseClone();
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public class Transform : Component
    {
        private Transform _parent;
        internal List<Transform> children = new List<Transform>();

        public Transform parent
        {
            get { return _parent; }
            set
            {
                _parent?.children.Remove(this);
                _parent = value;
                _parent?.children.Add(this);
            }
        }

        public Transform Find(string name)
        {
            // Only a direct child's exact name matches. Unity's Find also accepts a path with '/'
            // separators.
            return children.FirstOrDefault(c => c.gameObject.name == name);
        }

        internal override Component CopyFor()
        {
            var copy = (Transform)base.CopyFor();
            copy._parent = null;
            copy.children = new List<Transform>();
            return copy;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchoredPosition { get; set; }
        /// <summary>
        /// Settable here. In Unity, RectTransform.rect is read-only and follows from the anchors
        /// and size.
        /// </summary>
        public Rect rect { get; set; }
    }

    public struct Rect
    {
        public Rect(float height)
        {
            this.height = height;
        }

        public float height { get; }
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 operator +(Vector2 a, Vector2 b)
        {
            return new Vector2(a.x + b.x, a.y + b.y);
        }
    }

    public static class Mathf
    {
        public static int CeilToInt(float f)
        {
            return (int)Math.Ceiling(f);
        }
    }

    public static class Random
    {
        private static readonly System.Random Source = new System.Random();

        /// <summary>
        /// NextDouble never returns 1. Unity's Random.value can return 1.0.
        /// </summary>
        public static float value => (float)Source.NextDouble();
    }
}

namespace UnityEngine.UI
{
    public class Button : MonoBehaviour
    {
        public bool interactable { get; set; } = true;
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        internal override Component CopyFor()
        {
            var copy = (Button)base.CopyFor();
            copy.onClick = onClick.Copy();
            return copy;
        }

        // Listeners set on a prefab are saved with it: a clone has them, and RemoveAllListeners
        // leaves them. Listeners added at run time are neither.
        public class ButtonClickedEvent
        {
            private readonly List<Action> _persistent = new List<Action>();
            private readonly List<Action> _calls = new List<Action>();

            public void AddListener(Action call)
            {
                _calls.Add(call);
            }

            internal void AddPersistentListener(Action call)
            {
                _persistent.Add(call);
            }

            public void RemoveAllListeners()
            {
                _calls.Clear();
            }

            // What a click runs.
            public void Invoke()
            {
                foreach (var call in _persistent.Concat(_calls).ToList()) call();
            }

            internal ButtonClickedEvent Copy()
            {
                var copy = new ButtonClickedEvent();
                copy._persistent.AddRange(_persistent);
                return copy;
            }
        }
    }

    public class Text : MonoBehaviour
    {
        public string text { get; set; }
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.MonoBehaviour
    {
        public string text { get; set; } = "";
    }

    public class TMP_Dropdown : UnityEngine.MonoBehaviour
    {
        public List<OptionData> options { get; } = new List<OptionData>();
        public int value { get; set; }

        public class OptionData
        {
            public string text { get; set; }
        }
    }
}
