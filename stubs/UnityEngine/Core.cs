// Stand-in for UnityEngine's object model (Object, GameObject, Component, Behaviour, MonoBehaviour,
// Transform) and the frame loop a host drives; not Unity's code. No renderer.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        /// <summary>
        /// Destroys at once, unlike Unity, which defers Destroy to the end of the current frame;
        /// DestroyImmediate here runs the same path.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is null || obj.destroyed)
            {
                return;
            }

            if (obj is GameObject go)
            {
                go.DestroyTree();
            }
            else if (obj is Component component)
            {
                component.gameObject?.RemoveComponent(component);
                component.Destroyed();
            }
            else
            {
                obj.destroyed = true;
            }
        }

        public static void DestroyImmediate(Object obj) => Destroy(obj);

        /// <summary>
        /// Empty in this stub, since it has no scenes to load; Unity marks the object to survive
        /// scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object obj) { }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (original is GameObject go)
            {
                return (T)(Object)go.CloneTree(parent);
            }

            if (original is Component c)
            {
                return (T)(Object)c.gameObject.CloneTree(parent).GetComponent(c.GetType());
            }

            return (T)original.MemberwiseClone();
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed;
            bool bNull = b is null || b.destroyed;
            if (aNull || bNull)
            {
                return aNull && bNull;
            }

            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object obj) => !(obj is null) && !obj.destroyed;

        public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;

        public override int GetHashCode() => base.GetHashCode();

        public override string ToString() => name;
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject?.transform;

        public new string name { get => gameObject?.name ?? ""; set { if (gameObject != null) gameObject.name = value; } }

        public T GetComponent<T>() => gameObject != null ? gameObject.GetComponent<T>() : default;

        public Component GetComponent(Type type) => gameObject?.GetComponent(type);

        public T GetComponentInChildren<T>() => gameObject != null ? gameObject.GetComponentInChildren<T>() : default;

        public T GetComponentInChildren<T>(bool includeInactive) => gameObject != null ? gameObject.GetComponentInChildren<T>(includeInactive) : default;

        public T[] GetComponentsInChildren<T>() => gameObject != null ? gameObject.GetComponentsInChildren<T>() : new T[0];

        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject != null ? gameObject.GetComponentsInChildren<T>(includeInactive) : new T[0];

        public T GetComponentInParent<T>() => gameObject != null ? gameObject.GetComponentInParent<T>() : default;

        public string tag { get; set; } = "Untagged";

        internal virtual void Attached() { }

        internal virtual Component CloneFor(GameObject go)
        {
            var copy = (Component)MemberwiseClone();
            copy.gameObject = go;
            return copy;
        }

        internal virtual void Destroyed()
        {
            destroyed = true;
        }

        internal virtual void HierarchyActiveChanged(bool active) { }
    }

    public class Behaviour : Component
    {
        private bool enabledValue = true;

        public bool enabled
        {
            get => enabledValue;
            set
            {
                if (enabledValue == value)
                {
                    return;
                }

                enabledValue = value;
                if (gameObject != null && gameObject.activeInHierarchy)
                {
                    HierarchyActiveChanged(value);
                }
            }
        }

        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private bool awoken;
        private bool started;

        internal void Invoke(string method)
        {
            for (Type t = GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(method, Flags | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null)
                {
                    m.Invoke(this, null);
                    return;
                }
            }
        }

        internal override Component CloneFor(GameObject go)
        {
            var copy = (MonoBehaviour)base.CloneFor(go);
            copy.awoken = copy.started = false;
            return copy;
        }

        internal override void Attached()
        {
            if (gameObject.activeInHierarchy)
            {
                Wake();
            }
        }

        private void Wake()
        {
            if (!awoken)
            {
                awoken = true;
                Invoke("Awake");
            }

            if (enabled && !destroyed)
            {
                Invoke("OnEnable");
                FrameLoop.Register(this);
            }
        }

        internal override void HierarchyActiveChanged(bool active)
        {
            if (active)
            {
                Wake();
            }
            else if (awoken)
            {
                FrameLoop.Unregister(this);
                Invoke("OnDisable");
            }
        }

        internal override void Destroyed()
        {
            if (awoken)
            {
                if (isActiveAndEnabled)
                {
                    Invoke("OnDisable");
                }

                Invoke("OnDestroy");
            }

            FrameLoop.Unregister(this);
            base.Destroyed();
        }

        internal void Tick(string method)
        {
            if (destroyed || !isActiveAndEnabled)
            {
                return;
            }

            if (!started)
            {
                started = true;
                Invoke("Start");
            }

            Invoke(method);
        }

        public Coroutine StartCoroutine(System.Collections.IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            FrameLoop.Start(coroutine);
            return coroutine;
        }

        public void StopCoroutine(Coroutine coroutine)
        {
            if (coroutine != null)
            {
                coroutine.stopped = true;
            }
        }

        public void StopAllCoroutines() => FrameLoop.StopAll(this);

        /// <summary>
        /// The delay is ignored here and the method runs at once, unlike Unity, which calls it
        /// after the given number of seconds.
        /// </summary>
        public void Invoke(string methodName, float time) => Invoke(methodName);
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour owner;
        internal readonly System.Collections.IEnumerator routine;
        internal bool stopped;

        internal Coroutine(MonoBehaviour owner, System.Collections.IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
        }
    }

    /// <summary>Stand-in only: the frame loop that the host drives in place of the engine.</summary>
    public static class FrameLoop
    {
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();

        internal static void Register(MonoBehaviour behaviour)
        {
            if (!behaviours.Contains(behaviour))
            {
                behaviours.Add(behaviour);
            }
        }

        internal static void Unregister(MonoBehaviour behaviour) => behaviours.Remove(behaviour);

        internal static void Start(Coroutine coroutine)
        {
            if (Step(coroutine))
            {
                coroutines.Add(coroutine);
            }
        }

        internal static void StopAll(MonoBehaviour owner) => coroutines.RemoveAll(c => c.owner == (Object)owner);

        /// <summary>
        /// Whatever the routine yields is ignored and it simply resumes on the next frame, unlike
        /// Unity, which honours yield instructions such as WaitForSeconds.
        /// </summary>
        private static bool Step(Coroutine c) => !c.stopped && !c.owner.destroyed && c.routine.MoveNext();

        /// <summary>Runs one frame: Update on every active behaviour, coroutines, then LateUpdate.</summary>
        public static void RunFrame(float deltaTime = 1f / 60f)
        {
            Time.Advance(deltaTime);
            // Behaviours tick in registration order; DefaultExecutionOrder is never read here,
            // unlike Unity, which orders scripts by it.
            foreach (MonoBehaviour b in behaviours.ToArray())
            {
                b.Tick("Update");
            }

            foreach (Coroutine c in coroutines.ToArray())
            {
                if (!Step(c))
                {
                    coroutines.Remove(c);
                }
            }

            foreach (MonoBehaviour b in behaviours.ToArray())
            {
                b.Tick("LateUpdate");
            }
        }

        public static void RunFrames(int count, float deltaTime = 1f / 60f)
        {
            for (int i = 0; i < count; i++)
            {
                RunFrame(deltaTime);
            }
        }
    }

    public static class Time
    {
        public static float deltaTime { get; private set; } = 1f / 60f;
        public static float unscaledDeltaTime => deltaTime;
        public static float time { get; private set; }
        public static float unscaledTime => time;
        /// <summary>
        /// Game time stands in for wall-clock time here, unlike Unity, whose realtimeSinceStartup
        /// counts real seconds.
        /// </summary>
        public static float realtimeSinceStartup => time;
        public static double unscaledTimeAsDouble => time;
        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            deltaTime = dt;
            time += dt;
            frameCount++;
        }
    }
}
