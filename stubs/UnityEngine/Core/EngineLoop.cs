// Stand-in for the Unity engine (UnityEngine): the player loop. The player (stubs/Player) or a test calls Step once a frame;
// it runs Start, FixedUpdate, Update and LateUpdate on the live behaviours, then the due destroys and a scene load.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineLoop
    {
        internal static readonly List<GameObject> LiveObjects = new List<GameObject>();
        private static readonly List<KeyValuePair<Object, float>> pendingDestroys = new List<KeyValuePair<Object, float>>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        private static readonly Dictionary<Type, Type> concreteTypes = new Dictionary<Type, Type>();
        private static float fixedTimeAccumulator;

        public static void Step(float deltaTime)
        {
            Time.Advance(deltaTime);
            var behaviours = LiveObjects.ToArray().SelectMany(go => go.components.ToArray()).OfType<MonoBehaviour>().ToArray();
            foreach (var behaviour in behaviours)
            {
                if (behaviour && behaviour.isActiveAndEnabled && !behaviour.started)
                {
                    behaviour.started = true;
                    SendMessage(behaviour, "Start");
                }
            }
            fixedTimeAccumulator += Time.deltaTime;
            while (fixedTimeAccumulator >= Time.fixedDeltaTime && Time.fixedDeltaTime > 0f)
            {
                fixedTimeAccumulator -= Time.fixedDeltaTime;
                Run(behaviours, "FixedUpdate");
            }
            Run(behaviours, "Update");
            Run(behaviours, "LateUpdate");
            SendVisibility(behaviours);
            foreach (var pending in pendingDestroys.Where(p => p.Value <= Time.time).ToArray())
            {
                pendingDestroys.Remove(pending);
                DestroyNow(pending.Key);
            }
            SceneManagement.SceneManager.FinishPendingLoad();
        }

        private static void Run(MonoBehaviour[] behaviours, string message)
        {
            foreach (var behaviour in behaviours)
                if (behaviour && behaviour.started && behaviour.isActiveAndEnabled)
                    SendMessage(behaviour, message);
        }

        // As Unity does when it renders: the scripts of an object whose renderer comes into a live camera's view get OnBecameVisible,
        // and OnBecameInvisible when it leaves it. A blank object has the renderer that a look-up would give it.
        private static void SendVisibility(MonoBehaviour[] behaviours)
        {
            Plane[][] views = null;
            foreach (var behaviour in behaviours)
            {
                if (!behaviour || (FindMessage(behaviour.GetType(), "OnBecameVisible") == null && FindMessage(behaviour.GetType(), "OnBecameInvisible") == null))
                    continue;
                var go = behaviour.gameObject;
                var seen = go.activeInHierarchy && (go.blank || go.components.OfType<Renderer>().Any(r => r && r.enabled))
                    && Camera.SeesPoint(go.transform.position, views ?? (views = Camera.Views()));
                if (seen == behaviour.seen)
                    continue;
                behaviour.seen = seen;
                SendMessage(behaviour, seen ? "OnBecameVisible" : "OnBecameInvisible");
            }
        }

        /// <summary>Destroys every object and sets the clock back, as a new start of the player.</summary>
        public static void Reset()
        {
            foreach (var go in LiveObjects.Where(go => go.transform.parent == null).ToArray())
                DestroyNow(go);
            pendingDestroys.Clear();
            fixedTimeAccumulator = 0f;
            Time.Reset();
            Resources.UnloadAll();
            SceneManagement.SceneManager.ResetScenes();
        }

        internal static void Register(GameObject go)
        {
            if (!LiveObjects.Contains(go))
                LiveObjects.Add(go);
        }

        internal static void Unregister(GameObject go)
        {
            LiveObjects.Remove(go);
        }

        internal static int RootIndex(GameObject go)
        {
            return LiveObjects.Where(o => o.transform.parent == null).ToList().IndexOf(go);
        }

        internal static void Awaken(Component component)
        {
            var behaviour = component as Behaviour;
            if (behaviour == null)
                return;
            if (!behaviour.awoken)
            {
                behaviour.awoken = true;
                SendMessage(behaviour, "Awake");
            }
            if (behaviour && behaviour.enabled && behaviour.gameObject.activeInHierarchy)
                SendMessage(behaviour, "OnEnable");
        }

        internal static void ScheduleDestroy(Object obj, float time)
        {
            pendingDestroys.Add(new KeyValuePair<Object, float>(obj, time));
        }

        internal static void DestroyNow(Object obj)
        {
            if (!obj)
                return;
            if (obj is GameObject go)
            {
                go.OnDestroyedByEngine();
                go.destroyed = true;
            }
            else if (obj is Component component)
            {
                if (component is Transform)
                {
                    DestroyNow(component.gameObject);
                    return;
                }
                var owner = component.gameObject;
                DestroyComponent(component, owner.activeInHierarchy);
                owner.components.Remove(component);
            }
            else
            {
                obj.destroyed = true;
                SendMessage(obj, "OnDestroy");
            }
        }

        internal static void DestroyComponent(Component component, bool wasActive)
        {
            if (component is Behaviour behaviour && behaviour.awoken)
            {
                if (wasActive && behaviour.enabled)
                    SendMessage(behaviour, "OnDisable");
                SendMessage(behaviour, "OnDestroy");
            }
            component.destroyed = true;
        }

        internal static void SendMessage(object target, string message)
        {
            var method = FindMessage(target.GetType(), message);
            if (method == null)
                return;
            try
            {
                method.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }

        private static MethodInfo FindMessage(Type type, string message)
        {
            var key = (type, message);
            if (messages.TryGetValue(key, out var cached))
                return cached;
            MethodInfo found = null;
            for (var t = type; t != null && found == null; t = t.BaseType)
                found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            messages[key] = found;
            return found;
        }

        /// <summary>
        /// Unity cannot add an abstract or interface type. This stub instead adds the first
        /// non-generic component class that implements the type, preferring classes outside the
        /// stub's own assembly, and it throws when there is none.
        /// </summary>
        internal static Type ConcreteType(Type type)
        {
            if (!type.IsAbstract && !type.IsInterface)
                return type;
            if (concreteTypes.TryGetValue(type, out var cached))
                return cached;
            var candidates = AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); } })
                .Where(t => !t.IsAbstract && !t.IsInterface && !t.ContainsGenericParameters && type.IsAssignableFrom(t) && typeof(Component).IsAssignableFrom(t))
                .OrderBy(t => t.Assembly == typeof(EngineLoop).Assembly ? 1 : 0)
                .ToArray();
            if (candidates.Length == 0)
                throw new InvalidOperationException("No component class implements " + type.FullName);
            concreteTypes[type] = candidates[0];
            return candidates[0];
        }
    }
}
