// Stand-in for Unity's Mesh (vertex data kept in arrays; normals and bounds recalculated for real), MeshFilter and
// UnityEngine.Rendering.IndexFormat / MeshTopology.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public sealed partial class Mesh : Object
    {
        Vector3[] m_Vertices = new Vector3[0], m_Normals = new Vector3[0];
        Vector4[] m_Tangents = new Vector4[0];
        Vector2[] m_UV = new Vector2[0], m_UV2 = new Vector2[0];
        Color[] m_Colors = new Color[0];
        List<int[]> m_SubMeshes = new List<int[]> { new int[0] };
        Bounds m_Bounds;
        bool m_Readable = true;

        public Mesh() { s_Loose.Add(this); }

        // Instantiate copies member by member; every setter below stores a fresh array, so a copy never shares writes.
        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public bool isReadable => m_Readable;
        public int vertexCount => m_Vertices.Length;
        public int subMeshCount
        {
            get => m_SubMeshes.Count;
            set { m_SubMeshes = new List<int[]>(m_SubMeshes); while (m_SubMeshes.Count < value) m_SubMeshes.Add(new int[0]); if (value >= 0 && m_SubMeshes.Count > value) m_SubMeshes = m_SubMeshes.Take(value).ToList(); }
        }
        public Bounds bounds { get => m_Bounds; set => m_Bounds = value; }
        public Vector3[] vertices
        {
            get => (Vector3[])m_Vertices.Clone();
            set
            {
                Vector3[] v = value ?? new Vector3[0];
                if (indexFormat == IndexFormat.UInt16 && v.Length > 65535)
                { Debug.LogError($"Mesh.vertices is too large. A mesh may not have more than 65535 vertices (has {v.Length})."); return; }
                m_Vertices = (Vector3[])v.Clone();
                RecalculateBounds();
            }
        }
        public Vector3[] normals { get => (Vector3[])m_Normals.Clone(); set => m_Normals = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        public Vector4[] tangents { get => (Vector4[])m_Tangents.Clone(); set => m_Tangents = (Vector4[])(value ?? new Vector4[0]).Clone(); }
        public Vector2[] uv { get => (Vector2[])m_UV.Clone(); set => m_UV = (Vector2[])(value ?? new Vector2[0]).Clone(); }
        public Vector2[] uv2 { get => (Vector2[])m_UV2.Clone(); set => m_UV2 = (Vector2[])(value ?? new Vector2[0]).Clone(); }
        public Color[] colors { get => (Color[])m_Colors.Clone(); set => m_Colors = (Color[])(value ?? new Color[0]).Clone(); }
        public Color32[] colors32 { get => m_Colors.Select(c => (Color32)c).ToArray(); set => m_Colors = (value ?? new Color32[0]).Select(c => (Color)c).ToArray(); }
        public int[] triangles
        {
            get => m_SubMeshes.SelectMany(s => s).ToArray();
            set { m_SubMeshes = new List<int[]> { Checked(value) }; }
        }
        int[] Checked(IEnumerable<int> idx)
        {
            int[] a = (idx ?? new int[0]).ToArray();
            if (a.Any(i => i < 0 || i >= m_Vertices.Length)) throw new ArgumentException("Mesh: some indices are referencing out of bounds vertices.");
            return a;
        }

        public void Clear() => Clear(true);
        /// <summary>
        /// keepVertexLayout is ignored in this stub, since no vertex layout is kept.
        /// </summary>
        public void Clear(bool keepVertexLayout)
        {
            m_Vertices = new Vector3[0]; m_Normals = new Vector3[0]; m_Tangents = new Vector4[0];
            m_UV = new Vector2[0]; m_UV2 = new Vector2[0]; m_Colors = new Color[0];
            m_SubMeshes = new List<int[]> { new int[0] }; m_Bounds = default;
        }
        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices?.ToArray();
        public void SetVertices(Vector3[] inVertices) => vertices = inVertices;
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals?.ToArray();
        public void SetColors(List<Color> inColors) => colors = inColors?.ToArray();
        public void SetColors(List<Color32> inColors) => colors32 = inColors?.ToArray();
        /// <summary>
        /// Only channels 0 and 1 are stored, and any other channel is dropped without notice, while
        /// Unity accepts channels 0 to 7.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs?.ToArray(); else if (channel == 1) uv2 = uvs?.ToArray(); }
        public void SetTriangles(int[] triangles, int submesh) => SetTriangles(triangles, submesh, true);
        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles?.ToArray(), submesh, true);
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds)
        {
            if (submesh < 0) throw new IndexOutOfRangeException("submesh");
            if (submesh >= m_SubMeshes.Count) subMeshCount = submesh + 1;
            m_SubMeshes = new List<int[]>(m_SubMeshes) { [submesh] = Checked(triangles) };
            if (calculateBounds) RecalculateBounds();
        }
        public int[] GetTriangles(int submesh) => (int[])m_SubMeshes[submesh].Clone();
        public int[] GetIndices(int submesh) => GetTriangles(submesh);
        public void GetVertices(List<Vector3> into) { into.Clear(); into.AddRange(m_Vertices); }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { m_Bounds = default; return; }
            Vector3 mn = m_Vertices[0], mx = m_Vertices[0];
            foreach (Vector3 v in m_Vertices)
            {
                mn = new Vector3(Math.Min(mn.x, v.x), Math.Min(mn.y, v.y), Math.Min(mn.z, v.z));
                mx = new Vector3(Math.Max(mx.x, v.x), Math.Max(mx.y, v.y), Math.Max(mx.z, v.z));
            }
            m_Bounds = new Bounds((mn + mx) * 0.5f, mx - mn);
        }
        // Area-weighted face normals summed per vertex, as Unity does (vertices that share a position but not an index stay apart).
        public void RecalculateNormals()
        {
            var n = new Vector3[m_Vertices.Length];
            foreach (int[] tris in m_SubMeshes)
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                    Vector3 f = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]);
                    n[a] += f; n[b] += f; n[c] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_Normals = n;
        }
        /// <summary>
        /// Tangents come out all zero here, whereas Unity computes them from the normals and UVs.
        /// </summary>
        public void RecalculateTangents() { m_Tangents = new Vector4[m_Vertices.Length]; }
        public void MarkDynamic() { }
        /// <summary>
        /// Empty in this stub; Unity's Optimize reorders the mesh data.
        /// </summary>
        public void Optimize() { }
        /// <summary>
        /// Only marks the mesh unreadable, and the getters above still hand out data. Unity no
        /// longer gives the data of a mesh that is not readable.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) m_Readable = false; }
    }

    public partial class MeshFilter : Component
    {
        Mesh m_Mesh;
        [EngineState] bool m_Owned;   // a clone shares the mesh until it reads mesh
        public Mesh sharedMesh { get => m_Mesh; set { m_Mesh = value; m_Owned = false; } }
        // Reading mesh gives this filter its own copy of the shared mesh the first time, as in Unity.
        public Mesh mesh
        {
            get
            {
                if (m_Mesh == null) { m_Mesh = new Mesh(); m_Owned = true; }
                else if (!m_Owned) { string n = m_Mesh.name; m_Mesh = Instantiate(m_Mesh); m_Mesh.name = n + " Instance"; m_Owned = true; }
                return m_Mesh;
            }
            set { m_Mesh = value; m_Owned = true; }
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
}
