// Stand-in for the Unity engine (UnityEngine): the frame loop (EngineHost), coroutines, Time and Application.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq.Expressions;
using System.Reflection;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;

        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
        public WaitForEndOfFrame() { }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal enum Wait { None, Frame, Seconds, EndOfFrame, Routine }

        internal readonly MonoBehaviour Owner;
        internal readonly Stack<IEnumerator> Routines = new Stack<IEnumerator>();
        internal readonly List<Coroutine> Waiters = new List<Coroutine>();
        internal Wait Kind;
        internal int Frame;
        internal double Until;
        internal bool Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            Routines.Push(routine);
        }
    }

    public static class Time
    {
        internal const double FrameSeconds = 1.0 / 60.0;
        internal static int Frame;

        // The stand-in's only clock is the frame clock: every frame is 1/60 s, real time included.
        public static float deltaTime { get { return (float)FrameSeconds; } }
        public static float unscaledDeltaTime { get { return (float)FrameSeconds; } }
        public static float smoothDeltaTime { get { return (float)FrameSeconds; } }
        public static int frameCount { get { return Frame; } }
        public static double timeAsDouble { get { return Frame * FrameSeconds; } }
        public static float time { get { return (float)timeAsDouble; } }
        public static float unscaledTime { get { return (float)timeAsDouble; } }
        public static float realtimeSinceStartup { get { return (float)timeAsDouble; } }
    }

    public static class Application
    {
        internal static bool QuitRequested;

        /// <summary>
        /// Both names are fixed here, while Unity reads the company and product names from the
        /// project's player settings.
        /// </summary>
        public static string companyName { get { return "GaldaLix"; } }
        public static string productName { get { return "GaldaLix"; } }
        public static bool isPlaying { get { return true; } }
        /// <summary>
        /// This is always true here, while in Unity it follows whether the player window has focus.
        /// </summary>
        public static bool isFocused { get { return true; } }
        // A desktop: no phone or tablet here.
        public static bool isMobilePlatform { get { return false; } }
        /// <summary>
        /// This value is only stored: Run paces every frame at 1/60 s whatever is set, while Unity
        /// aims its frame rate at this value.
        /// </summary>
        public static int targetFrameRate { get; set; } = -1;

        public static string persistentDataPath
        {
            // Unity picks a platform folder built from the company and product names. Here the
            // folder comes from an environment variable, or else a fixed folder under the user
            // profile.
            get
            {
                string dir = Environment.GetEnvironmentVariable("GALDALIX_DATA");
                if (string.IsNullOrEmpty(dir))
                    dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "GaldaLix");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        // No browser here: the request is only logged.
        public static void OpenURL(string url) { Debug.Log("Application.OpenURL: " + url); }

        public static void Quit() { QuitRequested = true; }
    }

    public static class EngineHost
    {
        internal sealed class Messages
        {
            public Action<MonoBehaviour> Awake, Update, LateUpdate, OnGUI, OnDestroy;
            public Func<MonoBehaviour, object> Start;
            public int Order;
        }

        sealed class Invocation
        {
            public MonoBehaviour Target;
            public string Method;
            public double Due;
            public int Frame;
        }

        static readonly Dictionary<Type, Messages> MessageCache = new Dictionary<Type, Messages>();
        static readonly Dictionary<(Type, string), Action<MonoBehaviour>> InvokeCache = new Dictionary<(Type, string), Action<MonoBehaviour>>();
        static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        static readonly List<Invocation> Invocations = new List<Invocation>();
        static readonly List<KeyValuePair<Object, double>> DestroyQueue = new List<KeyValuePair<Object, double>>();
        static readonly List<string> Screenshots = new List<string>();
        static long _seq;
        static bool _inFrame, _inEndOfFrame;
        const double Epsilon = 1e-6;  // float seconds given to WaitForSeconds and Invoke land on frame edges

        public static void RunInitializers(Assembly asm)
        {
            Type[] types;
            try { types = asm.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = Array.FindAll(e.Types, t => t != null); }
            var before = new List<MethodInfo>();
            var after = new List<MethodInfo>();
            foreach (var t in types)
                foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var a = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                    if (a == null || m.GetParameters().Length != 0 || m.ContainsGenericParameters) continue;
                    (a.LoadType == RuntimeInitializeLoadType.BeforeSceneLoad ? before : after).Add(m);
                }
            foreach (var m in before) CallStatic(m);
            foreach (var m in after) CallStatic(m);
        }

        static void CallStatic(MethodInfo m)
        {
            try { m.Invoke(null, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
        }

        public static bool Step()
        {
            if (Application.QuitRequested) return false;
            Time.Frame++;
            _inFrame = true;
            try
            {
                var snapshot = Behaviours.ToArray();
                foreach (var mb in snapshot)
                {
                    if (mb._started || !mb._awoken || !mb.isActiveAndEnabled) continue;
                    mb._started = true;
                    if (mb._messages.Start == null) continue;
                    object r = null;
                    try { r = mb._messages.Start(mb); }
                    catch (Exception e) { Debug.LogException(e); }
                    if (r is IEnumerator routine) StartCoroutine(mb, routine);
                }
                snapshot = Behaviours.ToArray();
                foreach (var mb in snapshot)
                    if (mb._messages.Update != null && mb._started && mb.isActiveAndEnabled) Call(mb._messages.Update, mb);

                RunInvocations();
                foreach (var c in Coroutines.ToArray())
                {
                    if (c.Done) continue;
                    if ((c.Kind == Coroutine.Wait.Frame && Time.Frame >= c.Frame)
                        || (c.Kind == Coroutine.Wait.Seconds && Time.Frame >= c.Frame && Time.timeAsDouble + Epsilon >= c.Until))
                        Advance(c);
                }

                foreach (var mb in snapshot)
                    if (mb._messages.LateUpdate != null && mb._started && mb.isActiveAndEnabled) Call(mb._messages.LateUpdate, mb);

                GuiRecord.BeginFrame();
                // Unity may call OnGUI several times a frame, once for each GUI event such as
                // layout and repaint, but this stub calls it once per frame.
                foreach (var mb in snapshot)
                    if (mb._messages.OnGUI != null && mb._started && mb.isActiveAndEnabled) Call(mb._messages.OnGUI, mb);

                _inEndOfFrame = true;
                foreach (var c in Coroutines.ToArray())
                    if (!c.Done && c.Kind == Coroutine.Wait.EndOfFrame && Time.Frame >= c.Frame) Advance(c);
                _inEndOfFrame = false;

                WriteScreenshots();
                RunDestroyQueue();
            }
            finally
            {
                _inFrame = false;
                _inEndOfFrame = false;
            }
            Behaviours.RemoveAll(mb => mb._destroyed);
            Coroutines.RemoveAll(c => c.Done);
            return !Application.QuitRequested;
        }

        // The application's loop. A frame is 1/60 s of game time and, as on a display, no less of real
        // time, so that the game's clock keeps pace with the servers and sockets it talks to.
        // Step alone (tests) is not paced.
        public static void Run(int maxFrames)
        {
            int frames = 0;
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (!Application.QuitRequested && (maxFrames <= 0 || frames < maxFrames))
            {
                Step();
                frames++;
                double ahead = frames * Time.FrameSeconds - clock.Elapsed.TotalSeconds;
                if (ahead > 0) System.Threading.Thread.Sleep(TimeSpan.FromSeconds(ahead));
            }
            // The end of the application: every object goes, OnDestroy included, and the preferences are kept.
            WriteScreenshots();
            // Unity sends OnApplicationQuit before tearing down. This stub sends no such message
            // and runs only what destroying each root object runs.
            foreach (var go in Object.LiveOf<GameObject>())
                if (!go._destroyed && (object)go.transform.parent == null) Object.DestroyNow(go);
            PlayerPrefs.Save();
            // The run is over; a next one in the same process (the tests) starts as a fresh launch does.
            Application.QuitRequested = false;
        }

        static void Call(Action<MonoBehaviour> message, MonoBehaviour mb)
        {
            try { message(mb); }
            catch (Exception e) { Debug.LogException(e); }
        }

        // ---- behaviours ----

        internal static void Track(MonoBehaviour mb)
        {
            mb._seq = ++_seq;
            mb._messages = MessagesOf(mb.GetType());
            int order = mb._messages.Order, i = Behaviours.Count;
            while (i > 0 && Behaviours[i - 1]._messages.Order > order) i--;
            Behaviours.Insert(i, mb);
        }

        internal static void Awaken(MonoBehaviour mb)
        {
            if (mb._awoken || mb._destroyed) return;
            mb._awoken = true;
            if (mb._messages.Awake != null) Call(mb._messages.Awake, mb);
        }

        internal static void CallOnDestroy(MonoBehaviour mb)
        {
            if (mb._onDestroyCalled) return;
            mb._onDestroyCalled = true;
            StopCoroutinesOf(mb);
            if (mb._awoken && mb._messages.OnDestroy != null) Call(mb._messages.OnDestroy, mb);
        }

        static Messages MessagesOf(Type type)
        {
            lock (MessageCache)
            {
                if (MessageCache.TryGetValue(type, out var m)) return m;
                // Only these six messages are looked up. Unity also sends others, such as
                // OnEnable, OnDisable and FixedUpdate, which this stub never calls.
                m = new Messages
                {
                    Awake = MessageAction(type, "Awake"),
                    Update = MessageAction(type, "Update"),
                    LateUpdate = MessageAction(type, "LateUpdate"),
                    OnGUI = MessageAction(type, "OnGUI"),
                    OnDestroy = MessageAction(type, "OnDestroy"),
                    Start = MessageFunction(type, "Start"),
                };
                var order = type.GetCustomAttribute<DefaultExecutionOrder>(true);
                m.Order = order != null ? order.Order : 0;
                MessageCache[type] = m;
                return m;
            }
        }

        // The most derived parameterless instance method of that name, whatever its access.
        static MethodInfo FindMessage(Type type, string name)
        {
            for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (m != null && !m.ContainsGenericParameters) return m;
            }
            return null;
        }

        static Action<MonoBehaviour> MessageAction(Type type, string name)
        {
            var m = FindMessage(type, name);
            if (m == null) return null;
            var p = Expression.Parameter(typeof(MonoBehaviour), "mb");
            return Expression.Lambda<Action<MonoBehaviour>>(Expression.Call(Expression.Convert(p, type), m), p).Compile();
        }

        static Func<MonoBehaviour, object> MessageFunction(Type type, string name)
        {
            var m = FindMessage(type, name);
            if (m == null) return null;
            var p = Expression.Parameter(typeof(MonoBehaviour), "mb");
            Expression call = Expression.Call(Expression.Convert(p, type), m);
            Expression body = m.ReturnType == typeof(void)
                ? Expression.Block(call, Expression.Constant(null, typeof(object)))
                : m.ReturnType.IsValueType ? Expression.Convert(call, typeof(object)) : (Expression)Expression.TypeAs(call, typeof(object));
            return Expression.Lambda<Func<MonoBehaviour, object>>(body, p).Compile();
        }

        // ---- Invoke ----

        internal static void Invoke(MonoBehaviour mb, string methodName, float time)
        {
            Invocations.Add(new Invocation { Target = mb, Method = methodName, Due = Time.timeAsDouble + time, Frame = Time.Frame + 1 });
        }

        static void RunInvocations()
        {
            if (Invocations.Count == 0) return;
            var due = Invocations.FindAll(i => Time.Frame >= i.Frame && Time.timeAsDouble + Epsilon >= i.Due);
            Invocations.RemoveAll(i => due.Contains(i));
            foreach (var i in due)
            {
                if (Object.IsNull(i.Target)) continue;
                var key = (i.Target.GetType(), i.Method);
                if (!InvokeCache.TryGetValue(key, out var action))
                    InvokeCache[key] = action = MessageAction(i.Target.GetType(), i.Method);
                if (action == null) Debug.LogWarning("Trying to Invoke method: " + i.Target.GetType().Name + "." + i.Method + " couldn't be called.");
                else Call(action, i.Target);
            }
        }

        // ---- coroutines ----

        internal static Coroutine StartCoroutine(MonoBehaviour mb, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!mb.gameObject.activeInHierarchy)
            {
                Debug.LogWarning("Coroutine couldn't be started because the game object '" + mb.name + "' is inactive!", mb);
                return null;
            }
            var c = new Coroutine(mb, routine);
            Coroutines.Add(c);
            Advance(c);
            return c;
        }

        internal static void StopCoroutinesOf(MonoBehaviour mb)
        {
            foreach (var c in Coroutines.ToArray())
                if (!c.Done && (object)c.Owner == mb) Finish(c);
        }

        static void Advance(Coroutine c)
        {
            c.Kind = Coroutine.Wait.None;
            while (!c.Done)
            {
                if (Object.IsNull(c.Owner) || c.Owner._onDestroyCalled || !c.Owner.gameObject.activeInHierarchy) { Finish(c); return; }
                var top = c.Routines.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Finish(c);
                    return;
                }
                if (!more)
                {
                    c.Routines.Pop();
                    if (c.Routines.Count == 0) Finish(c);
                    continue;
                }
                switch (top.Current)
                {
                    case WaitForSeconds w:
                        c.Kind = Coroutine.Wait.Seconds;
                        c.Frame = Time.Frame + 1;
                        c.Until = Time.timeAsDouble + w.Seconds;
                        return;
                    case WaitForEndOfFrame _:
                        c.Kind = Coroutine.Wait.EndOfFrame;
                        c.Frame = _inFrame && !_inEndOfFrame ? Time.Frame : Time.Frame + 1;
                        return;
                    case Coroutine other:
                        if (other.Done || (object)other == c) continue;
                        c.Kind = Coroutine.Wait.Routine;
                        other.Waiters.Add(c);
                        return;
                    case IEnumerator nested:
                        c.Routines.Push(nested);
                        continue;
                    default:
                        c.Kind = Coroutine.Wait.Frame;
                        c.Frame = Time.Frame + 1;
                        return;
                }
            }
        }

        static void Finish(Coroutine c)
        {
            if (c.Done) return;
            c.Done = true;
            c.Kind = Coroutine.Wait.None;
            c.Routines.Clear();
            var waiters = c.Waiters.ToArray();
            c.Waiters.Clear();
            foreach (var w in waiters)
                if (!w.Done && w.Kind == Coroutine.Wait.Routine) Advance(w);
        }

        // ---- end of frame ----

        internal static void QueueDestroy(Object obj, float t)
        {
            if (t <= 0f)
            {
                if (obj._destroyQueued) return;
                obj._destroyQueued = true;
            }
            DestroyQueue.Add(new KeyValuePair<Object, double>(obj, Time.timeAsDouble + Math.Max(0f, t)));
        }

        static void RunDestroyQueue()
        {
            if (DestroyQueue.Count == 0) return;
            var now = Time.timeAsDouble + Epsilon;
            var due = DestroyQueue.FindAll(p => p.Value <= now);
            DestroyQueue.RemoveAll(p => p.Value <= now);
            foreach (var p in due) Object.DestroyNow(p.Key);
        }

        internal static void QueueScreenshot(string path)
        {
            Screenshots.Add(path);
        }

        static void WriteScreenshots()
        {
            if (Screenshots.Count == 0) return;
            var paths = Screenshots.ToArray();
            Screenshots.Clear();
            foreach (var p in paths)
            {
                try { ScreenCapture.Write(p); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
}
