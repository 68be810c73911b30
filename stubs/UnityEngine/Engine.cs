// Stand-in for the Unity engine (UnityEngine): frame loop and lifecycle, Time, coroutines, Debug, Application, Resources, AssetBundle.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace UnityEngine;

// Stand-in only: drives frames. One frame = Time → Start → FixedUpdate → Update → coroutines → LateUpdate → render → frame-end Destroy.
public static class Engine
{
    // Stand-in only: number of HDRI sky draws the built-in HDRP sky renderer has made.
    public static int SkyDraws;
    static bool inFrame;
    static readonly List<Component> behaviours = new();
    internal static readonly List<Coroutine> coroutines = new();
    static readonly List<(Object o, double at)> doomed = new();
    static readonly Dictionary<(Type, string), MethodInfo> msgs = new();
    static readonly Dictionary<Type, bool> ticking = new();
    static readonly string[] frameMessages = { "Start", "Update", "FixedUpdate", "LateUpdate" };

    public static void Frames(int count, float deltaTime = 1f / 60f) { for (int i = 0; i < count; i++) Frame(deltaTime); }
    public static void Frame(float deltaTime = 1f / 60f)
    {
        if (inFrame) return;
        inFrame = true;
        try
        {
            Time.Advance(deltaTime);
            foreach (var c in Ordered()) if (!c.started && Runs(c, false)) { c.started = true; Call(c, "Start"); }
            Time.inFixed = true;
            // FixedUpdate runs exactly once per frame, whatever the deltaTime; Unity runs it zero
            // or more times, as many fixedDeltaTime steps as the frame's time covers.
            try { foreach (var c in Ordered()) if (Runs(c, true)) Call(c, "FixedUpdate"); RunCoroutines(1); }
            finally { Time.inFixed = false; }
            foreach (var c in Ordered()) if (Runs(c, true)) Call(c, "Update");
            RunCoroutines(0);
            foreach (var c in Ordered()) if (Runs(c, true)) Call(c, "LateUpdate");
            Render();
            RunCoroutines(2);
            FlushDestroys();
        }
        finally { inFrame = false; }
    }

    static Component[] Ordered() { behaviours.RemoveAll(c => c.destroyed); return behaviours.ToArray(); }
    static bool Runs(Component c, bool started) => !c.destroyed && c.awoken && c.m_GameObject.live && c.m_Enabled && (!started || c.started);
    static void Track(Component c)
    {
        var t = c.GetType();
        if (!ticking.TryGetValue(t, out var tick)) ticking[t] = tick = frameMessages.Any(m => Msg(t, m) != null);
        if (!tick) return;
        c.order = t.GetCustomAttribute<DefaultExecutionOrder>(false)?.order ?? 0;
        int i = behaviours.Count;
        while (i > 0 && behaviours[i - 1].order > c.order) i--;
        behaviours.Insert(i, c);
    }

    // Unity-style messages: an instance method with no parameters, any visibility, found up the class chain.
    internal static MethodInfo Msg(Type t, string name)
    {
        if (msgs.TryGetValue((t, name), out var m)) return m;
        for (var k = t; k != null && k != typeof(Object) && m == null; k = k.BaseType)
            m = k.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
        return msgs[(t, name)] = m;
    }
    internal static object Send(Object o, string name)
    {
        var m = Msg(o.GetType(), name);
        if (m == null) return null;
        // A delegate call (unlike MethodInfo.Invoke's stub) always reaches Harmony patches of tiny methods.
        try
        {
            if (m.ReturnType == typeof(void)) { ((Action)Delegate.CreateDelegate(typeof(Action), o, m))(); return null; }
            if (m.ReturnType == typeof(IEnumerator)) return ((Func<IEnumerator>)Delegate.CreateDelegate(typeof(Func<IEnumerator>), o, m))();
            return m.Invoke(o, null);
        }
        catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        catch (Exception e) { Debug.LogException(e); }
        return null;
    }
    static void Call(Component c, string name) { if (Send(c, name) is IEnumerator e && c is MonoBehaviour mb) StartCoroutine(mb, e); }

    // Brings one GameObject subtree's messages in line with its active state.
    internal static void Refresh(GameObject g)
    {
        var p = g.transform.parentT;
        Refresh(g, p is null ? g.sceneData is { loaded: true } : p.m_GameObject.live);
    }
    static void Refresh(GameObject g, bool parentLive)
    {
        if (g.destroyed) return;
        g.live = parentLive && g.m_Active && !g.dying;
        foreach (var c in g.comps.ToArray()) Sync(c);
        foreach (var ch in g.transform.children.ToArray()) Refresh(ch.m_GameObject, g.live);
    }
    // Awake once the object is live (even when disabled), then OnEnable/OnDisable as the state changes.
    internal static void Sync(Component c)
    {
        if (c.destroyed || c is Transform) return;
        var g = c.m_GameObject;
        if (g.live && !c.awoken && !c.dying) { c.awoken = true; Track(c); Send(c, "Awake"); }
        bool want = g.live && c.awoken && !c.dying && c.m_Enabled;
        if (want && !c.enabledSent) { c.enabledSent = true; Send(c, "OnEnable"); }
        else if (!want && c.enabledSent) { c.enabledSent = false; Send(c, "OnDisable"); }
    }

    internal static void ScheduleDestroy(Object o, float t) { if (Object.Alive(o)) doomed.Add((o, Time.timeAsDouble + Math.Max(0, t))); }
    static void FlushDestroys()
    {
        double now = Time.timeAsDouble + 1e-6;
        var due = doomed.Where(d => d.at <= now).ToList();
        doomed.RemoveAll(d => d.at <= now);
        foreach (var d in due) DestroyNow(d.o);
    }
    internal static void DestroyNow(Object o)
    {
        if (!Object.Alive(o) || o.dying) return;
        switch (o)
        {
            case GameObject g:
                g.dying = true;
                Refresh(g);
                Bury(g);
                var t = g.transform;
                if (t.parentT is not null) t.parentT.children.Remove(t); else g.sceneData?.roots.Remove(g);
                break;
            case Transform:
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                break;
            case Component c:
                c.dying = true; Sync(c);
                if (c.awoken) Send(c, "OnDestroy");
                c.m_GameObject.comps.Remove(c); c.MarkDestroyed();
                break;
            default:
                o.dying = true;
                if (o is ScriptableObject) { Send(o, "OnDisable"); Send(o, "OnDestroy"); }
                o.MarkDestroyed();
                break;
        }
    }
    static void Bury(GameObject g)
    {
        foreach (var c in g.comps.ToArray()) if (c.awoken && !c.destroyed) Send(c, "OnDestroy");
        foreach (var ch in g.transform.children.ToArray()) { ch.m_GameObject.dying = true; Bury(ch.m_GameObject); }
        foreach (var c in g.comps) c.MarkDestroyed();
        g.MarkDestroyed();
    }

    internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
    {
        if (routine == null || !Object.Alive(owner)) return null;
        if (!owner.m_GameObject.live) { Debug.LogError($"Coroutine couldn't be started because the the game object '{owner.name}' is inactive!"); return null; }
        var co = new Coroutine { owner = owner, root = routine };
        co.stack.Push(routine);
        coroutines.Add(co);
        Step(co);
        return co;
    }
    // Runs a coroutine to its next yield; a yielded IEnumerator runs nested.
    static void Step(Coroutine co)
    {
        co.frame = Time.frameCount;
        while (!co.done)
        {
            var top = co.stack.Peek();
            bool moved;
            try { moved = top.MoveNext(); }
            catch (Exception e) { Debug.LogException(e); co.done = true; return; }
            if (co.done) return;
            if (!moved) { co.stack.Pop(); if (co.stack.Count == 0) co.done = true; continue; }
            var y = top.Current;
            if (y is IEnumerator nested) { co.stack.Push(nested); continue; }
            co.wait = y;
            if (y is WaitForSeconds w) co.until = Time.timeAsDouble + w.m_Seconds;
            return;
        }
    }
    static bool Ready(Coroutine co, int phase) => co.wait switch
    {
        WaitForEndOfFrame => phase == 2,
        WaitForFixedUpdate => phase == 1,
        _ when phase != 0 => false,
        WaitForSeconds => Time.timeAsDouble + 1e-6 >= co.until,
        Coroutine inner => inner.done,
        AsyncOperation op => op.isDone,
        _ => true
    };
    // Phase 0 runs after Update, 1 after FixedUpdate, 2 at the end of the frame.
    static void RunCoroutines(int phase)
    {
        foreach (var co in coroutines.ToArray())
        {
            if (co.done) continue;
            if (!Object.Alive(co.owner) || !co.owner.m_GameObject.live) { co.done = true; continue; }
            if (phase == 0 && co.frame == Time.frameCount) continue;
            if (Ready(co, phase)) Step(co);
        }
        coroutines.RemoveAll(c => c.done);
    }

    static void Render()
    {
        foreach (var cam in Camera.allCameras)
        {
            var ctx = new ScriptableRenderContext();
            RenderPipelineManager.Raise(true, ctx, cam);
            HDRISkyRenderer.SkyStep(ctx, cam);
            RenderPipelineManager.Raise(false, ctx, cam);
        }
    }
}

public static class Time
{
    internal static double t, ut, levelStart;
    internal static float dts, udt;
    internal static bool inFixed;
    /// <summary>
    /// Inside FixedUpdate this still reads the frame time; Unity's Time.time there returns
    /// Time.fixedTime.
    /// </summary>
    public static float time => (float)t;
    public static double timeAsDouble => t;
    public static float deltaTime => inFixed ? fixedDeltaTime : dts;
    public static float unscaledTime => (float)ut;
    public static double unscaledTimeAsDouble => ut;
    public static float unscaledDeltaTime => udt;
    public static float fixedDeltaTime { get; set; } = 0.02f;
    public static float timeScale { get; set; } = 1f;
    public static float timeSinceLevelLoad => (float)(t - levelStart);
    public static int frameCount { get; private set; }
    /// <summary>
    /// The given delta is used as is; Unity caps each frame's delta at Time.maximumDeltaTime.
    /// </summary>
    internal static void Advance(float dt) { udt = dt; ut += dt; dts = dt * timeScale; t += dts; frameCount++; }
}

public class YieldInstruction { }
public sealed class Coroutine : YieldInstruction
{
    internal MonoBehaviour owner;
    internal IEnumerator root;
    internal readonly Stack<IEnumerator> stack = new();
    internal object wait;
    internal double until;
    internal int frame;
    internal bool done;
}
public sealed class WaitForSeconds : YieldInstruction { internal float m_Seconds; public WaitForSeconds(float seconds) { m_Seconds = seconds; } }
public sealed class WaitForEndOfFrame : YieldInstruction { }
public sealed class WaitForFixedUpdate : YieldInstruction { }
// Stand-in loads are synchronous, so every operation is done when returned.
public class AsyncOperation : YieldInstruction
{
    public bool isDone => true;
}

public enum LogType { Error, Warning, Log, Exception }
public static class Debug
{
    /// <summary>
    /// Log, LogWarning and LogError pass an empty stack trace to logMessageReceived; Unity by
    /// default passes the captured script stack.
    /// </summary>
    static void Write(LogType type, object message, string stack = "")
    {
        string text = message?.ToString() ?? "Null";
        string line = type == LogType.Log ? text : $"[{type}] {text}";
        Console.WriteLine(line);
        Application.Raise(text, stack, type);
    }
    public static void Log(object message) => Write(LogType.Log, message);
    public static void LogWarning(object message) => Write(LogType.Warning, message);
    public static void LogError(object message) => Write(LogType.Error, message);
    /// <summary>
    /// The condition here is exception.ToString(), with the full type name and the stack; Unity's
    /// condition is the short type name and message, with the stack passed separately.
    /// </summary>
    public static void LogException(Exception exception) => Write(LogType.Exception, exception, exception.StackTrace ?? "");
}

public static class Application
{
    public delegate void LogCallback(string condition, string stackTrace, LogType type);
    public static event LogCallback logMessageReceived;
    internal static void Raise(string c, string s, LogType t) => logMessageReceived?.Invoke(c, s, t);
}

public static class Resources
{
    public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live().OfType<T>().ToArray();
}

public static class Screen
{
    /// <summary>
    /// Settable here with fixed defaults; Unity's Screen.width and height are read-only and report
    /// the actual window size.
    /// </summary>
    public static int width { get; set; } = 1920;
    public static int height { get; set; } = 1080;
}

// The placeholder bundle is a text file listing asset paths; each listed path loads as a blank asset of the asked type.
// A path may be followed by "field: Type, Type(member)": the blank prefab in that GameObject field gets those
// components, and each named member is set to the asset itself.
public class AssetBundle : Object
{
    static readonly List<AssetBundle> bundles = new();
    string[] paths = Array.Empty<string>();
    readonly Dictionary<string, string> prefabs = new();
    readonly Dictionary<(string, Type), Object> loadedAssets = new();
    AssetBundle() { }
    public static AssetBundle LoadFromFile(string path)
    {
        if (!File.Exists(path)) { Debug.LogError($"Unable to open archive file: {path}"); return null; }
        var b = new AssetBundle { m_Name = Path.GetFileName(path), isAsset = true };
        var lines = File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")).Select(l => l.Split((char[])null, 2, StringSplitOptions.RemoveEmptyEntries)).ToArray();
        b.paths = lines.Select(l => l[0]).ToArray();
        foreach (var l in lines.Where(l => l.Length == 2)) b.prefabs[l[0]] = l[1];
        bundles.Add(b);
        return b;
    }
    string Match(string name)
    {
        const StringComparison ic = StringComparison.OrdinalIgnoreCase;
        return name == null ? null : paths.FirstOrDefault(p => string.Equals(p, name, ic) || string.Equals(Path.GetFileName(p), name, ic) || string.Equals(Path.GetFileNameWithoutExtension(p), name, ic));
    }
    public T LoadAsset<T>(string name) where T : Object => LoadAsset(name, typeof(T)) as T;
    public Object LoadAsset(string name, Type type)
    {
        var path = Match(name);
        if (path == null || destroyed) return null;
        var key = (path.ToLowerInvariant(), type);
        if (loadedAssets.TryGetValue(key, out var have) && Alive(have)) return have;
        var o = Blank(type, Path.GetFileNameWithoutExtension(path), Path.GetExtension(path).ToLowerInvariant());
        if (o != null && prefabs.TryGetValue(path, out var spec)) Prefab(o, spec);
        if (o != null) loadedAssets[key] = o;
        return o;
    }
    static void Prefab(Object asset, string spec)
    {
        var parts = spec.Split(':', 2);
        var prefab = (GameObject)asset.GetType().GetField(parts[0]).GetValue(asset);
        foreach (var part in parts[1].Split(',', StringSplitOptions.TrimEntries))
        {
            var name = part.Split('(', ')');
            var type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name[0])).First(t => t != null);
            var c = prefab.AddComponent(type);
            if (name.Length > 1) type.GetField(name[1]).SetValue(c, asset);
        }
    }
    internal static GameObject BlankPrefab(string name) => new(name, null, true);
    static Object Blank(Type type, string name, string ext)
    {
        if (type == typeof(Object)) type = ext == ".prefab" ? typeof(GameObject) : ext is ".mp3" or ".wav" or ".ogg" ? typeof(AudioClip) : ext == ".mat" ? typeof(Material) : ext is ".png" or ".jpg" or ".tga" ? typeof(Texture2D) : null;
        if (type == null || type.IsAbstract) return null;
        if (type == typeof(GameObject)) return BlankPrefab(name);
        if (typeof(Component).IsAssignableFrom(type)) return BlankPrefab(name).AddComponent(type);
        Object o;
        if (typeof(ScriptableObject).IsAssignableFrom(type))
        {
            o = ScriptableObject.CreateInstance(type);
            // A blank ScriptableObject's GameObject fields hold blank prefabs.
            for (var t = type; t != typeof(ScriptableObject); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (f.FieldType == typeof(GameObject) && f.GetValue(o) == null) f.SetValue(o, BlankPrefab(name));
        }
        else if (type == typeof(AudioClip)) o = AudioClip.Create(name, 44100, 1, 44100, false);
        else o = (Object)Activator.CreateInstance(type, true);
        o.m_Name = name; o.isAsset = true;
        return o;
    }
}
