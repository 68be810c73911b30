// Stand-in for the Unity engine (UnityEngine): Transform hierarchy and world/local pose.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine;

public class Transform : Component, IEnumerable
{
    internal Vector3 lp, ls = Vector3.one;
    internal Quaternion lr = Quaternion.identity;
    internal Transform parentT;
    internal readonly List<Transform> children = new();
    internal Transform() { }

    public Vector3 localPosition { get => lp; set => lp = value; }
    public Quaternion localRotation { get => lr; set => lr = value; }
    public Vector3 localScale { get => ls; set => ls = value; }
    public Vector3 localEulerAngles { get => lr.eulerAngles; set => lr = Quaternion.Euler(value); }
    public Vector3 position { get => parentT is null ? lp : parentT.TransformPoint(lp); set => lp = parentT is null ? value : parentT.InverseTransformPoint(value); }
    public Quaternion rotation { get => parentT is null ? lr : parentT.rotation * lr; set => lr = parentT is null ? value : Quaternion.Inverse(parentT.rotation) * value; }
    public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
    public Vector3 lossyScale => parentT is null ? ls : Vector3.Scale(parentT.lossyScale, ls);
    public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
    public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
    public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
    public Matrix4x4 localToWorldMatrix => parentT is null ? Matrix4x4.TRS(lp, lr, ls) : parentT.localToWorldMatrix * Matrix4x4.TRS(lp, lr, ls);

    public Vector3 TransformPoint(Vector3 p) { p = lp + lr * Vector3.Scale(ls, p); return parentT is null ? p : parentT.TransformPoint(p); }
    public Vector3 InverseTransformPoint(Vector3 p)
    {
        if (parentT is not null) p = parentT.InverseTransformPoint(p);
        return Div(Quaternion.Inverse(lr) * (p - lp), ls);
    }
    static Vector3 Div(Vector3 v, Vector3 s) => new(s.x == 0 ? 0 : v.x / s.x, s.y == 0 ? 0 : v.y / s.y, s.z == 0 ? 0 : v.z / s.z);

    public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }

    public Transform parent { get => parentT; set => SetParent(value, true); }
    public void SetParent(Transform p) => SetParent(p, true);
    public void SetParent(Transform p, bool worldPositionStays)
    {
        if (ReferenceEquals(p, parentT)) return;
        if (p is not null && p.IsChildOf(this)) { Debug.LogError("Cannot parent a transform to itself or its child."); return; }
        Vector3 wp = position, ws = lossyScale; Quaternion wr = rotation;
        var g = m_GameObject; var oldScene = g.RootScene;
        if (parentT is not null) parentT.children.Remove(this); else oldScene?.roots.Remove(g);
        parentT = p;
        if (p is not null) p.children.Add(this);
        else { g.sceneData = oldScene; oldScene?.roots.Add(g); }
        if (worldPositionStays) { position = wp; rotation = wr; ls = p is null ? ws : Div(ws, p.lossyScale); }
        Engine.Refresh(g);
    }
    public Transform root { get { var t = this; while (t.parentT is not null) t = t.parentT; return t; } }
    public int childCount => children.Count;
    public Transform GetChild(int index) => children[index];
    public bool IsChildOf(Transform parent) { for (var t = this; t is not null; t = t.parentT) if (ReferenceEquals(t, parent)) return true; return false; }
    // Path search among children (inactive ones too), e.g. "a/b".
    public Transform Find(string n)
    {
        var t = this;
        foreach (var part in n.Split('/'))
        {
            if (part.Length == 0) continue;
            Transform next = null;
            foreach (var c in t.children) if (c.m_GameObject.m_Name == part) { next = c; break; }
            if (next is null) return null;
            t = next;
        }
        return t;
    }
    public IEnumerator GetEnumerator() { for (int i = 0; i < children.Count; i++) yield return children[i]; }
}

public sealed class RectTransform : Transform
{
    /// <summary>
    /// These values are only stored: nothing computes a rect from the anchors, pivot and size,
    /// unlike Unity's RectTransform.
    /// </summary>
    public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
    public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
    public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
    public Vector2 anchoredPosition { get; set; }
    public Vector2 sizeDelta { get; set; } = new(100, 100);
}
