// Stand-in for the Unity engine (UnityEngine): objects, components, coroutines, the frame loop,
// logging, Application and Time, as far as the code calls them. Not the engine; it only does the
// engine's part that lets this program run outside it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public class Object
    {
        public string name;

        /// <summary>Nothing is unloaded between scenes here, so every object already survives.</summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>Nothing native stands behind an object here, so there is nothing to free.</summary>
        public static void Destroy(Object target) { }

        /// <summary>The first live component of the type, or null.</summary>
        public static T FindObjectOfType<T>() where T : Object => EngineLoop.Find<T>();
    }

    public class GameObject : Object
    {
        public GameObject(string name) { this.name = name; }

        /// <summary>Adds the component and runs its Awake, then its OnEnable, as the engine does.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            component.name = name;
            EngineLoop.Add(component);
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class Coroutine
    {
        internal readonly IEnumerator routine;
        internal Coroutine(IEnumerator routine) { this.routine = routine; }
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Runs the routine to its first yield at once, then one step a frame.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine co = new Coroutine(routine);
            EngineLoop.Start(co);
            return co;
        }
    }

    /// <summary>
    /// The engine's frame loop: every frame calls Update on the live components and resumes the
    /// coroutines; Quit sends OnApplicationQuit, then OnDestroy. Driven from the main thread by
    /// the player or a test; one frame at a time (a lock keeps a second driver out).
    /// </summary>
    public static class EngineLoop
    {
        private static readonly List<Component> components = new List<Component>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly object frame = new object();
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>Runs the [RuntimeInitializeOnLoadMethod]s of the assembly: BeforeSceneLoad first.</summary>
        public static void RunInitializeOnLoadMethods(Assembly assembly)
        {
            var methods = assembly.GetTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .Select(m => (method: m, attribute: m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()))
                .Where(m => m.attribute != null)
                .OrderBy(m => m.attribute.loadType == RuntimeInitializeLoadType.BeforeSceneLoad ? 0 : 1);
            lock (frame)
                foreach (var m in methods) m.method.Invoke(null, null);
        }

        internal static void Add(Component component)
        {
            lock (frame)
            {
                components.Add(component);
                Send(component, "Awake");
                Send(component, "OnEnable");
            }
        }

        internal static T Find<T>() where T : Object
        {
            lock (frame) return components.OfType<T>().FirstOrDefault();
        }

        internal static void Start(Coroutine co)
        {
            lock (frame)
                if (Step(co)) coroutines.Add(co);
        }

        private static void Send(Component component, string message)
        {
            MethodInfo m = component.GetType().GetMethod(message, Any, null, Type.EmptyTypes, null);
            if (m == null) return;
            try { m.Invoke(component, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        public static void RunFrame()
        {
            lock (frame)
            {
                foreach (Component c in components.ToArray())
                    if (!(c is Behaviour b) || b.enabled) Send(c, "Update");
                foreach (Coroutine co in coroutines.ToArray())
                    if (!Step(co)) coroutines.Remove(co);
            }
        }

        /// <summary>Resumes the coroutine once; an exception ends it and is logged, as the engine does.</summary>
        private static bool Step(Coroutine co)
        {
            try { return co.routine.MoveNext(); }
            catch (Exception e) { Debug.LogException(e); return false; }
        }

        /// <summary>Runs frames until the token is cancelled, at Application.targetFrameRate when set.</summary>
        public static void Run(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                RunFrame();
                int fps = Application.targetFrameRate;
                token.WaitHandle.WaitOne(fps > 0 ? 1000 / fps : 1);
            }
        }

        public static void Quit()
        {
            lock (frame)
            {
                foreach (Component c in components.ToArray()) Send(c, "OnApplicationQuit");
                foreach (Component c in components.ToArray()) Send(c, "OnDestroy");
                components.Clear();
                coroutines.Clear();
            }
        }
    }

    /// <summary>Logs to stderr: stdout is the stdio transport's.</summary>
    public static class Debug
    {
        public static void Log(object message) => Console.Error.WriteLine(message);
        public static void LogWarning(object message) => Console.Error.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine("Exception: " + exception);
    }

    public static class Application
    {
        /// <summary>UNISCRIPT_DATA_PATH when set, else a per-user data folder.</summary>
        public static string persistentDataPath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("UNISCRIPT_DATA_PATH");
                if (string.IsNullOrEmpty(path))
                    path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "uniscript");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static string version => Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "0.0.0";
        public static bool runInBackground;
        public static int targetFrameRate = -1;
    }

    public static class Time
    {
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
    }

    public enum RuntimeInitializeLoadType
    {
        AfterSceneLoad,
        BeforeSceneLoad
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeLoadType loadType;
        public RuntimeInitializeOnLoadMethodAttribute() { loadType = RuntimeInitializeLoadType.AfterSceneLoad; }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
    }
}
