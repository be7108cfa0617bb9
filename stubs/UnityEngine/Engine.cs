// Stand-in for the Unity engine's player loop: object registry, Awake/OnEnable/Start/Update/OnDisable/
// OnDestroy messages, Instantiate and Destroy, coroutines and yield instructions, the main-thread
// task scheduler that runs await and ContinueWith continuations between frames, scenes, and the small
// engine services the scripts call (Time, Debug, Application, Screen, JsonUtility, Canvas, Camera).
// `Engine` itself is not Unity API: it is what the host calls to reset the engine and tick frames.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace UnityEngine
{
    public static class Engine
    {
        private static List<GameObject> objects = new List<GameObject>();
        private static List<MonoBehaviour> updatables = new List<MonoBehaviour>();
        private static List<MonoBehaviour> pendingStart = new List<MonoBehaviour>();
        private static List<Coroutine> coroutines = new List<Coroutine>();
        private static List<Object> destroyQueue = new List<Object>();
        private static List<GameObject> deferred = new List<GameObject>();
        private static int deferDepth;
        private static readonly Queue<Action> mainQueue = new Queue<Action>();
        private static readonly Dictionary<(Type, string), MethodInfo> messageCache = new Dictionary<(Type, string), MethodInfo>();
        private static MainThreadScheduler scheduler;
        private static Thread mainThread;
        private static string pendingScene;

        public static float frameLength = 0.05f;
        public static bool quitRequested;
        public static readonly List<string> log = new List<string>();
        public static Action<string> output = Console.WriteLine;
        public static string activeSceneName = "";

        // Starts an empty engine on the calling thread, which becomes the main thread
        public static void Reset()
        {
            foreach (GameObject old in objects)
            {
                old.destroyed = true;
                foreach (Component c in old.components) c.destroyed = true;
            }
            objects = new List<GameObject>();
            updatables = new List<MonoBehaviour>();
            pendingStart = new List<MonoBehaviour>();
            coroutines = new List<Coroutine>();
            destroyQueue = new List<Object>();
            deferred = new List<GameObject>();
            deferDepth = 0;
            lock (mainQueue) mainQueue.Clear();
            pendingScene = null;
            activeSceneName = "";
            quitRequested = false;
            log.Clear();
            Time.frameCount = 0;
            Time.time = 0f;
            Time.deltaTime = frameLength;
            mainThread = Thread.CurrentThread;
            scheduler = new MainThreadScheduler();
            SynchronizationContext.SetSynchronizationContext(new MainThreadContext());
            InputSystem.Keyboard.current = new InputSystem.Keyboard();
            InputSystem.Mouse.current = new InputSystem.Mouse();
            TMPro.TMP_InputField.focused = null;
        }

        // Runs one frame: continuations queued since the last frame, the host's input, Start, Update,
        // coroutines, end of frame (WaitForEndOfFrame, destruction, scene loading)
        public static void Frame(Action input = null)
        {
            Run(() =>
            {
                Time.frameCount++;
                Time.deltaTime = frameLength;
                Time.time += frameLength;
                PumpMainQueue();
                if (input != null) Guard(input);
                RunStarts();
                foreach (MonoBehaviour mb in updatables.ToList())
                {
                    if (IsLive(mb) && mb.started && mb.enabled && mb.go.activeInHierarchy) Call(mb, "Update");
                }
                RunStarts();
                foreach (Coroutine c in coroutines.ToList())
                {
                    if (!(c.waitingOn is WaitForEndOfFrame)) Tick(c);
                }
                foreach (Coroutine c in coroutines.ToList())
                {
                    if (c.waitingOn is WaitForEndOfFrame) Tick(c);
                }
                ProcessDestroyQueue();
                if (pendingScene != null)
                {
                    string scene = pendingScene;
                    pendingScene = null;
                    LoadSceneNow(scene);
                }
            });
        }

        // Runs host code on the main loop's task scheduler, outside a frame
        public static void Run(Action action)
        {
            Task task = new Task(() => Guard(action));
            task.RunSynchronously(scheduler);
        }

        public static IEnumerable<GameObject> AllObjects() => objects.Where(o => !o.destroyed).ToList();

        public static void LoadSceneNow(string sceneName)
        {
            if (!SceneManagement.SceneManager.sceneBuilders.TryGetValue(sceneName, out Action builder))
            {
                Debug.LogError($"Scene '{sceneName}' couldn't be loaded because it has not been added to the build settings.");
                return;
            }
            foreach (GameObject go in objects.ToList())
            {
                if (!go.destroyed && go.rect.parentTransform == null && !go.dontDestroyOnLoad) DestroyNow(go);
            }
            activeSceneName = sceneName;
            deferDepth++;
            try
            {
                Guard(builder);
            }
            finally
            {
                EndDefer();
            }
        }

        internal static void RequestScene(string sceneName) => pendingScene = sceneName;

        internal static void Register(GameObject go)
        {
            objects.Add(go);
            if (deferDepth > 0) deferred.Add(go);
        }

        private static bool IsLive(Component c) => !c.destroyed && !c.go.destroyed;

        private static void Guard(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        private static MethodInfo FindMessage(Type type, string message)
        {
            if (messageCache.TryGetValue((type, message), out MethodInfo cached)) return cached;
            MethodInfo found = null;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && found == null; t = t.BaseType)
            {
                found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            }
            messageCache[(type, message)] = found;
            return found;
        }

        private static void Call(MonoBehaviour mb, string message)
        {
            MethodInfo method = FindMessage(mb.GetType(), message);
            if (method == null) return;
            try
            {
                method.Invoke(mb, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }

        internal static void OnComponentAdded(Component c)
        {
            if (!(c is MonoBehaviour mb)) return;
            Track(mb);
            if (deferDepth == 0 && c.go.activeInHierarchy) Activate(mb);
        }

        private static void Track(MonoBehaviour mb)
        {
            if (FindMessage(mb.GetType(), "Update") != null) updatables.Add(mb);
        }

        private static void Awake(MonoBehaviour mb)
        {
            mb.awoken = true;
            pendingStart.Add(mb);
            Call(mb, "Awake");
        }

        private static void Activate(MonoBehaviour mb)
        {
            if (!mb.awoken) Awake(mb);
            if (IsLive(mb) && mb.enabled && !mb.enableCalled && mb.go.activeInHierarchy)
            {
                mb.enableCalled = true;
                Call(mb, "OnEnable");
            }
        }

        private static void Untrack(MonoBehaviour mb)
        {
            updatables.Remove(mb);
        }

        private static void Deactivate(MonoBehaviour mb)
        {
            if (mb.enableCalled)
            {
                mb.enableCalled = false;
                Call(mb, "OnDisable");
            }
        }

        internal static void OnEnabledChanged(Behaviour b)
        {
            if (!(b is MonoBehaviour mb) || deferDepth > 0 || !mb.go.activeInHierarchy || !mb.awoken) return;
            if (mb.enabled) Activate(mb);
            else Deactivate(mb);
        }

        // Sends Awake/OnEnable or OnDisable to everything under `root` whose activity in the hierarchy changed
        internal static void RefreshActivity(GameObject root)
        {
            if (deferDepth > 0) return;
            List<GameObject> subtree = new List<GameObject>();
            CollectSubtree(root, subtree);
            foreach (GameObject go in subtree)
            {
                bool now = go.activeInHierarchy;
                if (now == go.lastActiveInHierarchy) continue;
                go.lastActiveInHierarchy = now;
                foreach (MonoBehaviour mb in go.components.OfType<MonoBehaviour>().ToList())
                {
                    if (mb.destroyed) continue;
                    if (now)
                    {
                        Activate(mb);
                    }
                    else
                    {
                        Deactivate(mb);
                        StopAllCoroutines(mb);
                    }
                }
            }
        }

        private static void CollectSubtree(GameObject go, List<GameObject> list)
        {
            list.Add(go);
            foreach (Transform child in go.rect.children.ToList()) CollectSubtree(child.go, list);
        }

        private static void EndDefer()
        {
            deferDepth--;
            if (deferDepth > 0) return;
            List<GameObject> created = deferred;
            deferred = new List<GameObject>();
            foreach (GameObject go in created) go.lastActiveInHierarchy = go.activeInHierarchy;
            foreach (GameObject go in created)
            {
                if (go.destroyed || !go.activeInHierarchy) continue;
                foreach (MonoBehaviour mb in go.components.OfType<MonoBehaviour>().ToList())
                {
                    if (!mb.destroyed && !mb.awoken && go.activeInHierarchy) Awake(mb);
                }
            }
            foreach (GameObject go in created)
            {
                if (go.destroyed || !go.activeInHierarchy) continue;
                foreach (MonoBehaviour mb in go.components.OfType<MonoBehaviour>().ToList())
                {
                    if (!mb.destroyed) Activate(mb);
                }
            }
        }

        private static void RunStarts()
        {
            bool any = true;
            while (any)
            {
                any = false;
                pendingStart.RemoveAll(mb => mb.started || !IsLive(mb));
                foreach (MonoBehaviour mb in pendingStart.ToList())
                {
                    if (!mb.started && IsLive(mb) && mb.enabled && mb.go.activeInHierarchy)
                    {
                        mb.started = true;
                        any = true;
                        Call(mb, "Start");
                    }
                }
            }
        }

        // ---------------- Destroy ----------------

        internal static void Destroy(Object obj)
        {
            if (obj is null || obj.destroyed || obj.pendingDestroy) return;
            obj.pendingDestroy = true;
            destroyQueue.Add(obj);
        }

        private static void ProcessDestroyQueue()
        {
            while (destroyQueue.Count > 0)
            {
                List<Object> batch = destroyQueue;
                destroyQueue = new List<Object>();
                foreach (Object obj in batch)
                {
                    if (obj is GameObject go) DestroyNow(go);
                    else if (obj is Component c) DestroyComponent(c);
                }
            }
        }

        private static void DestroyNow(GameObject go)
        {
            if (go.destroyed) return;
            List<GameObject> subtree = new List<GameObject>();
            CollectSubtree(go, subtree);
            foreach (GameObject g in subtree)
            {
                foreach (MonoBehaviour mb in g.components.OfType<MonoBehaviour>().ToList()) Deactivate(mb);
            }
            foreach (GameObject g in subtree)
            {
                foreach (MonoBehaviour mb in g.components.OfType<MonoBehaviour>().ToList())
                {
                    if (mb.awoken) Call(mb, "OnDestroy");
                    StopAllCoroutines(mb);
                }
            }
            if (go.rect.parentTransform != null) go.rect.parentTransform.children.Remove(go.rect);
            go.rect.parentTransform = null;
            foreach (GameObject g in subtree)
            {
                g.destroyed = true;
                foreach (Component c in g.components) c.destroyed = true;
                foreach (MonoBehaviour mb in g.components.OfType<MonoBehaviour>()) Untrack(mb);
            }
            objects.RemoveAll(o => o.destroyed);
        }

        private static void DestroyComponent(Component c)
        {
            if (c.destroyed || c is Transform) return;
            if (c is MonoBehaviour mb)
            {
                Deactivate(mb);
                if (mb.awoken) Call(mb, "OnDestroy");
                StopAllCoroutines(mb);
                Untrack(mb);
            }
            c.go.components.Remove(c);
            c.destroyed = true;
        }

        internal static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target is Component c ? c.go : target as GameObject;
            if (go == null) return;
            while (go.rect.parentTransform != null) go = go.rect.parentTransform.go;
            go.dontDestroyOnLoad = true;
        }

        // ---------------- Instantiate ----------------

        internal static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            GameObject source = original is Component oc ? oc.go : original as GameObject;
            if (source == null) throw new ArgumentException("The Object you want to instantiate is null.");
            Dictionary<object, object> map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            deferDepth++;
            GameObject clone;
            try
            {
                clone = CloneTree(source, map);
                clone.name = source.name + "(Clone)";
                foreach (KeyValuePair<object, object> pair in map.ToList())
                {
                    if (pair.Key is Component from && !(from is Transform)) CopyFields(from, (Component)pair.Value, map);
                }
                Vector3 localPos = source.rect.localPosition;
                clone.rect.SetParent(parent, false);
                clone.rect.localPosition = localPos;
            }
            finally
            {
                EndDefer();
            }
            return original is Component ? (T)map[original] : (T)(object)clone;
        }

        private static GameObject CloneTree(GameObject source, Dictionary<object, object> map)
        {
            GameObject copy = new GameObject(source.name);
            copy.isActiveSelf = source.isActiveSelf;
            map[source] = copy;
            map[source.rect] = copy.rect;
            RectTransform from = source.rect, to = copy.rect;
            to.localPosition = from.localPosition;
            to.localScale = from.localScale;
            to.localRotation = from.localRotation;
            to.anchorMin = from.anchorMin;
            to.anchorMax = from.anchorMax;
            to.offsetMin = from.offsetMin;
            to.offsetMax = from.offsetMax;
            to.pivot = from.pivot;
            to.sizeDelta = from.sizeDelta;
            to.anchoredPosition = from.anchoredPosition;
            foreach (Component c in source.components)
            {
                if (c is Transform || c.destroyed) continue;
                Component cc = (Component)Activator.CreateInstance(c.GetType(), true);
                cc.go = copy;
                copy.components.Add(cc);
                if (cc is MonoBehaviour mb) Track(mb);
                map[c] = cc;
            }
            foreach (Transform child in source.rect.children)
            {
                GameObject childCopy = CloneTree(child.go, map);
                childCopy.rect.parentTransform = copy.rect;
                copy.rect.children.Add(childCopy.rect);
            }
            return copy;
        }

        private static readonly HashSet<Type> engineTypes = new HashSet<Type> { typeof(Object), typeof(Component), typeof(MonoBehaviour), typeof(Transform), typeof(GameObject) };

        // Copies what Unity serializes: public and [SerializeField] fields of the game's scripts, all
        // state of the stand-ins' own components; references into the copied hierarchy point at the clones
        private static void CopyFields(Component from, Component to, Dictionary<object, object> map)
        {
            bool isStub = from.GetType().Assembly == typeof(Engine).Assembly;
            for (Type t = from.GetType(); t != null && !engineTypes.Contains(t); t = t.BaseType)
            {
                bool stubLevel = t.Assembly == typeof(Engine).Assembly;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized || f.IsInitOnly) continue;
                    if (!stubLevel && !f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    f.SetValue(to, CloneValue(f.GetValue(from), map));
                }
            }
        }

        private static object CloneValue(object value, Dictionary<object, object> map)
        {
            if (value == null) return null;
            if (value is Object uo) return map.TryGetValue(uo, out object mapped) ? mapped : uo;
            if (value is Events.UnityEventBase) return Activator.CreateInstance(value.GetType());
            if (value is Array array)
            {
                Array copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++) copy.SetValue(CloneValue(array.GetValue(i), map), i);
                return copy;
            }
            Type type = value.GetType();
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList copy = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)value) copy.Add(CloneValue(item, map));
                return copy;
            }
            // Any other value is returned as it is, so a plain class instance or a Dictionary
            // field ends up shared by the original and the clone. Unity instead serializes each
            // Serializable class field into a separate copy for the clone, and it does not copy
            // Dictionary fields at all.
            return value;
        }

        // ---------------- Coroutines ----------------

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) return null;
            if (!owner.go.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{owner.name}' is inactive!");
                return null;
            }
            Coroutine c = new Coroutine { owner = owner, routine = routine };
            coroutines.Add(c);
            Step(c);
            return c;
        }

        internal static void StopCoroutine(Coroutine c)
        {
            if (c == null || c.done) return;
            Finish(c, false);
        }

        internal static void StopAllCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine c in coroutines.Where(c => c.owner == (object)owner).ToList()) Finish(c, false);
        }

        private static void Finish(Coroutine c, bool resumeWaiters)
        {
            c.done = true;
            coroutines.Remove(c);
            foreach (Coroutine child in c.children) if (!child.done) Finish(child, false);
            if (!resumeWaiters) return;
            foreach (Coroutine waiter in coroutines.Where(w => w.waitingOn == c).ToList()) Step(waiter);
        }

        private static bool Ready(Coroutine c)
        {
            switch (c.waitingOn)
            {
                case null: return true;
                case WaitForSeconds w: return Time.time >= c.resumeAt - 1e-4f;
                case CustomYieldInstruction y: return !y.keepWaiting;
                case Coroutine other: return other.done;
                case AsyncOperation op: return op.isDone;
                default: return true;
            }
        }

        private static void Tick(Coroutine c)
        {
            if (c.done) return;
            if (c.owner.destroyed || c.owner.go.destroyed)
            {
                Finish(c, false);
                return;
            }
            bool ready;
            try
            {
                ready = Ready(c);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                Finish(c, false);
                return;
            }
            if (ready) Step(c);
        }

        private static void Step(Coroutine c)
        {
            if (c.done) return;
            bool more;
            try
            {
                more = c.routine.MoveNext();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                Finish(c, true);
                return;
            }
            if (!more)
            {
                Finish(c, true);
                return;
            }
            object yielded = c.routine.Current;
            if (yielded is IEnumerator nested && !(yielded is CustomYieldInstruction))
            {
                Coroutine child = StartCoroutine(c.owner, nested);
                c.children.Add(child);
                yielded = child;
            }
            c.waitingOn = yielded;
            if (yielded is WaitForSeconds w) c.resumeAt = Time.time + w.seconds;
        }

        // ---------------- Main thread tasks ----------------

        internal static void Post(Action action)
        {
            lock (mainQueue) mainQueue.Enqueue(action);
        }

        private static void PumpMainQueue()
        {
            int count;
            lock (mainQueue) count = mainQueue.Count;
            for (int i = 0; i < count; i++)
            {
                Action action;
                lock (mainQueue) action = mainQueue.Dequeue();
                Guard(action);
            }
        }

        private sealed class MainThreadScheduler : TaskScheduler
        {
            protected override void QueueTask(Task task) => Post(() => TryExecuteTask(task));
            protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued) => Thread.CurrentThread == mainThread && TryExecuteTask(task);
            protected override IEnumerable<Task> GetScheduledTasks() => Array.Empty<Task>();
        }

        private sealed class MainThreadContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => Engine.Post(() => d(state));
            public override void Send(SendOrPostCallback d, object state) => d(state);
            public override SynchronizationContext CreateCopy() => this;
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal object waitingOn;
        internal float resumeAt;
        internal bool done;
        internal readonly List<Coroutine> children = new List<Coroutine>();
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;

        public WaitUntil(Func<bool> predicate)
        {
            this.predicate = predicate;
        }

        public override bool keepWaiting => !predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;

        public WaitWhile(Func<bool> predicate)
        {
            this.predicate = predicate;
        }

        public override bool keepWaiting => predicate();
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
    }

    /// <summary>
    /// These values advance only when the host calls Frame, in fixed steps of Engine.frameLength,
    /// rather than by the clock. Time therefore stands still between frames however long a frame
    /// really takes.
    /// </summary>
    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Screen
    {
        /// <summary>
        /// The size is fixed at 1920 by 1080 here, whereas Unity reports the size of the current
        /// window or display.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Application
    {
        /// <summary>
        /// This is a writable field with a fixed value, whereas in Unity it is read-only and comes
        /// from the player settings.
        /// </summary>
        public static string version = "1.0.0";

        public static void Quit()
        {
            // This only logs and sets the flag that the host's read loop tests. A Unity player
            // shuts down instead, and the Unity editor ignores the call.
            Debug.Log("[Application] Quit");
            Engine.quitRequested = true;
        }

        /// <summary>
        /// This only logs the URL, while Unity hands it to the system to open.
        /// </summary>
        public static void OpenURL(string url) => Debug.Log($"[Application] OpenURL {url}");
    }

    public static class Debug
    {
        /// <summary>
        /// Every level becomes one line of text in Engine.log and Engine.output, with a [Warning],
        /// [Error] or [Exception] prefix. Unity instead writes to its console, which keeps separate
        /// log types and stack traces.
        /// </summary>
        public static void Log(object message) => Write(message?.ToString());
        public static void LogWarning(object message) => Write("[Warning] " + message);
        public static void LogError(object message) => Write("[Error] " + message);
        public static void LogException(Exception exception) => Write("[Exception] " + exception);

        private static void Write(string line)
        {
            Engine.log.Add(line);
            Engine.output?.Invoke(line);
        }
    }

    // JsonUtility hands on to Newtonsoft.Json
    public static class JsonUtility
    {
        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json);
        /// <summary>
        /// Newtonsoft writes public properties as well as public fields and leaves out private
        /// SerializeField fields. Unity's JsonUtility writes only public and SerializeField fields,
        /// and never properties.
        /// </summary>
        public static string ToJson(object obj) => JsonConvert.SerializeObject(obj);
    }

    public class TextAsset : Object
    {
        public string text { get; }

        public TextAsset(string text)
        {
            this.text = text;
        }
    }

    public class Sprite : Object
    {
    }

    public class Canvas : Behaviour
    {
        public Camera worldCamera;

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    Canvas c = t.GetComponent<Canvas>();
                    if (c != null) root = c;
                }
                return root;
            }
        }

        /// <summary>
        /// This does nothing here, whereas Unity runs the pending layout and graphic updates of
        /// every canvas at once.
        /// </summary>
        public static void ForceUpdateCanvases()
        {
        }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool blocksRaycasts = true;
        public bool interactable = true;
    }

    public class Camera : Behaviour
    {
        // A straight ray into the screen through the pointer, centred on the canvas
        public Ray ScreenPointToRay(Vector3 position)
        {
            // The camera's own position, rotation and projection play no part in this ray, unlike
            // in Unity.
            return new Ray(new Vector3(position.x - Screen.width / 2f, position.y - Screen.height / 2f, -1000f), Vector3.forward);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        // Filled by the host: one builder a scene name, run when the scene loads
        public static readonly Dictionary<string, Action> sceneBuilders = new Dictionary<string, Action>();

        public static void LoadScene(string sceneName) => Engine.RequestScene(sceneName);
        public static Scene GetActiveScene() => new Scene { name = Engine.activeSceneName };
    }
}
