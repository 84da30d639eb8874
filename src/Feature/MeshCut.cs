using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace LetsBuild
{
    /// <summary>
    /// Cuts everything above a level out of a mesh and closes the wound with a flat cap at
    /// that level. Used for stumps: the kept lower part of a trunk is still a shell, and the
    /// open top needs closing.
    ///
    /// The cap takes the mean of the vertices on its own cut ring for position, tangent,
    /// vertex colour and UVs.
    /// </summary>
    internal static class MeshCut
    {
        /// <summary>
        /// The cut is compared with raw vertex y, so it is in the mesh's local space. A vertex
        /// exactly at the cut is kept. Returns null when no vertex is kept.
        /// </summary>
        public static Mesh Below(Mesh source, float cut)
        {
            Builder b = new Builder(source);
            int subMeshes = source.subMeshCount;
            List<int>[] tris = new List<int>[subMeshes];
            List<int> scratch = new List<int>(4);

            for (int sm = 0; sm < subMeshes; sm++)
            {
                List<int> output = new List<int>();
                // Chords are kept per submesh, so each submesh gets its own cap drawn with its own
                // material.
                List<(int, int)> edges = new List<(int, int)>();
                int[] indices = source.GetTriangles(sm);
                // Indices past the last full triangle are ignored.
                for (int i = 0; i + 2 < indices.Length; i += 3)
                {
                    int ia = indices[i], ib = indices[i + 1], ic = indices[i + 2];
                    bool ka = b.Y(ia) <= cut, kb = b.Y(ib) <= cut, kc = b.Y(ic) <= cut;
                    if (ka && kb && kc)
                    {
                        output.Add(b.Keep(ia));
                        output.Add(b.Keep(ib));
                        output.Add(b.Keep(ic));
                        continue;
                    }
                    if (!ka && !kb && !kc)
                    {
                        continue; // entirely above the cut
                    }

                    // Straddling: sutherland-hodgman the triangle at y=cut (winding preserved),
                    // fan-triangulate what is kept, and record the cut chord so the cap can
                    // be built from what actually got cut.
                    scratch.Clear();
                    int chordA = -1, chordB = -1;
                    int[] v = { ia, ib, ic };
                    // Edges are walked in winding order, adding a kept start vertex and then any
                    // crossing point. One kept vertex gives [a, ab, ca], which is 1 triangle. Two
                    // kept give [a, b, bc, ca], which is 2 triangles.
                    for (int e = 0; e < 3; e++)
                    {
                        int from = v[e], to = v[(e + 1) % 3];
                        bool kFrom = b.Y(from) <= cut, kTo = b.Y(to) <= cut;
                        if (kFrom)
                        {
                            scratch.Add(b.Keep(from));
                        }

                        if (kFrom != kTo)
                        {
                            // Cached per unordered edge, so the two triangles sharing an edge
                            // share its cut vertex and the wound stays watertight.
                            int c = b.Cut(from, to, cut);
                            scratch.Add(c);
                            if (chordA < 0)
                            {
                                chordA = c;
                            }
                            else
                            {
                                chordB = c;
                            }
                        }
                    }

                    // The clipped polygon is convex with 3 or 4 corners, so a fan from corner 0
                    // covers it.
                    for (int k = 1; k + 1 < scratch.Count; k++)
                    {
                        output.Add(scratch[0]);
                        output.Add(scratch[k]);
                        output.Add(scratch[k + 1]);
                    }

                    if (chordA >= 0 && chordB >= 0 && chordA != chordB)
                    {
                        edges.Add((chordA, chordB));
                    }
                }

                AddLid(b, output, edges);
                tris[sm] = output;
            }

            if (b.V.Count == 0)
            {
                return null; // nothing below the cut was found
            }

            Mesh mesh = new Mesh { name = source.name + "_stump" };
            // 16-bit indices cannot address more than 65535 vertices.
            if (b.V.Count > 65535)
            {
                mesh.indexFormat = IndexFormat.UInt32;
            }

            mesh.SetVertices(b.V);
            // N is always filled with defaults, but it is only uploaded when the source had
            // normals. Otherwise RecalculateNormals below also replaces the cap's up normals.
            if (b.HasN)
            {
                mesh.SetNormals(b.N);
            }

            if (b.HasT)
            {
                mesh.SetTangents(b.T);
            }

            if (b.HasC)
            {
                mesh.SetColors(b.C);
            }

            if (b.HasUV)
            {
                mesh.SetUVs(0, b.UV);
            }

            if (b.HasUV2)
            {
                mesh.SetUVs(1, b.UV2);
            }

            // The submesh count must be set before SetTriangles can address each submesh.
            mesh.subMeshCount = subMeshes;
            for (int sm = 0; sm < subMeshes; sm++)
            {
                mesh.SetTriangles(tris[sm], sm);
            }

            if (!b.HasN)
            {
                mesh.RecalculateNormals();
            }

            mesh.RecalculateBounds();

            return mesh;
        }

        /// <summary>
        /// The cap over the wound: a fan from the mean of each cut ring to each of its chords,
        /// emitted in both windings so it shows from either side. Lid vertices are fresh copies
        /// with an upward normal.
        /// </summary>
        private static void AddLid(Builder b, List<int> output, List<(int, int)> edges)
        {
            if (edges.Count == 0)
            {
                return;
            }

            // Chords that meet (by position, so a seam does not part them) are one loop; each
            // separate loop, such as a trunk and a branch, is capped over its own centre.
            Dictionary<Vector3, Vector3> joined = new Dictionary<Vector3, Vector3>();
            // Follows links from a position to its loop's root. Links are only ever written from
            // one root to another, or from a root to itself, so the walk always ends.
            Vector3 Loop(Vector3 v)
            {
                while (joined.TryGetValue(v, out Vector3 to) && !to.Equals(v))
                {
                    v = to;
                }
                return v;
            }

            foreach ((int a, int c) in edges)
            {
                joined[Loop(b.V[a])] = Loop(b.V[c]);
            }

            foreach (IGrouping<Vector3, (int, int)> loop in edges.GroupBy(e => Loop(b.V[e.Item1])))
            {
                HashSet<int> ring = new HashSet<int>();
                foreach ((int a, int c) in loop)
                {
                    ring.Add(a);
                    ring.Add(c);
                }

                Vector3 p = Vector3.zero;
                Vector4 t = Vector4.zero;
                Color col = Color.clear;
                Vector2 uv = Vector2.zero;
                Vector2 uv2 = Vector2.zero;
                // T, C, UV and UV2 are filled for every vertex, so indexing them here is always in
                // range. A ring of 4 gives k = 0.25.
                foreach (int i in ring)
                {
                    p += b.V[i];
                    t += b.T[i];
                    col += b.C[i];
                    uv += b.UV[i];
                    uv2 += b.UV2[i];
                }

                float k = 1f / ring.Count;
                int centre = b.Add(p * k, Vector3.up, t * k, col * k, uv * k, uv2 * k);

                foreach ((int a, int c) in loop)
                {
                    // Lid copies are made for every chord and never cached, so a ring of n chords
                    // adds 2n + 1 vertices. The cap gets a hard edge against the bark.
                    int la = b.Lid(a), lc = b.Lid(c);
                    output.Add(centre);
                    output.Add(la);
                    output.Add(lc);
                    output.Add(centre);
                    output.Add(lc);
                    output.Add(la);
                }
            }
        }

        /// <summary>
        /// A growable copy of a mesh's vertex streams. Cut edges create vertices, and they are
        /// interpolated per channel (normal lerped then normalised).
        /// </summary>
        private sealed class Builder
        {
            private readonly Vector3[] _v;
            private readonly Vector3[] _n;
            private readonly Vector4[] _t;
            private readonly Color[] _c;
            private readonly Vector2[] _uv;
            private readonly Vector2[] _uv2;

            /// <summary>
            /// Unity gives an empty array for an absent channel, so a length match means the source
            /// has that channel.
            /// </summary>
            public bool HasN => _n.Length == _v.Length;
            public bool HasT => _t.Length == _v.Length;
            public bool HasC => _c.Length == _v.Length;
            public bool HasUV => _uv.Length == _v.Length;
            public bool HasUV2 => _uv2.Length == _v.Length;

            /// <summary>
            /// All six lists grow together, so an index from Add is valid in every channel.
            /// </summary>
            public readonly List<Vector3> V = new List<Vector3>();
            public readonly List<Vector3> N = new List<Vector3>();
            public readonly List<Vector4> T = new List<Vector4>();
            public readonly List<Color> C = new List<Color>();
            public readonly List<Vector2> UV = new List<Vector2>();
            public readonly List<Vector2> UV2 = new List<Vector2>();
            private readonly Dictionary<int, int> _kept = new Dictionary<int, int>();
            private readonly Dictionary<long, int> _cuts = new Dictionary<long, int>();

            public Builder(Mesh mesh)
            {
                _v = mesh.vertices;
                _n = mesh.normals;
                _t = mesh.tangents;
                _c = mesh.colors;
                _uv = mesh.uv;
                _uv2 = mesh.uv2;
            }

            public float Y(int i) => _v[i].y;

            public int Keep(int i)
            {
                if (!_kept.TryGetValue(i, out int n))
                {
                    n = Add(_v[i], HasN ? _n[i] : Vector3.up, HasT ? _t[i] : Vector4.zero,
                        HasC ? _c[i] : Color.white, HasUV ? _uv[i] : Vector2.zero,
                        HasUV2 ? _uv2[i] : Vector2.zero);
                    _kept[i] = n;
                }
                return n;
            }

            public int Cut(int a, int b, float cut)
            {
                // The lower index goes in the high 32 bits, so (7,3) and (3,7) give the same key.
                long key = a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
                if (!_cuts.TryGetValue(key, out int n))
                {
                    // One end is at or below the cut and the other above it, so the two y values
                    // differ and f lies in 0..1. For y values 0 and 2 with a cut at 0.5, f is
                    // 0.25.
                    float f = Mathf.InverseLerp(_v[a].y, _v[b].y, cut);
                    n = Add(Vector3.Lerp(_v[a], _v[b], f),
                        HasN ? Vector3.Lerp(_n[a], _n[b], f).normalized : Vector3.up,
                        HasT ? Vector4.Lerp(_t[a], _t[b], f) : Vector4.zero,
                        HasC ? Color.Lerp(_c[a], _c[b], f) : Color.white,
                        HasUV ? Vector2.Lerp(_uv[a], _uv[b], f) : Vector2.zero,
                        HasUV2 ? Vector2.Lerp(_uv2[a], _uv2[b], f) : Vector2.zero);
                    _cuts[key] = n;
                }
                return n;
            }

            public int Add(Vector3 v, Vector3 n, Vector4 t, Color c, Vector2 uv, Vector2 uv2)
            {
                V.Add(v);
                N.Add(n);
                T.Add(t);
                C.Add(c);
                UV.Add(uv);
                UV2.Add(uv2);
                return V.Count - 1;
            }

            /// <summary>
            /// i is an output index into V, not a source index, and the copy takes an upward
            /// normal.
            /// </summary>
            public int Lid(int i) => Add(V[i], Vector3.up, T[i], C[i], UV[i], UV2[i]);
        }
    }
}
