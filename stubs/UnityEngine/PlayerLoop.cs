// Stand-in for Unity: the player loop, which the host drives one frame at a time with Frame and
// ends with Quit. Messages (Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy,
// OnApplicationQuit) are found by name on MonoBehaviours, private ones too.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's per-frame order (Start, Update, coroutine steps, LateUpdate, then
    /// end-of-frame destruction), but nothing happens by itself: a frame runs only when the host
    /// calls Frame, and teardown happens only through Quit. Quit queues the root objects, and each
    /// child is destroyed along with its parent. Messages are found by reflection, private methods
    /// included, and cached by type, name and argument count.
    /// </summary>
    public static class PlayerLoop
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<Object> pendingDestroys = new List<Object>();
        static readonly Dictionary<(Type, string, int), MethodInfo> methods = new Dictionary<(Type, string, int), MethodInfo>();

        /// <summary>Runs one frame: Start, Update, coroutines, LateUpdate, then the frame's destroys.</summary>
        public static void Frame(float deltaTime)
        {
            Time.Advance(deltaTime);
            foreach (MonoBehaviour mb in Live())
            {
                if (!mb.started && Running(mb))
                {
                    mb.started = true;
                    Send(mb, "Start");
                }
            }
            foreach (MonoBehaviour mb in Live())
            {
                if (mb.started && Running(mb))
                {
                    Send(mb, "Update");
                }
            }
            foreach (MonoBehaviour mb in Live())
            {
                foreach (Coroutine co in mb.coroutines.ToArray())
                {
                    if (!co.done && co.frame != Time.frameCount && (co.waitFor == null || co.waitFor.isDone) && !mb.destroyed)
                    {
                        co.waitFor = null;
                        Step(co);
                    }
                }
                mb.coroutines.RemoveAll(co => co.done);
            }
            foreach (MonoBehaviour mb in Live())
            {
                if (mb.started && Running(mb))
                {
                    Send(mb, "LateUpdate");
                }
            }
            ProcessDestroys();
        }

        /// <summary>Sends OnApplicationQuit to every script, then destroys every object.</summary>
        public static void Quit()
        {
            foreach (MonoBehaviour mb in Live())
            {
                Send(mb, "OnApplicationQuit");
            }
            pendingDestroys.AddRange(objects.Where(go => go.transform.parent is null));
            ProcessDestroys();
        }

        static List<MonoBehaviour> Live() => objects.SelectMany(go => go.components).OfType<MonoBehaviour>().ToList();

        static bool Running(MonoBehaviour mb) => !mb.destroyed && mb.enabled && mb.gameObject.activeInHierarchy;

        internal static IEnumerable<T> FindAll<T>() => objects.Cast<object>().Concat(objects.SelectMany(go => go.components)).OfType<T>().ToList();

        /// <summary>Resumes a coroutine until its next yield: a nested routine runs at once, a WWW is waited for.</summary>
        internal static void Step(Coroutine co)
        {
            co.frame = Time.frameCount;
            while (!co.done)
            {
                IEnumerator top = co.stack.Peek();
                try
                {
                    if (!top.MoveNext())
                    {
                        co.stack.Pop();
                        co.done = co.stack.Count == 0;
                        continue;
                    }
                }
                catch (Exception e)
                {
                    co.done = true;
                    Debug.LogException(e);
                    return;
                }
                switch (top.Current)
                {
                    case IEnumerator nested:
                        co.stack.Push(nested);
                        continue;
                    case WWW www:
                        co.waitFor = www;
                        return;
                    default:
                        return;
                }
            }
        }

        internal static void Send(Component c, string method, params object[] args)
        {
            if (!(c is MonoBehaviour))
            {
                return;
            }
            Type type = c.GetType();
            if (!methods.TryGetValue((type, method, args.Length), out MethodInfo m))
            {
                for (Type t = type; t != null && m == null; t = t.BaseType)
                {
                    m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(x => x.Name == method && x.GetParameters().Length <= args.Length)
                        .OrderByDescending(x => x.GetParameters().Length).FirstOrDefault();
                }
                methods[(type, method, args.Length)] = m;
            }
            if (m == null)
            {
                return;
            }
            try
            {
                m.Invoke(c, m.GetParameters().Length == 0 ? null : args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
        }

        /// <summary>A component joins an active object, or its object becomes active: Awake, then OnEnable.</summary>
        internal static void Activate(Component c)
        {
            if (c is Behaviour b)
            {
                if (!b.awoken)
                {
                    b.awoken = true;
                    Send(c, "Awake");
                }
                if (b.enabled && c.gameObject.activeInHierarchy)
                {
                    Send(c, "OnEnable");
                }
            }
        }

        internal static void ActiveChanged(GameObject go, bool wasActive)
        {
            bool now = go.activeInHierarchy;
            if (now == wasActive)
            {
                return;
            }
            foreach (Component c in go.components.ToArray())
            {
                if (now)
                {
                    Activate(c);
                }
                else if (c is Behaviour b && b.awoken && b.enabled)
                {
                    Send(c, "OnDisable");
                    (c as MonoBehaviour)?.StopAllCoroutines();
                }
            }
            foreach (Transform child in go.transform.children.ToArray())
            {
                if (child.gameObject.activeSelf)
                {
                    ActiveChanged(child.gameObject, wasActive);
                }
            }
        }

        internal static void QueueDestroy(Object obj)
        {
            if (!(obj is null) && !obj.destroyed)
            {
                pendingDestroys.Add(obj);
            }
        }

        static void ProcessDestroys()
        {
            while (pendingDestroys.Count > 0)
            {
                Object obj = pendingDestroys[0];
                pendingDestroys.RemoveAt(0);
                DestroyNow(obj);
            }
        }

        static void DestroyNow(Object obj)
        {
            if (obj.destroyed)
            {
                return;
            }
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToArray())
                {
                    DestroyNow(child.gameObject);
                }
                foreach (Component c in go.components.ToArray())
                {
                    DestroyNow(c);
                }
                go.transform.parent?.children.Remove(go.transform);
                objects.Remove(go);
            }
            else if (obj is Component c && !(c is Transform))
            {
                if (c is Behaviour b && b.awoken)
                {
                    if (b.enabled && c.gameObject.activeInHierarchy)
                    {
                        Send(c, "OnDisable");
                    }
                    (c as MonoBehaviour)?.StopAllCoroutines();
                    Send(c, "OnDestroy");
                }
                c.gameObject.components.Remove(c);
            }
            // A Transform destroyed on its own is still marked destroyed here, yet it stays on its
            // object. Unity instead refuses to destroy a Transform and logs an error.
            obj.destroyed = true;
        }
    }

    public static class Time
    {
        public static float deltaTime { get; private set; }
        public static float time { get; private set; }
        public static float smoothDeltaTime { get; private set; }
        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            deltaTime = dt;
            time += dt;
            smoothDeltaTime = frameCount == 0 ? dt : smoothDeltaTime + (dt - smoothDeltaTime) * 0.2f;
            frameCount++;
        }
    }
}
