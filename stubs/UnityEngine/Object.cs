// Stand-in for the Unity engine (UnityEngine): object model (Object, GameObject, Component, Behaviour, MonoBehaviour, ScriptableObject), Instantiate.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine;

public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

[AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
[AttributeUsage(AttributeTargets.Class)] public class DefaultExecutionOrder : Attribute { public int order { get; } public DefaultExecutionOrder(int order) { this.order = order; } }
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class RequireComponent : Attribute
{
    public Type m_Type0, m_Type1, m_Type2;
    public RequireComponent(Type requiredComponent, Type requiredComponent2 = null, Type requiredComponent3 = null) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; m_Type2 = requiredComponent3; }
}

public class Object
{
    internal static readonly List<Object> all = new();
    static int nextId, deadCount;
    readonly int id = ++nextId;
    internal string m_Name;
    internal bool destroyed, dying, isAsset;
    public Object() { all.Add(this); }

    public string name
    {
        get => this is Component c && c.m_GameObject is not null ? c.m_GameObject.m_Name : m_Name ?? "";
        set { if (this is Component c && c.m_GameObject is not null) c.m_GameObject.m_Name = value; else m_Name = value; }
    }
    public int GetInstanceID() => id;
    public override int GetHashCode() => id;
    public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
    internal static bool Alive(Object o) => o is not null && !o.destroyed;
    internal void MarkDestroyed() { if (!destroyed) { destroyed = true; deadCount++; } }
    // Unity's fake null: a destroyed object equals null and is false.
    public static implicit operator bool(Object o) => Alive(o);
    public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || (!Alive(a) && !Alive(b));
    public static bool operator !=(Object a, Object b) => !(a == b);
    public override string ToString() => Alive(this) ? $"{name} ({GetType().FullName})" : "null";

    // Objects not yet destroyed, in creation order.
    internal static List<Object> Live()
    {
        if (deadCount > 256 && deadCount * 2 > all.Count) { all.RemoveAll(o => o.destroyed); deadCount = 0; }
        return all.Where(o => !o.destroyed).ToList();
    }

    public static void Destroy(Object obj, float t = 0f) => Engine.ScheduleDestroy(obj, t);
    /// <summary>
    /// The allowDestroyingAssets argument is ignored here, so assets are destroyed like scene
    /// objects. Unity refuses to destroy an asset unless that argument is true.
    /// </summary>
    public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false) => Engine.DestroyNow(obj);
    public static void DontDestroyOnLoad(Object target)
    {
        var g = target is Component c ? c.m_GameObject : target as GameObject;
        if (Alive(g)) SceneManager.MoveToDdol(g.transform.root.m_GameObject);
    }

    public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false, null, null);
    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays = false) where T : Object => (T)Cloner.Clone(original, parent, worldPositionStays, null, null);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Clone(original, null, true, position, rotation);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, true, position, rotation);

    // Scene objects only (no prefabs or bundle assets); inactive ones only when asked.
    internal static IEnumerable<Object> Find(Type t, bool inactive) => Live().Where(o => t.IsInstanceOfType(o) && (o is Component c ? c.m_GameObject : o as GameObject) switch
    {
        GameObject g => g.InLoadedScene && (inactive || g.activeInHierarchy),
        _ => o is not Component && !o.isAsset
    });
    public static T FindObjectOfType<T>(bool includeInactive = false) where T : Object => (T)Find(typeof(T), includeInactive).FirstOrDefault();
    public static T[] FindObjectsOfType<T>(bool includeInactive = false) where T : Object => Find(typeof(T), includeInactive).Cast<T>().ToArray();
}

public sealed class GameObject : Object
{
    internal readonly List<Component> comps = new();
    internal SceneData sceneData;
    internal bool live, m_Active = true;

    public GameObject(string name) : this(name, SceneManager.Active, false) { }
    public GameObject(string name, params Type[] components) : this(name) { foreach (var t in components) AddComponent(t); }
    // A null scene makes a detached object: a prefab asset, or a copy being built.
    internal GameObject(string name, SceneData scene, bool asset)
    {
        m_Name = name; sceneData = scene; isAsset = asset;
        comps.Add(new Transform { m_GameObject = this });
        scene?.roots.Add(this);
        live = scene != null && scene.loaded;
    }

    public Transform transform => (Transform)comps[0];
    /// <summary>
    /// Any int is stored here. Unity logs an error for a layer outside 0 to 31 and does not keep
    /// it.
    /// </summary>
    public int layer { get; set; }
    /// <summary>
    /// Any string is accepted here. Unity's setter throws for a tag that is not defined in the
    /// project.
    /// </summary>
    public string tag { get; set; } = "Untagged";
    public bool isStatic { get; set; }
    // Prefab assets are in no scene, so they count as inactive, as in Unity.
    public bool activeInHierarchy => m_Active && (transform.parentT is null ? sceneData is { loaded: true } : transform.parentT.m_GameObject.activeInHierarchy);
    internal SceneData RootScene => transform.root.m_GameObject.sceneData;
    internal bool InLoadedScene => RootScene is { loaded: true };
    public Scene scene => new(RootScene?.handle ?? 0);
    public void SetActive(bool value) { if (m_Active == value || destroyed) return; m_Active = value; Engine.Refresh(this); }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type type)
    {
        if (destroyed || type == null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract) { Debug.LogError($"AddComponent failed for {type}"); return null; }
        if (typeof(RectTransform).IsAssignableFrom(type)) { UseRect(); return transform; }
        if (typeof(Transform).IsAssignableFrom(type)) return null;
        foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
            foreach (var need in new[] { r.m_Type0, r.m_Type1, r.m_Type2 })
                if (need != null && GetComponent(need) is null) AddComponent(need);
        var c = (Component)Activator.CreateInstance(type, true);
        c.m_GameObject = this;
        comps.Add(c);
        Engine.Sync(c);
        return c;
    }
    // Swaps the plain Transform for a RectTransform, keeping pose, parent and children.
    internal void UseRect()
    {
        if (transform is RectTransform) return;
        var old = transform;
        var rt = new RectTransform { m_GameObject = this, lp = old.lp, lr = old.lr, ls = old.ls, parentT = old.parentT };
        rt.children.AddRange(old.children);
        foreach (var ch in rt.children) ch.parentT = rt;
        if (old.parentT is not null) old.parentT.children[old.parentT.children.IndexOf(old)] = rt;
        comps[0] = rt;
        old.MarkDestroyed();
    }

    public T GetComponent<T>() { foreach (var c in comps) if (c is T t) return t; return default; }
    public Component GetComponent(Type type) => comps.FirstOrDefault(type.IsInstanceOfType);
    public T[] GetComponents<T>() => comps.OfType<T>().ToArray();
    internal IEnumerable<Component> Walk(bool inactive)
    {
        if (!inactive && !activeInHierarchy) yield break;
        foreach (var c in comps.ToArray()) yield return c;
        foreach (var ch in transform.children.ToArray()) foreach (var c in ch.m_GameObject.Walk(inactive)) yield return c;
    }
    internal IEnumerable<Component> Up(bool inactive)
    {
        for (var t = transform; t is not null; t = t.parentT)
            if (inactive || t.m_GameObject.activeInHierarchy) foreach (var c in t.m_GameObject.comps.ToArray()) yield return c;
    }
    public T GetComponentInChildren<T>(bool includeInactive = false) => Walk(includeInactive).OfType<T>().FirstOrDefault();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Walk(includeInactive).OfType<T>().ToArray();
    public T GetComponentInParent<T>(bool includeInactive = false) => Up(includeInactive).OfType<T>().FirstOrDefault();
    public T[] GetComponentsInParent<T>(bool includeInactive = false) => Up(includeInactive).OfType<T>().ToArray();

    // Active objects of loaded scenes; "a/b" is a path from a root.
    public static GameObject Find(string name)
    {
        if (name == null) return null;
        string path = name.TrimStart('/'), first = path.Split('/')[0], rest = path.Length > first.Length ? path[(first.Length + 1)..] : null;
        foreach (var s in SceneManager.AllLoaded())
            foreach (var root in s.roots.ToArray())
            {
                if (root.destroyed || !root.m_Active) continue;
                var t = name.Contains('/')
                    ? root.m_Name != first ? null : rest == null ? root.transform : root.transform.Find(rest)
                    : root.Walk(false).OfType<Transform>().FirstOrDefault(x => x.m_GameObject.m_Name == name);
                if (t is not null && t.m_GameObject.activeInHierarchy) return t.m_GameObject;
            }
        return null;
    }

    public static GameObject CreatePrimitive(PrimitiveType type)
    {
        var g = new GameObject(type.ToString());
        var mesh = Mesh.Primitive(type);
        g.AddComponent<MeshFilter>().sharedMesh = mesh;
        g.AddComponent<MeshRenderer>();
        switch (type)
        {
            case PrimitiveType.Cube: g.AddComponent<BoxCollider>().size = Vector3.one; break;
            case PrimitiveType.Sphere: g.AddComponent<SphereCollider>().radius = 0.5f; break;
            case PrimitiveType.Capsule: case PrimitiveType.Cylinder: var c = g.AddComponent<CapsuleCollider>(); c.radius = 0.5f; c.height = 2; break;
            default: g.AddComponent<MeshCollider>().sharedMesh = mesh; break;
        }
        return g;
    }
}

public class Component : Object
{
    internal GameObject m_GameObject;
    internal bool awoken, started, enabledSent, m_Enabled = true;
    internal int order;
    public GameObject gameObject => m_GameObject;
    public Transform transform => m_GameObject?.transform;
    public T GetComponent<T>() => m_GameObject.GetComponent<T>();
    public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
    public T GetComponentInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>(bool includeInactive = false) => m_GameObject.GetComponentInParent<T>(includeInactive);
    public T[] GetComponentsInParent<T>(bool includeInactive = false) => m_GameObject.GetComponentsInParent<T>(includeInactive);
}

public class Behaviour : Component
{
    public bool enabled { get => m_Enabled; set { if (m_Enabled == value) return; m_Enabled = value; Engine.Sync(this); } }
    public bool isActiveAndEnabled => m_Enabled && m_GameObject is not null && m_GameObject.live;
}

public class MonoBehaviour : Behaviour
{
    public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
}

public class ScriptableObject : Object
{
    public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
    public static ScriptableObject CreateInstance(Type type)
    {
        var o = (ScriptableObject)Activator.CreateInstance(type, true);
        Engine.Send(o, "Awake"); Engine.Send(o, "OnEnable");
        return o;
    }
}

// Instantiate: a deep copy of the hierarchy; Object references into the copied hierarchy point at the copies.
static class Cloner
{
    static readonly MethodInfo memberwise = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

    internal static Object Clone(Object original, Transform parent, bool worldSpace, Vector3? pos, Quaternion? rot)
    {
        if (!Object.Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
        if (original is not GameObject && original is not Component) return CopyAsset(original);
        var src = original as GameObject ?? ((Component)original).m_GameObject;
        var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
        var root = Structure(src, map);
        foreach (var kv in map.ToArray())
            if (kv.Key is Component c && c is not Transform || kv.Key is RectTransform) CopyFields(kv.Key, kv.Value, map, kv.Key is Transform ? typeof(Transform) : typeof(Component));
        root.m_Name = src.m_Name + "(Clone)";
        var t = root.transform;
        if (Object.Alive(parent)) { t.parentT = parent; parent.children.Add(t); }
        else { root.sceneData = SceneManager.Active; root.sceneData.roots.Add(root); }
        if (pos.HasValue) { t.position = pos.Value; t.rotation = rot.Value; }
        else if (worldSpace && Object.Alive(parent)) { t.position = src.transform.position; t.rotation = src.transform.rotation; }
        Engine.Refresh(root);
        return map[original];
    }

    static GameObject Structure(GameObject src, Dictionary<Object, Object> map)
    {
        var g = new GameObject(src.m_Name, null, false) { layer = src.layer, tag = src.tag, isStatic = src.isStatic, m_Active = src.m_Active };
        if (src.transform is RectTransform) g.UseRect();
        Transform st = src.transform, t = g.transform;
        t.lp = st.lp; t.lr = st.lr; t.ls = st.ls;
        map[src] = g; map[st] = t;
        foreach (var c in src.comps.Skip(1))
        {
            var nc = (Component)Activator.CreateInstance(c.GetType(), true);
            nc.m_GameObject = g; nc.m_Enabled = c.m_Enabled;
            g.comps.Add(nc); map[c] = nc;
        }
        foreach (var ch in st.children)
        {
            var cg = Structure(ch.m_GameObject, map);
            cg.transform.parentT = t; t.children.Add(cg.transform);
        }
        return g;
    }

    static Object CopyAsset(Object original)
    {
        var copy = (Object)Activator.CreateInstance(original.GetType(), true);
        CopyFields(original, copy, new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance) { [original] = copy }, typeof(Object));
        copy.m_Name = original.m_Name + "(Clone)";
        if (copy is ScriptableObject) { Engine.Send(copy, "Awake"); Engine.Send(copy, "OnEnable"); }
        return copy;
    }

    // Copies the fields declared below 'stop'; [NonSerialized] fields keep the copy's own value.
    static void CopyFields(object src, object dst, Dictionary<Object, Object> map, Type stop, int depth = 0)
    {
        for (var t = src.GetType(); t != null && t != stop && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                if (!f.IsDefined(typeof(NonSerializedAttribute), false) && Copy(f.GetValue(src), map, f.DeclaringType.Assembly == typeof(Object).Assembly, depth, out var v)) f.SetValue(dst, v);
    }

    // Objects are remapped; arrays and lists are copied; [Serializable] classes are deep-copied (and engine dictionaries);
    // anything else (delegates, plain classes) keeps the value the copy's constructor gave it.
    static bool Copy(object v, Dictionary<Object, Object> map, bool engine, int depth, out object r)
    {
        r = v;
        var t = v?.GetType();
        if (v == null || v is string || t.IsValueType) return true;
        if (v is Object o) { r = map.TryGetValue(o, out var m) ? m : o; return true; }
        if (v is Delegate || depth > 8) return false;
        if (v is Array a)
        {
            if (a.Rank != 1) { r = a.Clone(); return true; }
            var na = Array.CreateInstance(t.GetElementType(), a.Length);
            for (int i = 0; i < a.Length; i++) if (Copy(a.GetValue(i), map, engine, depth + 1, out var e)) na.SetValue(e, i);
            r = na; return true;
        }
        if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
        {
            var l = (IList)Activator.CreateInstance(t);
            foreach (var e in (IList)v) l.Add(Copy(e, map, engine, depth + 1, out var x) ? x : null);
            r = l; return true;
        }
        if (engine && v is IDictionary d)
        {
            var nd = (IDictionary)Activator.CreateInstance(t);
            foreach (DictionaryEntry e in d) nd[e.Key] = e.Value;
            r = nd; return true;
        }
        if (!t.IsDefined(typeof(SerializableAttribute), false) || (t.Namespace ?? "").StartsWith("System")) return false;
        r = memberwise.Invoke(v, null);
        CopyFields(v, r, map, typeof(object), depth + 1);
        return true;
    }
}
