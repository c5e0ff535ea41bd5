// Stand-in for Unity's Mesh, MeshFilter, Renderer and MeshRenderer (mesh data is real; nothing is drawn): see README.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Mesh keeps vertex, normal and uv arrays plus one index array per submesh, hands out and
    /// takes copies of them, and caches the joined triangle list until the triangles or the submesh
    /// count change; MeshFilter and Renderer swap in their own copies of a shared mesh or material
    /// on first read.
    /// </summary>
    public sealed class Mesh : Object
    {
        internal Vector3[] vertexData = new Vector3[0];
        Vector3[] normalData = new Vector3[0];
        Vector2[] uvData = new Vector2[0];
        List<int[]> subMeshes = new List<int[]>();
        int[] allTriangles;

        public Mesh() { }

        Mesh(Mesh m)
        {
            vertexData = m.vertexData;
            normalData = m.normalData;
            uvData = m.uvData;
            subMeshes = new List<int[]>(m.subMeshes);
            bounds = m.bounds;
        }

        public Bounds bounds { get; set; }

        // Array properties hand out and take copies, as in Unity.
        public Vector3[] vertices { get { return (Vector3[])vertexData.Clone(); } set { vertexData = (Vector3[])value.Clone(); } }
        public Vector3[] normals { get { return (Vector3[])normalData.Clone(); } set { normalData = (Vector3[])value.Clone(); } }
        public Vector2[] uv { get { return (Vector2[])uvData.Clone(); } set { uvData = (Vector2[])value.Clone(); } }

        // All submeshes in order; setting makes a single submesh.
        public int[] triangles
        {
            get { return (int[])AllTriangles().Clone(); }
            set
            {
                subMeshes = new List<int[]> { (int[])value.Clone() };
                TrianglesChanged();
            }
        }

        public int subMeshCount
        {
            get { return subMeshes.Count; }
            set
            {
                if (value < subMeshes.Count) subMeshes.RemoveRange(value, subMeshes.Count - value);
                while (subMeshes.Count < value) subMeshes.Add(new int[0]);
                allTriangles = null;
            }
        }

        public void SetTriangles(int[] triangles, int submesh)
        {
            subMeshes[submesh] = (int[])triangles.Clone();
            TrianglesChanged();
        }

        public int[] GetTriangles(int submesh) { return (int[])subMeshes[submesh].Clone(); }

        internal int[] AllTriangles() { return allTriangles ?? (allTriangles = subMeshes.SelectMany(s => s).ToArray()); }

        // Assigning triangles recalculates the bounds, as in Unity.
        void TrianglesChanged()
        {
            allTriangles = null;
            RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            var b = new Bounds(vertexData.Length > 0 ? vertexData[0] : Vector3.zero, Vector3.zero);
            foreach (Vector3 v in vertexData) b.Encapsulate(v);
            bounds = b;
        }

        // Each vertex gets the normalised sum of the face normals of the triangles using it.
        public void RecalculateNormals()
        {
            var n = new Vector3[vertexData.Length];
            int[] t = AllTriangles();
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                Vector3 a = vertexData[t[i]];
                Vector3 face = Vector3.Cross(vertexData[t[i + 1]] - a, vertexData[t[i + 2]] - a).normalized;
                for (int k = 0; k < 3; k++) n[t[i + k]] += face;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            normalData = n;
        }

        /// <summary>
        /// Does nothing here, unlike Unity, which computes tangents from the mesh's normals and
        /// uvs.
        /// </summary>
        public void RecalculateTangents() { }

        // Unit cube or sphere (radius 0.5) around the origin, faces turned outward.
        internal static Mesh Primitive(PrimitiveType type)
        {
            var v = new List<Vector3>();
            var t = new List<int>();
            if (type == PrimitiveType.Sphere)
            {
                // An 8 by 12 grid, coarser than Unity's built-in sphere.
                const int stacks = 8, slices = 12;
                for (int i = 0; i <= stacks; i++)
                {
                    for (int j = 0; j <= slices; j++)
                    {
                        double th = Math.PI * i / stacks, ph = 2 * Math.PI * j / slices;
                        v.Add(new Vector3((float)(Math.Sin(th) * Math.Cos(ph)), (float)Math.Cos(th), (float)(Math.Sin(th) * Math.Sin(ph))) * 0.5f);
                        if (i < stacks && j < slices) Quad(t, i * (slices + 1) + j, (i + 1) * (slices + 1) + j, (i + 1) * (slices + 1) + j + 1, i * (slices + 1) + j + 1);
                    }
                }
            }
            else
            {
                // Every type but Sphere gets this cube here, unlike Unity, which builds capsule,
                // cylinder, plane and quad shapes.
                for (int axis = 0; axis < 3; axis++)
                {
                    for (int side = -1; side <= 1; side += 2)
                    {
                        for (int k = 0; k < 4; k++)
                        {
                            Vector3 p = Vector3.zero;
                            p[axis] = side * 0.5f;
                            p[(axis + 1) % 3] = k == 1 || k == 2 ? 0.5f : -0.5f;
                            p[(axis + 2) % 3] = k >= 2 ? 0.5f : -0.5f;
                            v.Add(p);
                        }
                        Quad(t, v.Count - 4, v.Count - 3, v.Count - 2, v.Count - 1);
                    }
                }
            }
            for (int i = 0; i < t.Count; i += 3)
            {
                if (Vector3.Dot(Vector3.Cross(v[t[i + 1]] - v[t[i]], v[t[i + 2]] - v[t[i]]), v[t[i]] + v[t[i + 1]] + v[t[i + 2]]) < 0f)
                {
                    int s = t[i + 1];
                    t[i + 1] = t[i + 2];
                    t[i + 2] = s;
                }
            }
            // No uvs are set here, so primitives have an empty uv array, unlike Unity's built-in
            // primitives.
            var m = new Mesh { name = type.ToString(), vertexData = v.ToArray() };
            m.triangles = t.ToArray();
            m.RecalculateNormals();
            return m;
        }

        static void Quad(List<int> t, int a, int b, int c, int d) { t.AddRange(new[] { a, b, c, a, c, d }); }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
        [NonSerialized] Mesh owned;

        // The filter's own copy of the shared mesh, made on first use, as in Unity.
        public Mesh mesh
        {
            get
            {
                if (owned == null || sharedMesh != owned)
                {
                    owned = sharedMesh == null ? new Mesh() : Instantiate(sharedMesh);
                    if (sharedMesh != null) owned.name = sharedMesh.name + " Instance";
                    sharedMesh = owned;
                }
                return owned;
            }
            set { sharedMesh = owned = value; }
        }
    }

    public class Renderer : Component
    {
        Material[] materialList = new Material[0];
        [NonSerialized] List<Material> instances = new List<Material>();

        public Material sharedMaterial
        {
            get { return materialList.Length > 0 ? materialList[0] : null; }
            set { materialList = new[] { value }; }
        }

        public Material[] sharedMaterials { get { return (Material[])materialList.Clone(); } set { materialList = (Material[])value.Clone(); } }

        // Reading material(s) gives this renderer its own copies, as in Unity.
        public Material material { get { return materialList.Length > 0 ? Instance(0) : null; } set { sharedMaterial = value; } }

        public Material[] materials
        {
            get
            {
                for (int i = 0; i < materialList.Length; i++) Instance(i);
                return sharedMaterials;
            }
            set { sharedMaterials = value; }
        }

        Material Instance(int i)
        {
            Material m = materialList[i];
            if (m == null || instances.Contains(m)) return m;
            materialList[i] = Instantiate(m);
            materialList[i].name = m.name + " (Instance)";
            instances.Add(materialList[i]);
            return materialList[i];
        }

        // World axis-aligned box around the mesh (a point at the position for other renderers).
        public Bounds bounds
        {
            get
            {
                MeshFilter f = this is MeshRenderer ? GetComponent<MeshFilter>() : null;
                if (f == null || f.sharedMesh == null) return new Bounds(transform.position, Vector3.zero);
                Bounds local = f.sharedMesh.bounds, b = new Bounds(transform.TransformPoint(local.min), Vector3.zero);
                for (int i = 1; i < 8; i++)
                {
                    b.Encapsulate(transform.TransformPoint(new Vector3((i & 1) == 0 ? local.min.x : local.max.x, (i & 2) == 0 ? local.min.y : local.max.y, (i & 4) == 0 ? local.min.z : local.max.z)));
                }
                return b;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }
}
