// Stand-in for Unity's player loop (the host's part): see README.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class PlayerLoop
    {
        public static float frameStep = 0.02f;

        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Behaviour> behaviours = new List<Behaviour>();
        static readonly List<KeyValuePair<Object, float>> destroys = new List<KeyValuePair<Object, float>>();
        static readonly List<Tuple<MonoBehaviour, string, float>> invokes = new List<Tuple<MonoBehaviour, string, float>>();
        static readonly string[] hookNames = { "Awake", "OnEnable", "Start", "FixedUpdate", "Update", "LateUpdate", "OnGUI", "OnDisable", "OnDestroy" };
        const int Awake = 0, OnEnable = 1, Start = 2, FixedUpdate = 3, Update = 4, LateUpdate = 5, OnGUI = 6, OnDisable = 7, OnDestroy = 8;
        static bool initialized;

        // Runs every static [RuntimeInitializeOnLoadMethod] once, BeforeSceneLoad ones first.
        public static void Initialize()
        {
            if (initialized) return;
            initialized = true;
            string engine = typeof(Object).Assembly.GetName().Name;
            var seen = new HashSet<string>();
            var queue = new Queue<Assembly>(AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic));
            var methods = new List<MethodInfo>();
            while (queue.Count > 0)
            {
                Assembly a = queue.Dequeue();
                if (!seen.Add(a.FullName) || !a.GetReferencedAssemblies().Any(r => r.Name == engine)) continue;
                foreach (AssemblyName r in a.GetReferencedAssemblies())
                {
                    try { queue.Enqueue(Assembly.Load(r)); }
                    catch (Exception) { }
                }
                Type[] types;
                try { types = a.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                methods.AddRange(types.SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    .Where(m => m.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute), false)));
            }
            foreach (MethodInfo m in methods.OrderBy(m => m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>().loadType == RuntimeInitializeLoadType.BeforeSceneLoad ? 0 : 1))
            {
                m.Invoke(null, null);
            }
        }

        public static void Run(int frames)
        {
            for (int i = 0; i < frames; i++) RunFrame();
        }

        // Behaviours created during a frame get their Start in the next one.
        public static void RunFrame()
        {
            Initialize();
            Time.Advance(frameStep);
            behaviours.RemoveAll(b => b.destroyed);
            Behaviour[] list = behaviours.ToArray();
            foreach (Behaviour b in list)
            {
                var m = b as MonoBehaviour;
                if (m != null && !m.started && Live(m))
                {
                    m.started = true;
                    Call(m, Start);
                }
            }
            // FixedUpdate runs exactly once per frame here, one frameStep apart, whereas Unity
            // runs it zero, one or several times in a frame so that it keeps pace with
            // Time.fixedDeltaTime.
            Phase(list, FixedUpdate);
            Phase(list, Update);
            foreach (Behaviour b in list)
            {
                var a = b as Animation;
                if (a != null && Live(a)) a.Tick(Time.deltaTime);
            }
            Phase(list, LateUpdate);
            // OnGUI is called once per frame here; Unity calls it at least twice per frame, once
            // for the layout event and once for repaint, and once more for each input event.
            Phase(list, OnGUI);
            float now = Time.time;
            for (int i = 0; i < invokes.Count; i++)
            {
                var inv = invokes[i];
                if (inv.Item3 > now) continue;
                invokes.RemoveAt(i--);
                if (inv.Item1 == null) continue;
                MethodInfo method = Find(inv.Item1.GetType(), inv.Item2);
                if (method == null) Debug.LogError("Trying to Invoke method: " + inv.Item1.GetType().Name + "." + inv.Item2 + " couldn't be called.");
                else Call(() => method.Invoke(inv.Item1, null));
            }
            for (int i = 0; i < destroys.Count; i++)
            {
                if (destroys[i].Value > now) continue;
                Object o = destroys[i].Key;
                destroys.RemoveAt(i--);
                DestroyNow(o);
            }
            Input.EndFrame();
            GUILayout.EndFrame();
        }

        // Unity's quit: the scene's root objects are destroyed and their OnDestroy runs.
        public static void Quit()
        {
            // Only OnDisable and OnDestroy run here; Unity also calls OnApplicationQuit on every
            // behaviour before the objects are destroyed.
            foreach (GameObject g in objects.Where(o => o.transform.parentField == null).ToArray()) DestroyNow(g);
        }

        static bool Live(Behaviour b) { return !b.destroyed && b.enabled && b.gameObject.activeInHierarchy; }

        static void Phase(Behaviour[] list, int hook)
        {
            foreach (Behaviour b in list)
            {
                var m = b as MonoBehaviour;
                if (m != null && m.started && Live(m)) Call(m, hook);
            }
        }

        static void Call(MonoBehaviour m, int hook)
        {
            // Only parameterless methods that return nothing bind to Action, and a failed bind
            // gives null, so a Start or other hook returning IEnumerator never runs here, while
            // Unity runs such a Start as a coroutine.
            if (m.hooks == null) m.hooks = hookNames.Select(n => Find(m.GetType(), n)).Select(mi => mi == null ? null : (Action)Delegate.CreateDelegate(typeof(Action), m, mi, false)).ToArray();
            Action a = m.hooks[hook];
            if (a != null) Call(a);
        }

        // As in Unity, an exception in a script is logged and the frame goes on.
        static void Call(Action a)
        {
            try { a(); }
            catch (Exception e) { Debug.LogException(e is TargetInvocationException ? e.InnerException : e); }
        }

        // Lifecycle methods by name, private ones and those of base classes included.
        static MethodInfo Find(Type t, string name)
        {
            for (; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) return m;
            }
            return null;
        }

        // The behaviour's GameObject became active (or inactive) in the hierarchy.
        internal static void Enable(Behaviour b, bool on)
        {
            var m = b as MonoBehaviour;
            if (m == null) return;
            if (on && !m.awoken)
            {
                m.awoken = true;
                Call(m, Awake);
            }
            if (m.enabled && m.awoken && !m.destroyed) Call(m, on ? OnEnable : OnDisable);
        }

        // The behaviour's enabled flag changed on an active GameObject.
        internal static void Toggle(Behaviour b, bool on)
        {
            var m = b as MonoBehaviour;
            if (m != null && m.awoken) Call(m, on ? OnEnable : OnDisable);
        }

        internal static void Invoke(MonoBehaviour m, string name, float delay)
        {
            invokes.Add(Tuple.Create(m, name, Time.time + delay));
        }

        internal static void Destroy(Object o, float delay)
        {
            if (o != null) destroys.Add(new KeyValuePair<Object, float>(o, Time.time + delay));
        }

        internal static void DestroyNow(Object o)
        {
            if (o == null) return;
            var g = o as GameObject;
            var c = o as Component;
            if (g != null)
            {
                foreach (Transform child in g.transform.children.ToArray()) DestroyNow(child.gameObject);
                for (int i = g.components.Count - 1; i >= 0; i--) DestroyComponent(g.components[i]);
                Transform p = g.transform.parentField;
                if (p != null) p.children.Remove(g.transform);
                objects.Remove(g);
            }
            else if (c != null)
            {
                // Destroying a Transform is silently ignored here; Unity refuses it too but logs
                // an error telling the caller to destroy the GameObject instead.
                if (c is Transform) return;
                DestroyComponent(c);
                c.gameObject.components.Remove(c);
            }
            o.destroyed = true;
        }

        static void DestroyComponent(Component c)
        {
            var m = c as MonoBehaviour;
            if (m != null && m.awoken)
            {
                if (m.enabled && m.gameObject.activeInHierarchy) Call(m, OnDisable);
                Call(m, OnDestroy);
            }
            c.Removed();
            c.destroyed = true;
        }
    }
}
