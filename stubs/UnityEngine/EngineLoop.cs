// Stand-in for the engine's player loop: message methods found by name, coroutines, deferred
// destruction, a fixed 1/60 s frame, scenes, Time, Debug and Resources.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>The host loop that the launcher drives, one frame per call.</summary>
    public static class EngineLoop
    {
        public const float FrameSeconds = 1f / 60f;
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new();
        private static readonly List<(Object Target, float At)> PendingDestroy = new();
        private static readonly List<Coroutine> Coroutines = new();
        /// <summary>Where the engine's own log and Debug lines go.</summary>
        public static Action<string> Output = Console.WriteLine;

        /// <summary>
        /// Every frame advances by exactly 1/60 s, and FixedUpdate is never sent, so no physics
        /// step runs, unlike Unity.
        /// </summary>
        public static void Frame()
        {
            Time.Advance(FrameSeconds);
            if (Unity.Netcode.NetworkManager.Singleton) Unity.Netcode.NetworkManager.Singleton.Receive();
            InputSystem.InputSystem.Update();
            Behaviour[] all = Behaviours();
            foreach (Behaviour behaviour in all)
                if (Runs(behaviour) && !behaviour.started) { behaviour.started = true; Send(behaviour, "Start"); }
            foreach (Behaviour behaviour in all) if (Runs(behaviour)) Send(behaviour, "Update");
            RunCoroutines();
            foreach (Behaviour behaviour in Behaviours()) if (Runs(behaviour) && behaviour.started) Send(behaviour, "LateUpdate");
            Rendering.HighDefinition.HDRenderPipeline.Current.Render();
            FlushDestroyed();
        }

        /// <summary>Sends OnApplicationFocus to every running behaviour.</summary>
        public static void Focus(bool focused)
        {
            foreach (Behaviour behaviour in Behaviours()) if (Runs(behaviour)) Send(behaviour, "OnApplicationFocus", focused);
        }

        private static Behaviour[] Behaviours() => Object.Live.OfType<Behaviour>().Where(b => b.owner && b.owner.InScene).ToArray();
        private static bool Runs(Behaviour behaviour) => behaviour && behaviour.awoken && behaviour.isActiveAndEnabled && behaviour.owner.InScene;

        internal static void Send(Component target, string message, params object[] arguments)
        {
            MethodInfo method = Find(target.GetType(), message, arguments.Length);
            if (method == null) return;
            try { method.Invoke(target, arguments); }
            catch (TargetInvocationException error)
            {
                Debug.LogException(error.InnerException ?? error);
            }
        }

        private static MethodInfo Find(Type type, string name, int count)
        {
            if (Methods.TryGetValue((type, name), out MethodInfo found)) return found;
            for (Type at = type; at != null && at != typeof(MonoBehaviour) && found == null; at = at.BaseType)
                found = at.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == count);
            return Methods[(type, name)] = found;
        }

        internal static void Awaken(Component component)
        {
            if (component is not Behaviour behaviour || behaviour.awoken) return;
            behaviour.awoken = true;
            Send(behaviour, "Awake");
            if (behaviour && behaviour.isActiveAndEnabled) Send(behaviour, "OnEnable");
        }

        internal static void ActiveChanged(GameObject go, bool active)
        {
            if (!go.InScene) return;
            foreach (Behaviour behaviour in go.GetComponentsInChildren<Behaviour>(true))
            {
                if (!behaviour.owner.activeInHierarchy && active) continue;
                if (active)
                {
                    if (!behaviour.awoken) Awaken(behaviour);
                    else if (behaviour.enabled) Send(behaviour, "OnEnable");
                }
                else if (behaviour.awoken && behaviour.enabled)
                {
                    Send(behaviour, "OnDisable");
                    if (behaviour is MonoBehaviour mono) StopCoroutines(mono);
                }
            }
        }

        internal static void ParentChanged(Transform transform)
        {
            foreach (Behaviour behaviour in transform.gameObject.GetComponents<Behaviour>())
                if (behaviour.awoken) Send(behaviour, "OnTransformParentChanged");
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine { owner = owner };
            coroutine.frames.Push(routine);
            Step(coroutine);
            if (!coroutine.done) Coroutines.Add(coroutine);
            return coroutine;
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine coroutine in Coroutines) if (coroutine.owner == (object)owner) coroutine.stopped = true;
        }

        private static void RunCoroutines()
        {
            foreach (Coroutine coroutine in Coroutines.ToArray())
            {
                if (!coroutine.stopped && coroutine.owner && coroutine.owner.gameObject.activeInHierarchy) Step(coroutine);
                else coroutine.stopped = true;
                if (coroutine.stopped || coroutine.done) Coroutines.Remove(coroutine);
            }
        }

        private static void Step(Coroutine coroutine)
        {
            while (!coroutine.stopped)
            {
                if (coroutine.waiting is Coroutine inner && !inner.done && !inner.stopped) return;
                coroutine.waiting = null;
                if (coroutine.frames.Count == 0) { coroutine.done = true; return; }
                IEnumerator top = coroutine.frames.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception error) { Debug.LogException(error); coroutine.done = true; return; }
                if (!more) { coroutine.frames.Pop(); continue; }
                switch (top.Current)
                {
                    case IEnumerator nested when nested is not CustomYieldInstruction || ((CustomYieldInstruction)nested).keepWaiting:
                        coroutine.frames.Push(nested);
                        if (nested is CustomYieldInstruction) return;
                        continue;
                    case Coroutine other: coroutine.waiting = other; return;
                    // Any other yielded value, null included, resumes on the next frame without
                    // the engine's handling for its type.
                    default: return;
                }
            }
        }

        internal static void ScheduleDestroy(Object target, float delay) => PendingDestroy.Add((target, Time.time + delay));

        private static void FlushDestroyed()
        {
            foreach ((Object target, float at) in PendingDestroy.ToArray())
            {
                if (at > Time.time + 1e-4f) continue;
                PendingDestroy.Remove((target, at));
                if (target) DestroyNow(target);
            }
        }

        internal static void DestroyNow(Object target)
        {
            if (target is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                foreach (Component component in go.components.ToArray()) Retire(component);
                go.transform.parentTransform?.children.Remove(go.transform);
                go.MarkDestroyed();
            }
            else if (target is Transform transform) DestroyNow(transform.gameObject);
            else if (target is Component component)
            {
                Retire(component);
                component.owner.components.Remove(component);
                component.MarkDestroyed();
            }
            else target.MarkDestroyed();
        }

        private static void Retire(Component component)
        {
            if (component is not Behaviour behaviour || !behaviour.awoken || !component.owner.InScene) return;
            if (behaviour.isActiveAndEnabled) Send(behaviour, "OnDisable");
            Send(behaviour, "OnDestroy");
            if (behaviour is MonoBehaviour mono) StopCoroutines(mono);
        }
    }

    public static class Time
    {
        public static int frameCount { get; private set; }
        public static float time => (float)timeAsDouble;
        public static double timeAsDouble { get; private set; }
        /// <summary>
        /// Both deltas are the fixed frame length, since no time scale exists here.
        /// </summary>
        public static float deltaTime => EngineLoop.FrameSeconds;
        public static float unscaledDeltaTime => EngineLoop.FrameSeconds;
        public static float unscaledTime => time;
        /// <summary>
        /// Unlike Unity, this is game time, not wall-clock time.
        /// </summary>
        public static float realtimeSinceStartup => time;
        internal static void Advance(float seconds) { frameCount++; timeAsDouble += seconds; }
    }

    public static class Debug
    {
        public static void Log(object message) => EngineLoop.Output("[Info   : Unity Log] " + message);
        public static void LogWarning(object message) => EngineLoop.Output("[Warning: Unity Log] " + message);
        public static void LogError(object message) => EngineLoop.Output("[Error  : Unity Log] " + message);
        public static void LogException(Exception exception) => EngineLoop.Output("[Error  : Unity Log] " + exception);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().Where(item => item).ToArray();
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal readonly int handle;
        internal Scene(int handle) { this.handle = handle; }
        public string name => SceneManager.NameOf(handle);
    }

    public static class SceneManager
    {
        internal const int DontDestroyScene = -1;
        private static readonly Dictionary<int, string> Names = new() { [0] = "", [DontDestroyScene] = "DontDestroyOnLoad", [1] = "Init" };
        internal static int ActiveHandle { get; private set; } = 1;
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;

        internal static string NameOf(int handle) => Names.TryGetValue(handle, out string name) ? name : string.Empty;
        public static Scene GetActiveScene() => new(ActiveHandle);

        /// <summary>
        /// The game stand-in's scene load: the old scene's objects go, the builder makes the new
        /// scene's objects, and then sceneLoaded fires.
        /// </summary>
        public static void LoadScene(string name, Action build, LoadSceneMode mode = LoadSceneMode.Single)
        {
            // Unlike Unity, where LoadScene takes effect in the next frame, the old scene goes and
            // the new one is built within this call.
            if (mode == LoadSceneMode.Single) Unload(ActiveHandle);
            int handle = Names.Keys.Max() + 1, previous = ActiveHandle;
            Names[handle] = name;
            ActiveHandle = handle;
            build();
            if (mode == LoadSceneMode.Additive) ActiveHandle = previous;
            sceneLoaded?.Invoke(new Scene(handle), mode);
        }

        /// <summary>Destroys the objects of an additively loaded scene and fires sceneUnloaded.</summary>
        public static void UnloadSceneAsync(string name)
        {
            foreach (KeyValuePair<int, string> scene in Names.ToArray())
                if (scene.Value == name && scene.Key > 1) { Unload(scene.Key); Names.Remove(scene.Key); }
        }

        private static void Unload(int handle)
        {
            foreach (GameObject go in Object.Live.OfType<GameObject>().ToArray())
                if (go && !go.transform.parent && go.sceneHandle == handle && !go.asset) EngineLoop.DestroyNow(go);
            sceneUnloaded?.Invoke(new Scene(handle));
        }
    }
}
