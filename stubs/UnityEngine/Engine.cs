// Stand-in for the Unity engine API (not Unity): the frame loop (messages, coroutines, destroys), Time, Application and Debug.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }
    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, LinuxPlayer = 13 }

    // The host's part: the player and the tests boot a scene, build its objects, then run frames.
    public static class EngineLoop
    {
        static Assembly[] s_Scripts = new Assembly[0];
        static int s_Scenes = 1;
        internal static bool s_Quit;
        internal static int s_ExitCode;
        public static bool Quit => s_Quit;
        public static int ExitCode => s_ExitCode;

        // Fresh world: destroys every object, resets Time, makes `sceneName` the active scene, runs the
        // [RuntimeInitializeOnLoadMethod(BeforeSceneLoad)] methods found in `scripts`.
        public static Scene Boot(string sceneName, params Assembly[] scripts)
        {
            World.Clear();
            Resources.Reset(); PlayerPrefs.Reset(); Time.Reset(); InputFeed.Reset();
            s_Quit = false; s_ExitCode = 0;
            SceneManager.s_Active = new Scene(++s_Scenes, sceneName);
            s_Scripts = scripts;
            Initialize(RuntimeInitializeLoadType.BeforeSceneLoad);
            return SceneManager.s_Active;
        }
        // After the caller has built the scene's objects: runs the AfterSceneLoad methods.
        public static void SceneLoaded() => Initialize(RuntimeInitializeLoadType.AfterSceneLoad);
        static void Initialize(RuntimeInitializeLoadType when)
        {
            foreach (var a in s_Scripts)
                foreach (var t in a.GetTypes())
                    foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() is { } r && r.loadType == when) World.Call(null, m);
        }

        // One frame: Start, Update, coroutines, LateUpdate, the cameras' render, OnGUI, end-of-frame coroutines, destroys,
        // then time moves on.
        // After Application.Quit the frame ends by unloading the scene (OnDisable/OnDestroy) and saving PlayerPrefs.
        public static void Frame()
        {
            if (s_Quit) return;
            World.s_InFrame = true;
            Time.Begin();
            Input.NextFrame();
            World.Starts();
            World.Tick(0);
            World.Resume(false);
            World.Tick(1);
            Camera.RenderAll();
            GUI.BeginFrame(); World.Tick(2); GUI.EndFrame();
            World.Resume(true);
            World.Reap();
            Time.Advance();
            World.s_InFrame = false;
            if (s_Quit) { World.Clear(); PlayerPrefs.Save(); }
        }
        // Frame() until Quit or maxFrames (<= 0: no limit); returns ExitCode.
        public static int Run(int maxFrames)
        {
            for (int n = 0; !s_Quit && (maxFrames <= 0 || n < maxFrames); n++) Frame();
            return s_ExitCode;
        }
    }

    // The world's registries and the engine's side of each object's life.
    internal static class World
    {
        internal sealed class Script
        {
            internal MethodInfo awake, onEnable, start, update, lateUpdate, onGUI, onDisable, onDestroy;
            internal int order;
        }
        [ThreadStatic] internal static GameObject s_Owner;
        internal static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>(), starting = new List<MonoBehaviour>();
        static readonly List<Coroutine> routines = new List<Coroutine>();
        static readonly List<Object> doomed = new List<Object>();
        static readonly Dictionary<Type, List<Component>> byType = new Dictionary<Type, List<Component>>();
        static readonly Dictionary<Type, (int version, Array items)> live = new Dictionary<Type, (int, Array)>();
        static readonly Dictionary<Type, Script> scripts = new Dictionary<Type, Script>();
        static readonly Dictionary<Type, FieldInfo[]> fields = new Dictionary<Type, FieldInfo[]>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        static readonly MethodInfo memberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        static bool s_Sort, s_Dirty, s_EndOfFrame;
        static int s_Version;
        internal static bool s_InFrame;

        static Script Of(Type t)
        {
            if (scripts.TryGetValue(t, out var s)) return s;
            MethodInfo M(string n) => Message(t, n, Type.EmptyTypes);
            return scripts[t] = new Script
            {
                awake = M("Awake"), onEnable = M("OnEnable"), start = M("Start"), update = M("Update"), lateUpdate = M("LateUpdate"),
                onGUI = M("OnGUI"), onDisable = M("OnDisable"), onDestroy = M("OnDestroy"),
                order = t.GetCustomAttribute<DefaultExecutionOrderAttribute>(true)?.order ?? 0
            };
        }
        // The script's own method for a message (private ones too, declared on the script or a base script).
        internal static MethodInfo Message(Type t, string n, params Type[] args)
        {
            if (messages.TryGetValue((t, n), out var found)) return found;
            for (var b = t; b != typeof(MonoBehaviour); b = b.BaseType)
                if ((found = b.GetMethod(n, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, args, null)) != null) break;
            return messages[(t, n)] = found;
        }
        static int Order(MonoBehaviour a, MonoBehaviour b) => a.m_Script.order != b.m_Script.order ? a.m_Script.order.CompareTo(b.m_Script.order) : a.m_InstanceID.CompareTo(b.m_InstanceID);

        // A message or initializer; what it throws is logged and the loop goes on.
        internal static object Call(object target, MethodInfo m, params object[] args)
        {
            if (m == null) return null;
            try { return m.Invoke(target, BindingFlags.DoNotWrapExceptions, null, args.Length > 0 ? args : null, null); }
            catch (Exception e) { Debug.LogException(e); return null; }
        }

        internal static void Register(Component c)
        {
            var t = c.GetType();
            if (!byType.TryGetValue(t, out var l)) byType[t] = l = new List<Component>();
            l.Add(c);
            s_Version++;
            if (c is MonoBehaviour m)
            {
                var s = m.m_Script = Of(t);
                if (s.update != null || s.lateUpdate != null || s.onGUI != null) { behaviours.Add(m); s_Sort = true; }
            }
        }
        // A snapshot of the scene's live components of type T, kept until a component is added, destroyed or moved.
        internal static IEnumerable<T> Live<T>() where T : Object
        {
            if (live.TryGetValue(typeof(T), out var seen) && seen.version == s_Version) return (T[])seen.items;
            var l = new List<T>();
            foreach (var kv in byType)
                if (typeof(T).IsAssignableFrom(kv.Key))
                    foreach (var c in kv.Value) if (!c.m_Destroyed && c.m_GameObject.m_Scene != 0) l.Add((T)(Object)c);
            var items = l.ToArray();
            live[typeof(T)] = (s_Version, items);
            return items;
        }

        internal static void Activate(MonoBehaviour m)
        {
            if (!m.m_Awoken)
            {
                m.m_Awoken = true;
                Call(m, m.m_Script.awake);
                if (m.m_Destroyed || !m.m_GameObject.activeInHierarchy) return;
            }
            if (m.m_Enabled && !m.m_Live) Enable(m);
        }
        static void Enable(MonoBehaviour m)
        {
            m.m_Live = true;
            if (!m.m_Started && !m.m_Queued) { m.m_Queued = true; starting.Add(m); }
            Call(m, m.m_Script.onEnable);
        }
        static void Disable(MonoBehaviour m)
        {
            if (!m.m_Live) return;
            m.m_Live = false;
            Call(m, m.m_Script.onDisable);
        }
        internal static void EnabledChanged(MonoBehaviour m)
        {
            if (!m.m_Awoken || !m.m_GameObject.activeInHierarchy) return;
            if (!m.m_Enabled) Disable(m);
            else if (!m.m_Live) Enable(m);
        }
        // The game object's activeInHierarchy has become `active`: Awake/OnEnable or OnDisable down the subtree
        // (deactivation also stops the coroutines).
        internal static void Propagate(GameObject go, bool active)
        {
            foreach (var c in go.m_Components.ToArray())
            {
                if (go.activeInHierarchy != active) return;
                if (c is MonoBehaviour m && !m.m_Destroyed) { if (active) Activate(m); else { Disable(m); Stop(m); } }
            }
            foreach (var t in go.m_Transform.m_Children.ToArray())
                if (t.m_GameObject.m_ActiveSelf && t.m_GameObject.activeInHierarchy == active) Propagate(t.m_GameObject, active);
        }
        internal static void MoveToScene(GameObject go, int scene)
        {
            go.m_Scene = scene; s_Version++;
            foreach (var t in go.m_Transform.m_Children) MoveToScene(t.m_GameObject, scene);
        }

        internal static void Destroy(Object o) { if (o) doomed.Add(o); }
        internal static void DestroyNow(Object o)
        {
            if (!o) return;
            s_Dirty = true; s_Version++;
            if (o is GameObject go)
            {
                if (go.m_Dying) return;
                if (go.activeInHierarchy) foreach (var m in go.GetComponentsInChildren<MonoBehaviour>()) Disable(m);
                Kill(go);
                go.m_Transform.Attach(null);
            }
            else if (o is Transform) return;
            else if (o is Component c)
            {
                if (c is MonoBehaviour m) { Disable(m); Stop(m); if (m.m_Awoken) Call(m, m.m_Script.onDestroy); }
                c.m_GameObject.m_Components.Remove(c);
                c.m_Destroyed = true;
            }
            else o.m_Destroyed = true;
        }
        static void Kill(GameObject go)
        {
            go.m_Dying = true;
            foreach (var c in go.m_Components.ToArray())
                if (c is MonoBehaviour m) { Stop(m); if (m.m_Awoken) Call(m, m.m_Script.onDestroy); }
            foreach (var t in go.m_Transform.m_Children.ToArray()) if (!t.m_GameObject.m_Dying) Kill(t.m_GameObject);
            foreach (var c in go.m_Components) c.m_Destroyed = true;
            go.m_Destroyed = true;
        }
        // End of frame: the pending destroys (and those they cause), then the registries drop the dead.
        internal static void Reap()
        {
            for (int i = 0; i < doomed.Count; i++) DestroyNow(doomed[i]);
            doomed.Clear();
            if (!s_Dirty) return;
            s_Dirty = false;
            objects.RemoveAll(o => o.m_Destroyed);
            foreach (var l in byType.Values) l.RemoveAll(c => c.m_Destroyed);
            behaviours.RemoveAll(m => m.m_Destroyed);
        }
        // Unloads the scene: every object is destroyed at once (OnDisable/OnDestroy), the registries emptied.
        internal static void Clear()
        {
            foreach (var go in objects.ToArray()) if (go.m_Transform.m_Parent == null) DestroyNow(go);
            objects.Clear(); behaviours.Clear(); starting.Clear(); routines.Clear(); doomed.Clear(); byType.Clear(); live.Clear();
        }

        internal static void Starts()
        {
            starting.Sort(Order);
            for (int i = 0; i < starting.Count; i++)
            {
                var m = starting[i];
                if (m.m_Destroyed) { m.m_Queued = false; starting[i] = null; continue; }
                if (!m.isActiveAndEnabled) continue;
                starting[i] = null; m.m_Queued = false; m.m_Started = true;
                if (Call(m, m.m_Script.start) is IEnumerator e) StartCoroutine(m, e);
            }
            starting.RemoveAll(m => m == null);
        }
        // 0 Update, 1 LateUpdate, 2 OnGUI: by DefaultExecutionOrder, then creation.
        internal static void Tick(int phase)
        {
            if (s_Sort) { behaviours.RemoveAll(m => m.m_Destroyed); behaviours.Sort(Order); s_Sort = false; }
            int n = behaviours.Count;
            for (int i = 0; i < n; i++)
            {
                var m = behaviours[i];
                var f = phase == 0 ? m.m_Script.update : phase == 1 ? m.m_Script.lateUpdate : m.m_Script.onGUI;
                if (f != null && m.m_Started && !m.m_Destroyed && m.isActiveAndEnabled) Call(m, f);
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour m, IEnumerator routine)
        {
            if (!m.m_GameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + m.name + "' is inactive!");
                return null;
            }
            var c = new Coroutine { owner = m };
            c.stack.Push(routine);
            routines.Add(c);
            Step(c);
            return c;
        }
        static void Stop(MonoBehaviour m) { foreach (var c in routines) if (c.owner == m) c.done = true; }
        // Runs the routine (a nested IEnumerator runs inside it) up to its next yield, and notes what it waits for.
        static void Step(Coroutine c)
        {
            while (true)
            {
                var top = c.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { c.done = true; Debug.LogException(e); return; }
                if (!more)
                {
                    c.stack.Pop();
                    if (c.stack.Count == 0) { c.done = true; return; }
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested) { c.stack.Push(nested); continue; }
                c.wait = y;
                // Between frames (scene building, the host's code) the next frame is already due.
                c.frame = Time.frameCount + (!s_InFrame || y is WaitForEndOfFrame && !s_EndOfFrame ? 0 : 1);
                c.until = y is WaitForSeconds s ? Time.timeAsDouble + s.m_Seconds : y is WaitForSecondsRealtime r ? Time.Realtime + r.m_Seconds : 0;
                return;
            }
        }
        static bool Ready(Coroutine c)
        {
            if (Time.frameCount < c.frame) return false;
            switch (c.wait)
            {
                case WaitForSeconds _: return Time.timeAsDouble >= c.until;
                case WaitForSecondsRealtime _: return Time.Realtime >= c.until;
                case AsyncOperation op: return op.isDone;
                case Coroutine other: return other.done;
                default: return true;
            }
        }
        // The coroutines due after Update (endOfFrame false) or at the end of the frame (WaitForEndOfFrame).
        internal static void Resume(bool endOfFrame)
        {
            s_EndOfFrame = endOfFrame;
            int n = routines.Count;
            for (int i = 0; i < n; i++)
            {
                var c = routines[i];
                if (c.done) continue;
                if (c.owner.m_Destroyed) { c.done = true; continue; }
                if (c.wait is WaitForEndOfFrame == endOfFrame && Ready(c)) Step(c);
            }
            routines.RemoveAll(c => c.done);
            s_EndOfFrame = false;
        }

        // Instantiate: a game object (or a component's) is copied with its hierarchy; each copied component gets the
        // original's fields, references into the copied hierarchy re-pointed to the copies. Other objects are copied whole.
        internal static Object Clone(Object original, Transform parent, bool worldStays)
        {
            if (!(original is GameObject) && !(original is Component))
            {
                var copy = original.Copy();
                copy.name = original.name + "(Clone)";
                foreach (var f in Fields(original.GetType())) f.SetValue(copy, Dup(f.GetValue(original), null, 0));
                return copy;
            }
            var source = original as GameObject ?? ((Component)original).m_GameObject;
            var map = new Dictionary<Object, Object>();
            var root = Copy(source, parent != null ? parent.m_GameObject.m_Scene : SceneManager.s_Active.m_Handle, map);
            foreach (var kv in map)
                if (kv.Key is Component from && !(from is Transform))
                {
                    if (from is Behaviour b) ((Behaviour)kv.Value).m_Enabled = b.m_Enabled;
                    foreach (var f in Fields(from.GetType())) f.SetValue(kv.Value, Dup(f.GetValue(from), map, 0));
                }
            Transform rt = root.m_Transform, st = source.m_Transform;
            root.name = source.name + "(Clone)";
            if (parent == null || worldStays) { rt.SetLocalPositionAndRotation(st.position, st.rotation); rt.localScale = st.lossyScale; }
            if (parent != null) rt.SetParent(parent, worldStays);
            if (root.activeInHierarchy) Propagate(root, true);
            return original is Component oc ? map[oc] : root;
        }
        static GameObject Copy(GameObject g, int scene, Dictionary<Object, Object> map)
        {
            var c = new GameObject(g.name, scene) { m_ActiveSelf = g.m_ActiveSelf, layer = g.layer, tag = g.tag, hideFlags = g.hideFlags };
            Transform t = c.m_Transform, s = g.m_Transform;
            map[g] = c; map[s] = t;
            t.SetLocalPositionAndRotation(s.localPosition, s.localRotation); t.localScale = s.localScale;
            foreach (var k in g.m_Components) if (!(k is Transform)) map[k] = c.Attach(k.GetType());
            foreach (var child in s.m_Children) Copy(child.m_GameObject, scene, map).m_Transform.Attach(t);
            return c;
        }
        static FieldInfo[] Fields(Type t)
        {
            if (fields.TryGetValue(t, out var fs)) return fs;
            var list = new List<FieldInfo>();
            for (var b = t; b != typeof(MonoBehaviour) && b != typeof(Behaviour) && b != typeof(Component) && b != typeof(Object); b = b.BaseType)
                list.AddRange(b.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
            return fields[t] = list.ToArray();
        }
        // A field's value for the copy: objects re-pointed through the map; arrays, lists, dictionaries, sets and
        // [Serializable] data copied.
        static object Dup(object v, Dictionary<Object, Object> map, int depth)
        {
            if (v == null || v is string) return v;
            if (v is Object o) return map != null && map.TryGetValue(o, out var n) ? n : o;
            if (v is Array a && a.Rank == 1)
            {
                var copy = (Array)a.Clone();
                if (!a.GetType().GetElementType().IsValueType) for (int i = 0; i < a.Length; i++) copy.SetValue(Dup(a.GetValue(i), map, depth + 1), i);
                return copy;
            }
            var t = v.GetType();
            if (depth > 7) return v;
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(t);
                foreach (var e in (IList)v) list.Add(Dup(e, map, depth + 1));
                return list;
            }
            if (t.IsGenericType && (t.GetGenericTypeDefinition() == typeof(Dictionary<,>) || t.GetGenericTypeDefinition() == typeof(HashSet<>)))
                return Activator.CreateInstance(t, v, t.GetProperty("Comparer").GetValue(v));
            if (t.IsClass && t.IsDefined(typeof(SerializableAttribute), false) && t.Namespace?.StartsWith("System") != true && !(v is Delegate))
            {
                var copy = memberwiseClone.Invoke(v, null);
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)) f.SetValue(copy, Dup(f.GetValue(v), map, depth + 1));
                return copy;
            }
            return v;
        }
    }

    public class YieldInstruction { }
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        internal object wait;
        internal int frame;
        internal double until;
    }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float m_Seconds; public WaitForSeconds(float seconds) { m_Seconds = seconds; } }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForSecondsRealtime { internal readonly float m_Seconds; public WaitForSecondsRealtime(float time) { m_Seconds = time; } }

    public static class Time
    {
        static readonly Stopwatch s_Clock = Stopwatch.StartNew();
        static float s_Capture;
        static double s_Time;
        // The frame's step: captureDeltaTime (1/captureFramerate) when set, else a fixed 1/60 s.
        public static float deltaTime { get; private set; } = 1f / 60f;
        public static float unscaledDeltaTime => deltaTime;
        public static float time => (float)s_Time;
        public static double timeAsDouble => s_Time;
        public static float unscaledTime => (float)s_Time;
        public static float realtimeSinceStartup => (float)s_Clock.Elapsed.TotalSeconds;
        internal static double Realtime => s_Clock.Elapsed.TotalSeconds;
        public static int frameCount { get; private set; }
        public static int captureFramerate { get => s_Capture > 0f ? (int)Math.Round(1f / s_Capture) : 0; set => s_Capture = value > 0 ? 1f / value : 0f; }
        public static float captureDeltaTime { get => s_Capture; set => s_Capture = Math.Max(0f, value); }
        internal static void Begin() => deltaTime = s_Capture > 0f ? s_Capture : 1f / 60f;
        internal static void Advance() { s_Time += deltaTime; frameCount++; }
        internal static void Reset() { s_Time = 0; frameCount = 0; s_Capture = 0f; deltaTime = 1f / 60f; s_Clock.Restart(); }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        internal static void Log(string condition, string stackTrace, LogType type) => logMessageReceived?.Invoke(condition, stackTrace, type);
        public static void Quit() => Quit(0);
        // The first call's code is the exit code; the frame finishes, then the loop ends.
        public static void Quit(int exitCode) { if (EngineLoop.s_Quit) return; EngineLoop.s_Quit = true; EngineLoop.s_ExitCode = exitCode; }
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isBatchMode => Array.IndexOf(Environment.GetCommandLineArgs(), "-batchmode") >= 0;
        public static string version => "1.0";
        public static string unityVersion => "6000.0.0f1 (stand-in)";
        public static RuntimePlatform platform => OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; }
        // As Unity's Linux player: $XDG_CONFIG_HOME (~/.config)/unity3d/<company>/<product>, created on first use.
        public static string persistentDataPath
        {
            get
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
                    "unity3d", "DefaultCompany", Assembly.GetEntryAssembly()?.GetName().Name ?? "Opening");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }
        public static void OpenURL(string url) { try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch (Exception) { } }
    }

    public static class Debug
    {
#if DEBUG
        public static bool isDebugBuild => true;
#else
        public static bool isDebugBuild => false;
#endif
        public static void Log(object message) => Write(LogType.Log, message);
        public static void Log(object message, Object context) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogError(object message, Object context) => Write(LogType.Error, message);
        public static void LogException(Exception exception)
        {
            string condition = exception.GetType().Name + ": " + exception.Message, trace = exception.StackTrace ?? "";
            Console.Error.WriteLine(condition + Environment.NewLine + trace);
            Application.Log(condition, trace, LogType.Exception);
        }
        // Log to standard output, warnings and errors to standard error; each raises Application.logMessageReceived.
        static void Write(LogType type, object message)
        {
            string text = message == null ? "Null" : message.ToString();
            string trace = type == LogType.Error ? new StackTrace(2, false).ToString() : "";
            (type == LogType.Log ? Console.Out : Console.Error).WriteLine(text);
            Application.Log(text, trace, type);
        }
    }
}
