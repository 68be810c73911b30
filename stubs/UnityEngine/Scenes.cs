// Stand-in for the Unity engine (UnityEngine.SceneManagement): scenes, synchronous loading and unloading.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement;

public enum LoadSceneMode { Single, Additive }

internal sealed class SceneData
{
    internal string name;
    internal int handle;
    internal bool loaded, gone;
    internal readonly List<GameObject> roots = new();
}

[Serializable]
public struct Scene : IEquatable<Scene>
{
    readonly int m_Handle;
    internal Scene(int handle) { m_Handle = handle; }
    internal SceneData Data => SceneManager.Get(m_Handle);
    public int handle => m_Handle;
    public string name => Data?.name;
    public bool isLoaded => Data is { loaded: true };
    public bool IsValid() => Data is { gone: false };
    public GameObject[] GetRootGameObjects() => Data?.roots.Where(g => !g.destroyed).ToArray() ?? Array.Empty<GameObject>();
    public bool Equals(Scene o) => m_Handle == o.m_Handle;
    public override bool Equals(object o) => o is Scene s && Equals(s);
    public override int GetHashCode() => m_Handle;
}

public static class SceneManager
{
    static readonly Dictionary<int, SceneData> byHandle = new();
    static readonly List<SceneData> loaded = new();
    static SceneData active, ddol;
    static int nextHandle;
    // Stand-in only: builders for scene content, run by LoadScene after the blank scene is created.
    public static Dictionary<string, Action<Scene>> Content = new();
    public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
    public static event UnityAction<Scene> sceneUnloaded;
    public static event UnityAction<Scene, Scene> activeSceneChanged;

    internal static SceneData Get(int h) => h != 0 && byHandle.TryGetValue(h, out var d) ? d : null;
    static SceneData Make(string name)
    {
        var d = new SceneData { name = name, handle = ++nextHandle, loaded = true };
        byHandle[d.handle] = d;
        return d;
    }
    // There is always an active scene; an untitled one is made when none is loaded.
    internal static SceneData Active
    {
        get
        {
            if (active is { loaded: true }) return active;
            active = loaded.FirstOrDefault();
            if (active == null) { active = Make(""); loaded.Add(active); }
            return active;
        }
    }
    internal static IEnumerable<SceneData> AllLoaded() { foreach (var s in loaded.ToArray()) yield return s; if (ddol != null) yield return ddol; }
    internal static void MoveToDdol(GameObject root) { ddol ??= Make("DontDestroyOnLoad"); Move(root, ddol); }
    static void Move(GameObject g, SceneData to)
    {
        g.RootScene?.roots.Remove(g);
        g.sceneData = to; to.roots.Add(g);
        Engine.Refresh(g);
    }

    public static int sceneCount => loaded.Count;
    public static bool SetActiveScene(Scene scene)
    {
        var d = scene.Data;
        if (d is not { loaded: true } || d == ddol) return false;
        SetActive(d);
        return true;
    }
    static void SetActive(SceneData d)
    {
        var prev = active; active = d;
        if (prev != d) Raise(activeSceneChanged, new Scene(prev?.handle ?? 0), new Scene(d.handle));
    }
    public static Scene GetSceneAt(int index) => new(loaded[index].handle);
    public static Scene GetSceneByName(string name) => new(loaded.FirstOrDefault(s => s.name == name)?.handle ?? 0);
    public static void MoveGameObjectToScene(GameObject go, Scene scene)
    {
        var d = scene.Data;
        if (go == null || d is not { loaded: true }) throw new ArgumentException("Scene or GameObject is not valid.");
        if (go.transform.parentT is not null) { Debug.LogError("Gameobject is not a root in a scene"); return; }
        Move(go, d);
    }

    // Synchronous: makes a blank scene active, runs Content[sceneName], then raises sceneLoaded.
    public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
    {
        // Any name gets a scene, and the scene is complete when this returns. Unity logs an error
        // for a scene that is not in the build, and it finishes loading only in the next frame.
        var d = Make(sceneName); loaded.Add(d);
        SetActive(d);
        if (mode == LoadSceneMode.Single)
        {
            foreach (var s in loaded.ToArray()) if (s != d) Unload(s);
            Time.levelStart = Time.timeAsDouble;
        }
        var scene = new Scene(d.handle);
        if (Content.TryGetValue(sceneName, out var build)) build(scene);
        Unity.Netcode.NetworkManager.SceneLoaded(d);
        Raise(sceneLoaded, scene, mode);
    }
    public static AsyncOperation UnloadSceneAsync(string sceneName) => UnloadSceneAsync(GetSceneByName(sceneName));
    public static AsyncOperation UnloadSceneAsync(Scene scene)
    {
        var d = scene.Data;
        // This also unloads the last loaded scene, after which Active makes an untitled one; Unity
        // refuses to unload the last loaded scene. The unload is also finished before the returned
        // operation exists.
        if (d is not { loaded: true } || d == ddol) return null;
        Unload(d);
        return new AsyncOperation();
    }
    static void Unload(SceneData d)
    {
        d.loaded = false; loaded.Remove(d);
        foreach (var r in d.roots.ToArray()) Engine.DestroyNow(r);
        d.roots.Clear();
        if (active == d) { active = null; var next = Active; Raise(activeSceneChanged, new Scene(d.handle), new Scene(next.handle)); }
        Raise(sceneUnloaded, new Scene(d.handle));
        d.gone = true;
    }

    // Each handler runs on its own so one failing handler does not stop the others.
    static void Raise<A>(UnityAction<A> ev, A a)
    {
        if (ev != null) foreach (UnityAction<A> h in ev.GetInvocationList()) try { h(a); } catch (Exception e) { Debug.LogException(e); }
    }
    static void Raise<A, B>(UnityAction<A, B> ev, A a, B b)
    {
        if (ev != null) foreach (UnityAction<A, B> h in ev.GetInvocationList()) try { h(a, b); } catch (Exception e) { Debug.LogException(e); }
    }
}
