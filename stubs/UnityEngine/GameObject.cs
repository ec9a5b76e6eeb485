// Stand-in for UnityEngine's GameObject and Transform/RectTransform; not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();
        private bool activeSelfValue = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Transform t = components.Any(c => typeof(RectTransform).IsAssignableFrom(c)) ? new RectTransform() : new Transform();
            t.gameObject = this;
            this.components.Add(t);
            transform = t;
            foreach (Type type in components)
            {
                if (!typeof(Transform).IsAssignableFrom(type))
                {
                    AddComponent(type);
                }
            }
        }

        public Transform transform { get; private set; }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => !destroyed && activeSelfValue && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelfValue == value)
            {
                return;
            }

            bool before = activeInHierarchy;
            activeSelfValue = value;
            if (before != activeInHierarchy)
            {
                Propagate(activeInHierarchy);
            }
        }

        internal void Propagate(bool active)
        {
            foreach (Component c in components.ToArray())
            {
                if (c is Behaviour b && !b.enabled)
                {
                    continue;
                }

                c.HierarchyActiveChanged(active);
            }

            foreach (Transform child in transform.Children.ToArray())
            {
                if (child.gameObject.activeSelf)
                {
                    child.gameObject.Propagate(active);
                }
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (typeof(RectTransform) == type)
            {
                if (!(transform is RectTransform))
                {
                    var rect = new RectTransform();
                    rect.gameObject = this;
                    rect.Adopt(transform);
                    components[components.IndexOf(transform)] = rect;
                    transform = rect;
                }

                return transform;
            }

            // DisallowMultipleComponent is never checked here, so a second component of the same
            // type is added, unlike Unity, which refuses it.
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            foreach (object attribute in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                var required = ((RequireComponent)attribute).m_Type0;
                if (required != null && GetComponent(required) == null)
                {
                    AddComponent(required);
                }
            }

            component.Attached();
            return component;
        }

        internal void RemoveComponent(Component component) => components.Remove(component);

        public T GetComponent<T>() => (T)(object)components.FirstOrDefault(c => c is T && !c.destroyed);

        public Component GetComponent(Type type) => components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.destroyed);

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        /// <summary>Stand-in: an inactive object and its children are skipped unless inactive ones are asked for.</summary>
        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeSelf) return;
            found.AddRange(components.Where(c => !c.destroyed).OfType<T>());
            foreach (Transform child in transform.Children)
            {
                child.gameObject.Collect(found, includeInactive);
            }
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null)
                {
                    return c;
                }
            }

            return default;
        }

        /// <summary>Stand-in for Instantiate: copies the tree, each component a field-by-field copy.</summary>
        internal GameObject CloneTree(Transform parent)
        {
            // The copy keeps the source name unchanged, unlike Unity, which appends "(Clone)" to
            // an instantiated object's name.
            var copy = new GameObject(name) { activeSelfValue = false };
            copy.components.Clear();
            copy.components.AddRange(components.Select(c => c.CloneFor(copy)));
            copy.transform = (Transform)copy.components[components.IndexOf(transform)];
            copy.transform.SetParent(parent, false);
            foreach (Transform child in transform.Children.ToArray())
            {
                child.gameObject.CloneTree(copy.transform);
            }

            foreach (Component c in copy.components.ToArray())
            {
                c.Attached();
            }

            copy.SetActive(activeSelfValue);
            return copy;
        }

        internal void DestroyTree()
        {
            foreach (Transform child in transform.Children.ToArray())
            {
                child.gameObject.DestroyTree();
            }

            foreach (Component c in components.ToArray())
            {
                c.Destroyed();
            }

            transform.SetParent(null);
            destroyed = true;
        }

        /// <summary>
        /// Always null in this stub, unlike Unity, which searches active objects by name.
        /// </summary>
        public static GameObject Find(string name) => null;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class DisallowMultipleComponent : Attribute { }

    public class Transform : Component, IEnumerable
    {
        private List<Transform> children = new List<Transform>();
        private Transform parentValue;

        internal List<Transform> Children => children;

        internal override Component CloneFor(GameObject go)
        {
            var copy = (Transform)base.CloneFor(go);
            copy.children = new List<Transform>();
            copy.parentValue = null;
            return copy;
        }

        internal void Adopt(Transform old)
        {
            parentValue = old.parentValue;
            if (parentValue != null)
            {
                parentValue.children[parentValue.children.IndexOf(old)] = this;
            }

            children.AddRange(old.children);
            foreach (Transform c in children)
            {
                c.parentValue = this;
            }

            localPosition = old.localPosition;
            localRotation = old.localRotation;
            localScale = old.localScale;
        }

        public Transform parent
        {
            get => parentValue;
            set => SetParent(value);
        }

        public Transform root => parentValue == null ? this : parentValue.root;

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        /// <summary>
        /// worldPositionStays is ignored: local position, rotation and scale stay as they are, so
        /// world pose changes with the new parent, unlike Unity, which adjusts the local values
        /// when it is true.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            bool before = gameObject.activeInHierarchy;
            parentValue?.children.Remove(this);
            parentValue = newParent;
            newParent?.children.Add(this);
            bool after = gameObject.activeInHierarchy;
            if (before != after && gameObject.activeSelf)
            {
                gameObject.Propagate(after);
            }
        }

        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        public Transform Find(string n)
        {
            string[] parts = n.Split('/');
            Transform current = this;
            foreach (string part in parts)
            {
                current = current.children.FirstOrDefault(c => c.gameObject.name == part);
                if (current == null)
                {
                    return null;
                }
            }

            return current;
        }

        public int GetSiblingIndex() => parentValue == null ? 0 : parentValue.children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if (parentValue == null)
            {
                return;
            }

            parentValue.children.Remove(this);
            parentValue.children.Insert(Math.Max(0, Math.Min(index, parentValue.children.Count)), this);
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public void SetAsFirstSibling() => SetSiblingIndex(0);

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t.parentValue)
            {
                if (t == other)
                {
                    return true;
                }
            }

            return false;
        }

        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }

        public Vector3 position
        {
            get => parentValue == null ? localPosition : parentValue.TransformPoint(localPosition);
            set => localPosition = parentValue == null ? value : parentValue.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentValue == null ? localRotation : parentValue.rotation * localRotation;
            set => localRotation = parentValue == null ? value : Quaternion.Inverse(parentValue.rotation) * value;
        }

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => parentValue == null ? localScale : Vector3.Scale(parentValue.lossyScale, localScale);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 world = localRotation * Vector3.Scale(localScale, p) + localPosition;
            return parentValue == null ? world : parentValue.TransformPoint(world);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = parentValue == null ? p : parentValue.InverseTransformPoint(p);
            Vector3 r = Quaternion.Inverse(localRotation) * (local - localPosition);
            return new Vector3(Div(r.x, localScale.x), Div(r.y, localScale.y), Div(r.z, localScale.z));
        }

        public Vector3 TransformDirection(Vector3 d) => rotation * d;

        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        public void LookAt(Vector3 target) => rotation = Quaternion.LookRotation(target - position);

        public void LookAt(Vector3 target, Vector3 up) => rotation = Quaternion.LookRotation(target - position, up);

        public void SetPositionAndRotation(Vector3 p, Quaternion r)
        {
            position = p;
            rotation = r;
        }

        private static float Div(float a, float b) => b == 0f ? 0f : a / b;
    }
}
