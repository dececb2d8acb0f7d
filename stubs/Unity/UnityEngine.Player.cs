// Stand-in for Unity's player loop (Time, Application, coroutines, Invoke, messages, Debug, Resources) plus Player, the loop's driver.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    /// <summary>
    /// Drives the single-threaded player loop. Everything the app does runs inside Frame.
    /// One frame: advance Time, posted actions, pending Start, Update, due Invokes, coroutines,
    /// EveryFrame ticks, WaitForEndOfFrame resumptions, then the Destroys of the frame.
    /// </summary>
    public static class Player
    {
        private sealed class Invocation
        {
            public MonoBehaviour target;
            public string name;
            public MethodInfo method;
            public double due;
        }

        private sealed class Tick : IDisposable
        {
            public Func<bool> tick;
            public bool disposed;

            public void Dispose() => disposed = true;
        }

        private const float RunUntilStep = 1f / 30f;

        private static readonly object postLock = new object();
        private static List<Action> posted = new List<Action>();
        internal static readonly List<GameObject> gameObjects = new List<GameObject>();
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly List<MonoBehaviour> pendingStarts = new List<MonoBehaviour>();
        private static readonly List<Invocation> invokes = new List<Invocation>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<Tick> ticks = new List<Tick>();
        private static readonly List<Object> pendingDestroys = new List<Object>();
        private static bool work;

        /// <summary>Number of the current (or last) frame; 0 before the first.</summary>
        internal static int frameCount;

        /// <summary>True while a frame runs and its WaitForEndOfFrame phase has not begun.</summary>
        internal static bool beforeEndOfFrame;

        /// <summary>True after Application.Quit.</summary>
        public static bool quit { get; private set; }

        /// <summary>Thread-safe: runs action on the loop at the start of the next frame.</summary>
        public static void Post(Action action)
        {
            lock (postLock)
            {
                posted.Add(action);
            }
        }

        /// <summary>tick runs once per frame, after Update, until it returns false or is disposed.</summary>
        public static IDisposable EveryFrame(Func<bool> tick)
        {
            var entry = new Tick { tick = tick };
            ticks.Add(entry);
            return entry;
        }

        public static void Frame(float deltaTime) => RunFrame(deltaTime);

        /// <summary>
        /// Frames of 1/30 s of simulated time until condition() holds (true) or the simulated seconds
        /// pass (false). A frame that did no work sleeps 1 ms so answers from other threads can arrive;
        /// while a web request is in flight each frame takes its real time, so request timeouts hold.
        /// </summary>
        public static bool RunUntil(Func<bool> condition, float seconds)
        {
            int frames = (int)Math.Ceiling(seconds / RunUntilStep - 1e-4);
            for (int i = 0; i < frames && !quit; i++)
            {
                if (condition())
                {
                    return true;
                }
                bool worked = RunFrame(RunUntilStep);
                if (Networking.UnityWebRequest.inFlight > 0)
                {
                    Thread.Sleep((int)(RunUntilStep * 1000));
                }
                else if (!worked)
                {
                    Thread.Sleep(1);
                }
            }
            return condition();
        }

        /// <summary>Frames paced in real time at Application.targetFrameRate (30 when not set) until Application.Quit.</summary>
        public static void Run()
        {
            Stopwatch clock = Stopwatch.StartNew();
            double last = 0;
            while (!quit)
            {
                int rate = Application.targetFrameRate > 0 ? Application.targetFrameRate : 30;
                double wait = last + 1.0 / rate - clock.Elapsed.TotalSeconds;
                if (wait > 0)
                {
                    Thread.Sleep(TimeSpan.FromSeconds(wait));
                }
                double now = clock.Elapsed.TotalSeconds;
                RunFrame((float)(now - last));
                last = now;
            }
        }

        /// <summary>Destroys every live object and clears all queues, timers and Time; quit becomes false.</summary>
        public static void Reset()
        {
            foreach (GameObject go in gameObjects.ToArray())
            {
                if (!go.destroyed && (object)go.transform.parentTransform == null)
                {
                    go.DestroyNow();
                }
            }
            gameObjects.Clear();
            behaviours.Clear();
            pendingStarts.Clear();
            invokes.Clear();
            coroutines.Clear();
            ticks.Clear();
            pendingDestroys.Clear();
            lock (postLock)
            {
                posted.Clear();
            }
            frameCount = 0;
            beforeEndOfFrame = false;
            Time.now = 0;
            Time.deltaTime = 0;
            Application.targetFrameRate = -1;
            Application.lastOpenedUrl = null;
            quit = false;
        }

        private static bool RunFrame(float deltaTime)
        {
            frameCount++;
            Time.deltaTime = deltaTime;
            Time.now += deltaTime;
            work = false;
            beforeEndOfFrame = true;
            RunPosted();
            RunStarts();
            RunUpdates();
            RunInvokes();
            RunCoroutines(false);
            RunTicks();
            beforeEndOfFrame = false;
            RunCoroutines(true);
            RunDestroys();
            return work;
        }

        private static void RunPosted()
        {
            List<Action> actions;
            lock (postLock)
            {
                actions = posted;
                posted = new List<Action>();
            }
            foreach (Action action in actions)
            {
                work = true;
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        private static void RunStarts()
        {
            foreach (MonoBehaviour mb in pendingStarts.ToArray())
            {
                if (mb.destroyed)
                {
                    pendingStarts.Remove(mb);
                    continue;
                }
                if (!mb.enabledValue || !mb.owner.activeInHierarchy)
                {
                    continue;
                }
                pendingStarts.Remove(mb);
                mb.started = true;
                work = true;
                MethodInfo start = Messages.Find(mb.GetType(), "Start");
                if (start == null)
                {
                    continue;
                }
                object result = Messages.Invoke(mb, start, null);
                if (result is IEnumerator routine)
                {
                    StartCoroutine(mb, routine);
                }
            }
        }

        private static void RunUpdates()
        {
            foreach (MonoBehaviour mb in behaviours.ToArray())
            {
                if (!mb.started || mb.destroyed || !mb.enabledValue || !mb.owner.activeInHierarchy)
                {
                    continue;
                }
                MethodInfo update = Messages.Find(mb.GetType(), "Update");
                if (update != null)
                {
                    Messages.Invoke(mb, update, null);
                }
            }
        }

        private static void RunInvokes()
        {
            var due = invokes.FindAll(i => i.due <= Time.now);
            due.Sort((a, b) => a.due.CompareTo(b.due));
            foreach (Invocation invocation in due)
            {
                if (!invokes.Remove(invocation) || invocation.target.destroyed)
                {
                    continue;
                }
                work = true;
                Messages.Invoke(invocation.target, invocation.method, null);
            }
        }

        private static void RunCoroutines(bool endOfFrame)
        {
            foreach (Coroutine coroutine in coroutines.ToArray())
            {
                if (coroutine.IsReady(endOfFrame))
                {
                    work = true;
                    coroutine.Step();
                }
            }
            coroutines.RemoveAll(c => c.done);
        }

        private static void RunTicks()
        {
            foreach (Tick entry in ticks.ToArray())
            {
                bool keep = false;
                if (!entry.disposed)
                {
                    try
                    {
                        keep = entry.tick();
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
                if (!keep)
                {
                    entry.disposed = true;
                    ticks.Remove(entry);
                }
            }
        }

        private static void RunDestroys()
        {
            if (pendingDestroys.Count == 0)
            {
                return;
            }
            work = true;
            while (pendingDestroys.Count > 0)
            {
                Object[] batch = pendingDestroys.ToArray();
                pendingDestroys.Clear();
                foreach (Object obj in batch)
                {
                    try
                    {
                        obj.DestroyNow();
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            }
            gameObjects.RemoveAll(go => go.destroyed);
            behaviours.RemoveAll(mb => mb.destroyed);
        }

        internal static void Register(GameObject go) => gameObjects.Add(go);

        internal static void Register(Component component)
        {
            if (component is MonoBehaviour mb)
            {
                behaviours.Add(mb);
            }
        }

        internal static void ScheduleStart(MonoBehaviour mb) => pendingStarts.Add(mb);

        internal static void ScheduleDestroy(Object obj) => pendingDestroys.Add(obj);

        internal static int RootIndex(GameObject go)
        {
            int index = 0;
            foreach (GameObject other in gameObjects)
            {
                if (ReferenceEquals(other, go))
                {
                    return index;
                }
                if (!other.destroyed && (object)other.transform.parentTransform == null)
                {
                    index++;
                }
            }
            return -1;
        }

        internal static void AddInvoke(MonoBehaviour target, string methodName, float delay)
        {
            MethodInfo method = Messages.Find(target.GetType(), methodName);
            if (method == null)
            {
                Debug.LogError("Trying to Invoke method: " + target.GetType().Name + "." + methodName + " couldn't be called.");
                return;
            }
            invokes.Add(new Invocation { target = target, name = methodName, method = method, due = Time.now + delay });
        }

        internal static void CancelInvoke(MonoBehaviour target, string methodName)
        {
            invokes.RemoveAll(i => ReferenceEquals(i.target, target) && i.name == methodName);
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null)
            {
                throw new NullReferenceException("StartCoroutine: routine is null");
            }
            if (owner.destroyed || !owner.owner.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var coroutine = new Coroutine(owner, routine);
            coroutines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine coroutine in coroutines)
            {
                if (ReferenceEquals(coroutine.owner, owner))
                {
                    coroutine.done = true;
                }
            }
        }

        internal static void Quit()
        {
            if (quit)
            {
                return;
            }
            quit = true;
            foreach (MonoBehaviour mb in behaviours.ToArray())
            {
                if (!mb.destroyed && mb.owner.activeInHierarchy)
                {
                    Messages.Call(mb, "OnApplicationQuit");
                }
            }
        }
    }

    /// <summary>A running coroutine: a stack of nested enumerators and what the top one waits for.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        private int resumeFrame;
        private double resumeTime;
        private bool atEndOfFrame;
        private AsyncOperation operation;
        private Coroutine other;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        internal bool IsReady(bool endOfFrame)
        {
            if (done || atEndOfFrame != endOfFrame || Player.frameCount < resumeFrame || Time.now < resumeTime)
            {
                return false;
            }
            if (operation != null && !operation.isDone)
            {
                return false;
            }
            return other == null || other.done;
        }

        /// <summary>Runs the coroutine up to its next yield; an exception is logged and ends it.</summary>
        internal void Step()
        {
            if (owner.destroyed || !owner.owner.activeInHierarchy)
            {
                done = true;
                return;
            }
            while (!done)
            {
                IEnumerator top = stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    done = true;
                    return;
                }
                if (!moved)
                {
                    stack.Pop();
                    done = stack.Count == 0;
                    continue;
                }
                if (top.Current is IEnumerator nested)
                {
                    stack.Push(nested);
                    continue;
                }
                WaitFor(top.Current);
                return;
            }
        }

        private void WaitFor(object yielded)
        {
            resumeFrame = Player.frameCount + 1;
            resumeTime = 0;
            operation = yielded as AsyncOperation;
            other = yielded as Coroutine;
            atEndOfFrame = yielded is WaitForEndOfFrame;
            if (atEndOfFrame && Player.beforeEndOfFrame)
            {
                resumeFrame = Player.frameCount;
            }
            if (yielded is WaitForSeconds wait)
            {
                resumeTime = Time.now + wait.seconds;
            }
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    /// <summary>
    /// Unity's AsyncOperation also has progress, priority, allowSceneActivation and a completed
    /// event. Only isDone exists here, and it is set from inside the assembly.
    /// </summary>
    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
    }

    /// <summary>Finds and calls engine messages by name, at any access level, on the most derived declaring type.</summary>
    internal static class Messages
    {
        private const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        private static readonly Dictionary<(Type, string), MethodInfo> cache = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>The parameterless method called name that Unity would call on an object of this type, or null.</summary>
        internal static MethodInfo Find(Type type, string name)
        {
            if (cache.TryGetValue((type, name), out MethodInfo method))
            {
                return method;
            }
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                method = t.GetMethod(name, Declared, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    break;
                }
            }
            cache[(type, name)] = method;
            return method;
        }

        internal static void Call(MonoBehaviour target, string name)
        {
            MethodInfo method = Find(target.GetType(), name);
            if (method != null)
            {
                Invoke(target, method, null);
            }
        }

        /// <summary>Calls an app method; its exception is logged, as Unity does, and null returned.</summary>
        internal static object Invoke(object target, MethodInfo method, object[] args)
        {
            try
            {
                return method.Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            return null;
        }

        /// <summary>SendMessage: every MonoBehaviour of an active GameObject that has the method gets the call.</summary>
        internal static void Send(GameObject go, string name, object value, bool hasValue)
        {
            if (!go.activeInHierarchy)
            {
                return;
            }
            bool received = false;
            foreach (Component c in go.components.ToArray())
            {
                if (!(c is MonoBehaviour) || c.destroyed)
                {
                    continue;
                }
                MethodInfo method = FindReceiver(c.GetType(), name, value);
                if (method == null)
                {
                    continue;
                }
                received = true;
                Invoke(c, method, method.GetParameters().Length == 1 ? new[] { value } : null);
            }
            if (!received)
            {
                Debug.LogError("SendMessage " + name + " has no receiver!");
            }
        }

        private static MethodInfo FindReceiver(Type type, string name, object value)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (MethodInfo method in t.GetMethods(Declared))
                {
                    if (method.Name != name)
                    {
                        continue;
                    }
                    ParameterInfo[] parameters = method.GetParameters();
                    if (parameters.Length == 0)
                    {
                        return method;
                    }
                    Type parameterType = parameters[0].ParameterType;
                    bool fits = value == null ? !parameterType.IsValueType : parameterType.IsInstanceOfType(value);
                    if (parameters.Length == 1 && fits)
                    {
                        return method;
                    }
                }
            }
            return null;
        }
    }

    public static class Application
    {
        /// <summary>
        /// Unlike Unity, where persistentDataPath has only a getter and names a platform folder,
        /// this path can be set. The folder is created as soon as the path is set, and it defaults
        /// to a folder under the system temp path.
        /// </summary>
        private static string dataPath = CreatedDirectory(Path.Combine(Path.GetTempPath(), "ivy-persistent"));

        /// <summary>Set by the start program; the folder is created when set.</summary>
        public static string persistentDataPath
        {
            get { return dataPath; }
            set { dataPath = CreatedDirectory(value); }
        }

        /// <summary>
        /// Unity's streamingAssetsPath, version, platform and isEditor are read-only values that
        /// come from the build. Here each one is a settable property that starts from a fixed
        /// default.
        /// </summary>
        public static string streamingAssetsPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "StreamingAssets");

        public static string version { get; set; } = "1.0";

        // A player, not the editor: the app runs as its build does (the editor skips the register's printer-sync check).
        public static RuntimePlatform platform { get; set; } = RuntimePlatform.WindowsPlayer;

        public static bool isEditor { get; set; } = false;

        public static int targetFrameRate { get; set; } = -1;

        /// <summary>The url of the last OpenURL call.</summary>
        public static string lastOpenedUrl { get; set; }

        /// <summary>
        /// Unity hands the url to the system to open. This stub opens nothing and only records the
        /// url in lastOpenedUrl.
        /// </summary>
        public static void OpenURL(string url) => lastOpenedUrl = url;

        /// <summary>OnApplicationQuit on every live MonoBehaviour of an active GameObject, then the loop ends.</summary>
        public static void Quit() => Player.Quit();

        private static string CreatedDirectory(string path)
        {
            Directory.CreateDirectory(path);
            return path;
        }
    }

    /// <summary>Simulated time, advanced by Player.Frame.</summary>
    public static class Time
    {
        internal static double now;

        public static float time => (float)now;

        public static float deltaTime { get; internal set; }
    }

    /// <summary>Log messages go to stderr.</summary>
    public static class Debug
    {
        public static void Log(object message) => Write("", message);

        public static void LogError(object message) => Write("Error: ", message);

        public static void LogException(Exception exception) => Write("Exception: ", exception);

        private static void Write(string prefix, object message) => Console.Error.WriteLine(prefix + (message == null ? "Null" : message.ToString()));
    }

    public static class Resources
    {
        /// <summary>Every live GameObject or component of the type (or a subtype), inactive ones too.</summary>
        public static Object[] FindObjectsOfTypeAll(Type type)
        {
            // Unity's FindObjectsOfTypeAll also returns loaded assets such as textures and
            // prefabs. This stub searches only the GameObjects registered with Player and their
            // components.
            var found = new List<Object>();
            foreach (GameObject go in Player.gameObjects)
            {
                if (go.destroyed)
                {
                    continue;
                }
                if (type.IsInstanceOfType(go))
                {
                    found.Add(go);
                }
                foreach (Component c in go.components)
                {
                    if (!c.destroyed && type.IsInstanceOfType(c))
                    {
                        found.Add(c);
                    }
                }
            }
            return found.ToArray();
        }

        /// <summary>
        /// Unity unloads unreferenced assets over the following frames. This stub frees nothing and
        /// returns an operation that is already done, so a coroutine that yields it resumes on the
        /// next frame.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation { isDone = true };
    }
}
