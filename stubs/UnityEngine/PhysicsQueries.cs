// Stand-in for the Unity engine (UnityEngine): physics query engine (exact shape distances, sweeps).
using System.Collections.Generic;

namespace UnityEngine
{
    // Sweeps advance a capsule core (a sphere or a ray when a == b) along a unit direction. Against
    // each convex piece (sphere, capsule, box, one triangle) the gap "core distance - radii" is a
    // convex function of the travel, so Newton steps from the start approach the first contact
    // from below and never overshoot; a non-negative slope means parallel or separating motion
    // (no hit). Rays against boxes and triangles use exact slab / Moller-Trumbore tests.
    internal static class Query
    {
        static readonly List<Collider> all = new List<Collider>();
        static readonly List<(Collider c, Shape s)> found = new List<(Collider, Shape)>();
        static readonly List<RaycastHit> hits = new List<RaycastHit>();
        static readonly List<Collider> cols = new List<Collider>();
        static readonly List<int> tris = new List<int>();
        const float Tol = 1e-5f;

        internal static void Register(Collider c) => all.Add(c);

        // In the physics scene: enabled, on an active object of a loaded scene (prefabs excluded).
        internal static bool Live(Collider c) => c != null && c.enabled && c.m_GameObject is { live: true };

        static void Gather(Vector3 o, Vector3 d, float len, Vector3 e, int mask, QueryTriggerInteraction q, Collider only)
        {
            found.Clear();
            bool triggers = q == QueryTriggerInteraction.Collide || q == QueryTriggerInteraction.UseGlobal && Physics.queriesHitTriggers;
            for (int i = all.Count - 1; i >= 0; i--)
            {
                var c = all[i];
                if (c == null) { all[i] = all[all.Count - 1]; all.RemoveAt(all.Count - 1); continue; }
                if (only != null && (object)c != only || !Live(c) || (mask & 1 << c.gameObject.layer) == 0 || c.isTrigger && !triggers) continue;
                if (!c.Shape(out var s)) continue;
                Box(s, out var mn, out var mx);
                if (Slab(mn - e, mx + e, o, d, len)) found.Add((c, s));
            }
        }

        static void Box(in Shape s, out Vector3 mn, out Vector3 mx)
        {
            if (s.k == 0) { Vector3 r = Vector3.one * s.r; mn = Vector3.Min(s.a, s.b) - r; mx = Vector3.Max(s.a, s.b) + r; }
            else if (s.k == 1)
            {
                Vector3 x = Collider.Abs(s.u0) * s.h.x + Collider.Abs(s.u1) * s.h.y + Collider.Abs(s.u2) * s.h.z;
                mn = s.c - x; mx = s.c + x;
            }
            else { mn = s.t.Min; mx = s.t.Max; }
        }

        internal static Bounds BoundsOf(in Shape s)
        {
            Box(s, out var mn, out var mx);
            return new Bounds((mn + mx) * 0.5f, mx - mn);
        }

        // Does the segment o + d * [0, len] meet the box [mn, mx]?
        internal static bool Slab(Vector3 mn, Vector3 mx, Vector3 o, Vector3 d, float len)
        {
            float t0 = 0f, t1 = len;
            return Axis(mn.x, mx.x, o.x, d.x, ref t0, ref t1) && Axis(mn.y, mx.y, o.y, d.y, ref t0, ref t1) && Axis(mn.z, mx.z, o.z, d.z, ref t0, ref t1);
        }

        static bool Axis(float mn, float mx, float o, float d, ref float t0, ref float t1)
        {
            if (d > -1e-12f && d < 1e-12f) return o >= mn && o <= mx;
            float ta = (mn - o) / d, tb = (mx - o) / d;
            if (ta > tb) (ta, tb) = (tb, ta);
            if (ta > t0) t0 = ta;
            if (tb < t1) t1 = tb;
            return t0 <= t1;
        }

        // One hit per collider (its first contact). solid = false drops shapes the start already
        // overlaps (single-hit casts, CharacterController) instead of reporting them at distance 0.
        internal static List<RaycastHit> Cast(Vector3 a, Vector3 b, float r, Vector3 dir, float max, int mask, QueryTriggerInteraction q, Collider only, bool solid = true)
        {
            hits.Clear();
            float dl = dir.magnitude;
            if (dl < 1e-12f || !(max >= 0f)) return hits;
            Vector3 d = dir / dl;
            bool ray = r <= 0f && (b - a).sqrMagnitude == 0f;
            if (!ray && r < 1e-4f) r = 1e-4f;
            Gather((a + b) * 0.5f, d, max, Collider.Abs(b - a) * 0.5f + Vector3.one * r, mask, q, only);
            foreach (var (c, s) in found)
                if (CastOne(s, a, b, r, d, max, ray, out var h, out bool overlap) && (solid || !overlap))
                { h.m_Collider = c; hits.Add(h); }
            return hits;
        }

        static bool CastOne(in Shape s, Vector3 a, Vector3 b, float r, Vector3 d, float max, bool ray, out RaycastHit hit, out bool overlap)
        {
            hit = default; overlap = false;
            float t = -1f; Vector3 p = default, n = default;
            Vector3 o = a; b -= o; a = Vector3.zero;
            if (s.k == 0)
            {
                var piece = new Shape { k = 0, a = s.a - o, b = s.b - o, r = s.r };
                if (ray && s.r <= 0f) return false;
                t = Sweep(piece, a, b, ray ? 0f : r, d, max, out p, out n, out overlap);
                if (ray && overlap) return false;
            }
            else if (s.k == 1)
            {
                var piece = s; piece.c -= o;
                if (ray) t = RayBox(piece, d, max, out p, out n);
                else t = Sweep(piece, a, b, r, d, max, out p, out n, out overlap);
            }
            else
            {
                var tree = s.t;
                float rr = ray ? 0f : r, mt = -1f; int tri = -1;
                Vector3 mp = default, mn = default, bary = default; bool mov = false;
                tree.Cast(o + b * 0.5f, d, max, Collider.Abs(b) * 0.5f + Vector3.one * rr, (i, lim) =>
                {
                    Vector3 fn = tree.n[i];
                    float dn = Vector3.Dot(fn, d);
                    if (dn >= 0f) return -1f;
                    Vector3 v0 = tree.v[3 * i] - o, v1 = tree.v[3 * i + 1] - o, v2 = tree.v[3 * i + 2] - o;
                    // Cheap plane test: wholly behind the face, or its plane out of reach.
                    float da = -Vector3.Dot(v0, fn), db = Vector3.Dot(b - v0, fn);
                    if (Mathf.Max(da, db) < -rr || Mathf.Min(da, db) - rr > -dn * lim) return -1f;
                    float ti; Vector3 pi, ni, bc = default; bool ov = false;
                    if (ray) { ti = RayTri(v0, v1, v2, d, lim, out bc); pi = d * ti; ni = fn; }
                    else ti = Sweep(new Shape { k = 2, a = v0, b = v1, c = v2 }, a, b, r, d, lim, out pi, out ni, out ov);
                    if (ti < 0f || ti >= lim) return -1f;
                    mt = ti; mp = pi; mn = ni; mov = ov; tri = i; bary = bc;
                    return ti;
                });
                t = mt; p = mp; n = mn; overlap = mov; hit.m_Tri = tri; hit.barycentricCoordinate = bary;
            }
            if (t < 0f) return false;
            if (overlap) { hit.point = Vector3.zero; hit.normal = -d; hit.distance = 0f; return true; }
            hit.point = p + o; hit.normal = n; hit.distance = t;
            return true;
        }

        // Newton advance of core a-b (radius r) along d against one convex piece. Returns the travel
        // or -1; overlap reports a start already inside.
        static float Sweep(in Shape s, Vector3 a, Vector3 b, float r, Vector3 d, float max, out Vector3 point, out Vector3 normal, out bool overlap)
        {
            float R = r + s.r, t = 0f;
            point = normal = default; overlap = false;
            for (int i = 0; i < 64; i++)
            {
                Vector3 off = d * t;
                float dist = Core(s, a + off, b + off, out var p, out var q), f = dist - R;
                if (i == 0 && f < -Tol) { overlap = true; return 0f; }
                Vector3 n = dist > 1e-7f ? (p - q) / dist : -d;
                float slope = Vector3.Dot(d, n);
                if (f <= Tol || i == 63 && f < 1e-3f)
                {
                    if (i == 0 && slope > -1e-6f) return -1f;
                    point = q + n * s.r; normal = n;
                    return t;
                }
                if (slope > -1e-6f) return -1f;
                float step = f / -slope;
                t += step;
                if (t > max) return -1f;
                if (step < 1e-7f * (1f + t)) { point = q + n * s.r; normal = n; return t; }
            }
            return -1f;
        }

        // Distance between core segment a-b and the piece's core, with the closest points.
        static float Core(in Shape s, Vector3 a, Vector3 b, out Vector3 p, out Vector3 q)
        {
            if (s.k == 0) return Mathf.Sqrt(SegSeg(a, b, s.a, s.b, out p, out q));
            if (s.k == 1) return SegBox(a, b, s, out p, out q);
            return SegTri(a, b, s.a, s.b, s.c, out p, out q);
        }

        internal static List<Collider> Overlap(Vector3 a, Vector3 b, float r, int mask, QueryTriggerInteraction q, bool any)
        {
            cols.Clear();
            Gather((a + b) * 0.5f, Vector3.zero, 0f, Collider.Abs(b - a) * 0.5f + Vector3.one * r, mask, q, null);
            foreach (var (c, s) in found)
                if (Overlaps(s, a, b, r)) { cols.Add(c); if (any) break; }
            return cols;
        }

        static bool Overlaps(in Shape s, Vector3 a, Vector3 b, float r)
        {
            if (s.k != 3) { float d = Core(s, a, b, out _, out _), R = r + s.r; return d < R || d <= 0f; }
            var tree = s.t;
            tree.Find((a + b) * 0.5f, Vector3.zero, 0f, Collider.Abs(b - a) * 0.5f + Vector3.one * r, tris);
            foreach (int i in tris)
            {
                float d = SegTri(a, b, tree.v[3 * i], tree.v[3 * i + 1], tree.v[3 * i + 2], out _, out _);
                if (d < r || d <= 0f) return true;
            }
            return false;
        }

        // Minimal translation moving A out of B. A: sphere/capsule (or box against sphere/capsule).
        internal static bool Penetration(Shape A, Shape B, out Vector3 dir, out float dist)
        {
            dir = Vector3.zero; dist = 0f;
            if (A.k == 1 && B.k == 0) { bool ok = Penetration(B, A, out dir, out dist); dir = -dir; return ok; }
            if (A.k != 0) return false;
            if (B.k == 0 || B.k == 1)
            {
                float d = Core(B, A.a, A.b, out var p, out var q), R = A.r + B.r;
                if (d >= R) return false;
                if (d > 1e-6f) { dir = (p - q) / d; dist = R - d; return true; }
                if (B.k == 0) { dir = Vector3.Cross(A.b - A.a + B.b - B.a, Vector3.right); if (dir.sqrMagnitude < 1e-8f) dir = Vector3.up; dir.Normalize(); dist = R; return true; }
                // Core inside the box: cheapest push out through a face.
                dist = float.PositiveInfinity;
                for (int i = 0; i < 3; i++)
                {
                    Vector3 u = i == 0 ? B.u0 : i == 1 ? B.u1 : B.u2;
                    float pa = Vector3.Dot(A.a - B.c, u), pb = Vector3.Dot(A.b - B.c, u), h = B.h[i];
                    float up = h - Mathf.Min(pa, pb) + A.r, down = Mathf.Max(pa, pb) + A.r + h;
                    if (up < dist) { dist = up; dir = u; }
                    if (down < dist) { dist = down; dir = -u; }
                }
                return true;
            }
            // Mesh: push out of the deepest triangle, repeated so concave corners resolve too. A core
            // behind a face is pushed out through its front.
            var tree = B.t;
            Transform bt = B.m.transform;
            Quaternion rel = bt.rotation * Quaternion.Inverse(B.q);
            Vector3 a = bt.position + rel * (A.a - B.c), b = bt.position + rel * (A.b - B.c), shift = Vector3.zero;
            for (int pass = 0; pass < 4; pass++)
            {
                Vector3 sa = a + shift, sb = b + shift, best = Vector3.zero;
                float deepest = 0f;
                tree.Find((sa + sb) * 0.5f, Vector3.zero, 0f, Collider.Abs(sb - sa) * 0.5f + Vector3.one * A.r, tris);
                foreach (int i in tris)
                {
                    Vector3 v0 = tree.v[3 * i], fn = tree.n[i];
                    float d = SegTri(sa, sb, v0, tree.v[3 * i + 1], tree.v[3 * i + 2], out var p, out var q);
                    if (d >= A.r) continue;
                    float depth; Vector3 nd;
                    if (d > 1e-6f && Vector3.Dot(p - q, fn) > 0f) { nd = (p - q) / d; depth = A.r - d; }
                    else { nd = fn; depth = A.r - Mathf.Min(0f, Mathf.Min(Vector3.Dot(sa - v0, fn), Vector3.Dot(sb - v0, fn))); }
                    if (depth > deepest) { deepest = depth; best = nd; }
                }
                if (deepest <= 1e-6f) break;
                shift += best * deepest;
            }
            dist = shift.magnitude;
            if (dist <= 1e-6f) return false;
            dir = Quaternion.Inverse(rel) * (shift / dist);
            return true;
        }

        // Point of the shape (at its transform's pose) nearest to p; p itself inside a solid shape.
        internal static Vector3 Closest(in Shape s, Vector3 p)
        {
            if (s.k == 0)
            {
                SegSeg(p, p, s.a, s.b, out _, out var q);
                Vector3 v = p - q;
                return v.magnitude <= s.r ? p : q + v.normalized * s.r;
            }
            if (s.k == 1) return SegBox(p, p, s, out _, out var q) > 0f ? q : p;
            var tree = s.t;
            Vector3 best = p;
            float bd = float.PositiveInfinity;
            bool inside = s.m.convex;
            for (int i = 0; i < tree.count; i++)
            {
                if (tree.n[i].sqrMagnitude == 0f) continue;
                Vector3 v0 = tree.v[3 * i], c = PointTri(p, v0, tree.v[3 * i + 1], tree.v[3 * i + 2]);
                float d = (c - p).sqrMagnitude;
                if (d < bd) { bd = d; best = c; }
                if (Vector3.Dot(p - v0, tree.n[i]) > 0f) inside = false;
            }
            return inside ? p : best;
        }

        // Exact ray against an oriented box (origin relative, ray starts at zero); -1 when missed or
        // starting inside.
        static float RayBox(in Shape s, Vector3 d, float max, out Vector3 point, out Vector3 normal)
        {
            point = normal = default;
            float t0 = float.NegativeInfinity, t1 = float.PositiveInfinity;
            int axis = -1; bool inside = true;
            for (int i = 0; i < 3; i++)
            {
                Vector3 u = i == 0 ? s.u0 : i == 1 ? s.u1 : s.u2;
                float o = -Vector3.Dot(s.c, u), dd = Vector3.Dot(d, u), h = s.h[i];
                if (Mathf.Abs(o) > h) inside = false;
                if (Mathf.Abs(dd) < 1e-12f) { if (Mathf.Abs(o) > h) return -1f; continue; }
                float ta = (-h - o) / dd, tb = (h - o) / dd;
                if (ta > tb) (ta, tb) = (tb, ta);
                if (ta > t0) { t0 = ta; axis = i; normal = dd > 0f ? -u : u; }
                if (tb < t1) t1 = tb;
            }
            if (inside || axis < 0 || t0 > t1 || t0 < 0f || t0 > max) return -1f;
            point = d * t0;
            return t0;
        }

        // Moller-Trumbore from the origin along d; the caller has already culled back faces.
        static float RayTri(Vector3 v0, Vector3 v1, Vector3 v2, Vector3 d, float max, out Vector3 bary)
        {
            bary = default;
            Vector3 e1 = v1 - v0, e2 = v2 - v0, pv = Vector3.Cross(d, e2);
            float det = Vector3.Dot(e1, pv);
            if (Mathf.Abs(det) < 1e-12f) return -1f;
            float inv = 1f / det;
            Vector3 tv = -v0;
            // A small tolerance keeps a ray through an edge shared by two faces from missing both.
            const float e = 1e-5f;
            float u = Vector3.Dot(tv, pv) * inv;
            if (u < -e || u > 1f + e) return -1f;
            Vector3 qv = Vector3.Cross(tv, e1);
            float v = Vector3.Dot(d, qv) * inv;
            if (v < -e || u + v > 1f + e) return -1f;
            float t = Vector3.Dot(e2, qv) * inv;
            if (t < 0f || t > max) return -1f;
            bary = new Vector3(1f - u - v, u, v);
            return t;
        }

        // Squared distance between segments p1-q1 and p2-q2 and their closest points (Ericson 5.1.9).
        static float SegSeg(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out Vector3 c1, out Vector3 c2)
        {
            Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r), s, t;
            if (a <= 1e-12f && e <= 1e-12f) s = t = 0f;
            else if (a <= 1e-12f) { s = 0f; t = Mathf.Clamp01(f / e); }
            else
            {
                float c = Vector3.Dot(d1, r);
                if (e <= 1e-12f) { t = 0f; s = Mathf.Clamp01(-c / a); }
                else
                {
                    float b = Vector3.Dot(d1, d2), den = a * e - b * b;
                    s = den > 1e-9f * a * e ? Mathf.Clamp01((b * f - c * e) / den) : 0f;
                    t = (b * s + f) / e;
                    if (t < 0f) { t = 0f; s = Mathf.Clamp01(-c / a); }
                    else if (t > 1f) { t = 1f; s = Mathf.Clamp01((b - c) / a); }
                }
            }
            c1 = p1 + d1 * s; c2 = p2 + d2 * t;
            return (c1 - c2).sqrMagnitude;
        }

        // Segment against an oriented box: the squared distance from a point of the segment to the
        // box is piecewise quadratic between the parameters where a coordinate crosses a face plane.
        static float SegBox(Vector3 a, Vector3 b, in Shape s, out Vector3 p, out Vector3 q)
        {
            Vector3 ra = a - s.c, rb = b - s.c;
            Vector3 la = new Vector3(Vector3.Dot(ra, s.u0), Vector3.Dot(ra, s.u1), Vector3.Dot(ra, s.u2));
            Vector3 ld = new Vector3(Vector3.Dot(rb, s.u0), Vector3.Dot(rb, s.u1), Vector3.Dot(rb, s.u2)) - la;
            System.Span<float> cut = stackalloc float[8];
            int n = 0;
            cut[n++] = 0f; cut[n++] = 1f;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(ld[i]) < 1e-12f) continue;
                for (int sg = -1; sg <= 1; sg += 2)
                {
                    float t = (sg * s.h[i] - la[i]) / ld[i];
                    if (t > 0f && t < 1f) cut[n++] = t;
                }
            }
            for (int i = 1; i < n; i++) for (int j = i; j > 0 && cut[j] < cut[j - 1]; j--) (cut[j], cut[j - 1]) = (cut[j - 1], cut[j]);
            float bestS = 0f, best = float.PositiveInfinity;
            for (int k = 0; k + 1 < n; k++)
            {
                float t0 = cut[k], t1 = cut[k + 1], mid = (t0 + t1) * 0.5f, A = 0f, B = 0f, C = 0f;
                for (int i = 0; i < 3; i++)
                {
                    float x = la[i] + ld[i] * mid, h = s.h[i];
                    if (x >= -h && x <= h) continue;
                    float k0 = la[i] - (x > h ? h : -h);
                    A += ld[i] * ld[i]; B += 2f * k0 * ld[i]; C += k0 * k0;
                }
                float sm = A > 1e-12f ? Mathf.Clamp(-B / (2f * A), t0, t1) : t0, v = (A * sm + B) * sm + C;
                if (v < best) { best = v; bestS = sm; }
            }
            Vector3 lp = la + ld * bestS;
            Vector3 lq = new Vector3(Mathf.Clamp(lp.x, -s.h.x, s.h.x), Mathf.Clamp(lp.y, -s.h.y, s.h.y), Mathf.Clamp(lp.z, -s.h.z, s.h.z));
            p = a + (b - a) * bestS;
            q = s.c + s.u0 * lq.x + s.u1 * lq.y + s.u2 * lq.z;
            return (lp - lq).magnitude;
        }

        // Closest point on triangle abc to p (Ericson 5.1.5).
        static Vector3 PointTri(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0f && d2 <= 0f) return a;
            Vector3 bp = p - b;
            float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));
            Vector3 cp = p - c;
            float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f) return b + (c - b) * ((d4 - d3) / (d4 - d3 + (d5 - d6)));
            float den = 1f / (va + vb + vc);
            return a + ab * (vb * den) + ac * (vc * den);
        }

        // Segment against triangle: zero where it pierces the triangle, otherwise the nearest of
        // endpoint-to-face and segment-to-edge distances.
        static float SegTri(Vector3 a, Vector3 b, Vector3 v0, Vector3 v1, Vector3 v2, out Vector3 p, out Vector3 q)
        {
            Vector3 nrm = Vector3.Cross(v1 - v0, v2 - v0);
            float da = Vector3.Dot(a - v0, nrm), db = Vector3.Dot(b - v0, nrm);
            if (da * db <= 0f && da != db)
            {
                Vector3 x = a + (b - a) * (da / (da - db));
                if (Vector3.Dot(Vector3.Cross(v1 - v0, x - v0), nrm) >= 0f && Vector3.Dot(Vector3.Cross(v2 - v1, x - v1), nrm) >= 0f
                    && Vector3.Dot(Vector3.Cross(v0 - v2, x - v2), nrm) >= 0f) { p = q = x; return 0f; }
            }
            q = PointTri(a, v0, v1, v2); p = a;
            float best = (a - q).sqrMagnitude, d;
            Vector3 qb = PointTri(b, v0, v1, v2);
            if ((d = (b - qb).sqrMagnitude) < best) { best = d; p = b; q = qb; }
            for (int e = 0; e < 3; e++)
            {
                Vector3 s0 = e == 0 ? v0 : e == 1 ? v1 : v2, s1 = e == 0 ? v1 : e == 1 ? v2 : v0;
                if ((d = SegSeg(a, b, s0, s1, out var c1, out var c2)) < best) { best = d; p = c1; q = c2; }
            }
            return Mathf.Sqrt(best);
        }
    }
}
