// Stand-in for UnityEngine's object model: Object, GameObject, Component, Behaviour, MonoBehaviour,
// Transform and RectTransform, with the hierarchy, component and activity rules the scripts rely on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        [NonSerialized] internal bool destroyed;
        [NonSerialized] internal bool pendingDestroy;
        [NonSerialized] private string objectName = "";

        public virtual string name
        {
            get => objectName;
            set => objectName = value;
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed;
            bool bNull = b is null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object other) => other is Object o ? this == o : (other == null && destroyed);
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name;

        public static void Destroy(Object obj) => Engine.Destroy(obj);
        public static void DontDestroyOnLoad(Object target) => Engine.DontDestroyOnLoad(target);

        public static T Instantiate<T>(T original) where T : Object => Engine.Instantiate(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Engine.Instantiate(original, parent);
        /// <summary>
        /// The worldPositionStays argument is ignored in this stub, whereas Unity keeps the world
        /// position only when it is true and otherwise keeps the local values.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => Engine.Instantiate(original, parent);

        public static T FindFirstObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();

        /// <summary>
        /// The sortMode argument is ignored in this stub, which returns objects in registration
        /// order, whereas Unity sorts by instance ID when InstanceID is passed.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            List<T> found = new List<T>();
            foreach (GameObject go in Engine.AllObjects())
            {
                if (!go.activeInHierarchy) continue;
                if (go is T g) found.Add(g);
                foreach (Component c in go.components)
                {
                    if (c is T t && !c.destroyed) found.Add(t);
                }
            }
            return found.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> components = new List<Component>();
        [NonSerialized] internal RectTransform rect;
        [NonSerialized] internal bool isActiveSelf = true;
        [NonSerialized] internal bool lastActiveInHierarchy = true;
        [NonSerialized] internal bool dontDestroyOnLoad;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            // Every GameObject in this stub gets a RectTransform, whereas in Unity a plain new
            // GameObject gets an ordinary Transform.
            rect = new RectTransform();
            rect.go = this;
            components.Add(rect);
            Engine.Register(this);
        }

        public Transform transform => rect;
        public GameObject gameObject => this;
        public bool activeSelf => isActiveSelf;
        public bool activeInHierarchy => isActiveSelf && (rect.parentTransform == null || rect.parentTransform.go.activeInHierarchy);

        // The objects whose SetActive is sending its messages: as in Unity, no object moves into or out of them meanwhile
        internal static readonly List<GameObject> activating = new List<GameObject>();

        public void SetActive(bool value)
        {
            if (isActiveSelf == value) return;
            isActiveSelf = value;
            activating.Add(this);
            Engine.RefreshActivity(this);
            activating.Remove(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (type == typeof(RectTransform) || type == typeof(Transform)) return rect;
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (req.type != null && GetComponent(req.type) == null) AddComponent(req.type);
            }
            Component c = (Component)Activator.CreateInstance(type, true);
            c.go = this;
            components.Add(c);
            Engine.OnComponentAdded(c);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (Component c in components)
            {
                if (!c.destroyed && type.IsInstanceOfType(c)) return c;
            }
            return null;
        }

        public T[] GetComponents<T>() => components.Where(c => !c.destroyed && c is T).Cast<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> result = new List<T>();
            Collect(this, includeInactive, result);
            return result.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> result)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (Component c in go.components)
            {
                if (!c.destroyed && c is T t) result.Add(t);
            }
            foreach (Transform child in go.rect.children.ToList())
            {
                Collect(child.go, includeInactive, result);
            }
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = rect; t != null; t = t.parentTransform)
            {
                if (!includeInactive && !t.go.activeInHierarchy) continue;
                T found = t.go.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject go;

        public GameObject gameObject => go;
        public Transform transform => go.rect;

        public override string name
        {
            get => go.name;
            set => go.name = value;
        }

        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type type) => go.GetComponent(type);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => go.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        private bool enabledState = true;

        public bool enabled
        {
            get => enabledState;
            set
            {
                if (enabledState == value) return;
                enabledState = value;
                Engine.OnEnabledChanged(this);
            }
        }

        public bool isActiveAndEnabled => enabledState && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool awoken;
        [NonSerialized] internal bool started;
        [NonSerialized] internal bool enableCalled;

        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
        public void StopCoroutine(Coroutine routine) => Engine.StopCoroutine(routine);
        public void StopAllCoroutines() => Engine.StopAllCoroutines(this);
        public static void print(object message) => Debug.Log(message);
    }

    public class Transform : Component, IEnumerable
    {
        [NonSerialized] internal Transform parentTransform;
        [NonSerialized] internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition;
        public Vector3 localScale = Vector3.one;
        public Quaternion localRotation = Quaternion.identity;

        public Transform parent
        {
            get => parentTransform;
            set => SetParent(value, true);
        }

        public Vector3 position
        {
            // World position in this stub is the sum of local positions up the chain, whereas
            // Unity also applies each parent's rotation and scale.
            get => (parentTransform != null ? parentTransform.position : Vector3.zero) + localPosition;
            set => localPosition = value - (parentTransform != null ? parentTransform.position : Vector3.zero);
        }

        public Quaternion rotation
        {
            // This stub returns only the local rotation, whereas Unity composes it with every
            // parent's rotation.
            get => localRotation;
            set => localRotation = value;
        }

        /// <summary>
        /// This stub always gives the world forward axis, whereas Unity rotates it by the
        /// transform's rotation.
        /// </summary>
        public Vector3 forward => Vector3.forward;
        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];
        /// <summary>
        /// This stub only adds the point to the position, whereas Unity also applies rotation and
        /// scale.
        /// </summary>
        public Vector3 TransformPoint(Vector3 point) => position + point;

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (GameObject.activating.Any(a => (parentTransform != null && parentTransform.IsChildOf(a.rect)) || (newParent != null && newParent.IsChildOf(a.rect))))
            {
                Debug.LogError($"Cannot move '{go.name}' while its parent is being activated or deactivated.");
                return;
            }
            Vector3 world = position;
            if (parentTransform != null) parentTransform.children.Remove(this);
            parentTransform = newParent;
            if (newParent != null) newParent.children.Add(this);
            if (worldPositionStays) position = world;
            Engine.RefreshActivity(go);
        }

        /// <summary>
        /// A root transform always reports index 0 in this stub, whereas Unity gives its index
        /// among the scene's root objects.
        /// </summary>
        public int GetSiblingIndex() => parentTransform != null ? parentTransform.children.IndexOf(this) : 0;

        public void SetSiblingIndex(int index)
        {
            if (parentTransform == null) return;
            List<Transform> list = parentTransform.children;
            list.Remove(this);
            list.Insert(Math.Max(0, Math.Min(index, list.Count)), this);
        }

        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                current = current.children.FirstOrDefault(c => c.name == part);
                if (current == null) return null;
            }
            return current;
        }

        public bool IsChildOf(Transform ancestor)
        {
            for (Transform t = this; t != null; t = t.parentTransform)
            {
                if (t == ancestor) return true;
            }
            return false;
        }

        // Walks the children by index, as Unity does: a loop that moves children does not throw
        public IEnumerator GetEnumerator()
        {
            for (int i = 0; i < children.Count; i++)
            {
                yield return children[i];
            }
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 offsetMin;
        public Vector2 offsetMax;
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta = new Vector2(100f, 100f);
        public Vector2 anchoredPosition;

        /// <summary>
        /// This stub derives the rect from sizeDelta and pivot alone, whereas Unity also uses the
        /// anchors and the parent's size, so stretched anchors give a different size there.
        /// </summary>
        public Rect rect => new Rect(-sizeDelta.x * pivot.x, -sizeDelta.y * pivot.y, sizeDelta.x, sizeDelta.y);
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class RangeAttribute : Attribute
    {
        public RangeAttribute(float min, float max) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class RequireComponent : Attribute
    {
        public Type type;

        public RequireComponent(Type requiredComponent)
        {
            type = requiredComponent;
        }
    }
}
