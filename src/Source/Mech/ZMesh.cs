// Mesh data of the converted game files (world and mech models), the polygon triangulator and the model mesh cache.
using System.Collections.Generic;
using System.Linq;
using SimpleJSON;
using UnityEngine;

public class ZVertex
{
    public float x, y, z;
    public int myIndex;
    public int zipperOriginalIndex;

    /// <summary>
    /// Each get builds a new Vector3, so changing a component of the result leaves the vertex
    /// unchanged; assign the whole property instead.
    /// </summary>
    public Vector3 vertex
    {
        get { return new Vector3(x, y, z); }
        set { x = value.x; y = value.y; z = value.z; }
    }
}

public class ZNormal
{
    public float x, y, z;

    public Vector3 normal
    {
        get { return new Vector3(x, y, z); }
        set { x = value.x; y = value.y; z = value.z; }
    }
}

public class Zuv
{
    public float u, v;
    public int vIndex;

    public Vector2 uv
    {
        get { return new Vector2(u, v); }
        set { u = value.x; v = value.y; }
    }
}

public class ZPolygon
{
    public int[] vertex_indices;
    public Zuv[] uv_coords;
    public ZNormal[] normal_indices;
    public int texture_index;
    public int texture_info;
}

public class ZMesh
{
    public int realIndex;
    public ZVertex[] vertices;
    public ZNormal[] normals;
    public ZPolygon[] polygons;
    public Mesh finalMesh;
    public GameObject meshGameObject;
    public LinkedList<int> subMeshMaterialIndices;
}

/// <summary>
/// Ear clipping of one planar polygon, projected on the plane its normal is closest to.
/// Triangles wind against the polygon's own order (the caller reverses them).
/// </summary>
public class Triangulator
{
    Vector2[] points;

    public Triangulator(ZVertex[] polygon)
    {
        // Summing the cross products of consecutive vertices gives a vector along the polygon's
        // normal.
        Vector3 n = Vector3.zero;
        for (int i = 0; i < polygon.Length; i++)
        {
            n += Vector3.Cross(polygon[i].vertex, polygon[(i + 1) % polygon.Length].vertex);
        }
        n = new Vector3(Mathf.Abs(n.x), Mathf.Abs(n.y), Mathf.Abs(n.z));
        // The axis where the normal is largest is dropped. A polygon lying flat in XZ therefore
        // keeps (x, z).
        points = polygon.Select(p => n.x > n.y && n.x > n.z ? new Vector2(p.y, p.z) : n.y > n.z ? new Vector2(p.x, p.z) : new Vector2(p.x, p.y)).ToArray();
    }

    public int[] Triangulate()
    {
        List<int> left = Enumerable.Range(0, points.Length).ToList();
        List<int> triangles = new List<int>();
        // Twice the signed area of the projected polygon; its sign gives the winding, which IsEar
        // uses to tell convex corners from reflex ones.
        float area = 0;
        for (int i = 0; i < points.Length; i++)
        {
            area += Cross(points[i], points[(i + 1) % points.Length]);
        }
        int at = 0, misses = 0;
        // misses counts failures since the last ear. A full pass with no ear ends the loop and
        // returns the triangles found so far. Fewer than three points give no triangles.
        while (left.Count > 2 && misses < left.Count)
        {
            int a = left[at % left.Count], b = left[(at + 1) % left.Count], c = left[(at + 2) % left.Count];
            if (IsEar(a, b, c, left, Mathf.Sign(area)))
            {
                // Each ear is added as c, b, a, which is against the polygon's order.
                triangles.Add(c);
                triangles.Add(b);
                triangles.Add(a);
                // Dropping the middle vertex without advancing at makes the next try start at the
                // same position in the shortened list.
                left.Remove(b);
                misses = 0;
            }
            else
            {
                at++;
                misses++;
            }
        }
        return triangles.ToArray();
    }

    bool IsEar(int a, int b, int c, List<int> left, float sign)
    {
        // A reflex or collinear corner at b is never an ear.
        if (sign * Cross(points[b] - points[a], points[c] - points[a]) <= 0) return false;
        foreach (int p in left)
        {
            // Any other remaining point inside the triangle, or on one of its edges, blocks the
            // ear.
            if (p != a && p != b && p != c
                && sign * Cross(points[b] - points[a], points[p] - points[a]) >= 0
                && sign * Cross(points[c] - points[b], points[p] - points[b]) >= 0
                && sign * Cross(points[a] - points[c], points[p] - points[c]) >= 0) return false;
        }
        return true;
    }

    static float Cross(Vector2 a, Vector2 b)
    {
        return a.x * b.y - a.y * b.x;
    }
}

/// <summary>
/// Model JSON cache (registry: <see cref="Main.jsonMeshes"/>): a model is parsed once and its meshes baked once.
/// </summary>
public class JsonZmesh
{
    public string id;
    public JSONNode json;
    public ZMesh[] meshes;

    public static JSONNode FromID(string id)
    {
        // A linear search by id that returns null when the id was never registered.
        JsonZmesh found = Main.jsonMeshes.FirstOrDefault(j => j.id == id);
        return found != null ? found.json : null;
    }

    public static void Register(JSONNode json, string id)
    {
        // Duplicate ids are not checked, so FromID returns the entry registered first.
        Main.jsonMeshes.AddLast(new JsonZmesh() { id = id, json = json });
    }

    public static ZMesh[] Meshes(JSONNode modelJson)
    {
        // Entries are matched by reference. Only the exact registered JSONNode gets its meshes
        // cached; any other node is baked again on every call.
        JsonZmesh found = Main.jsonMeshes.FirstOrDefault(j => ReferenceEquals(j.json, modelJson));
        if (found != null && found.meshes != null) return found.meshes;
        ZMesh[] meshes = Main.RawJsonZMeshes(modelJson["meshes"]).Values.ToArray();
        // Cleanup runs before baking, on the same array that is then returned and cached.
        Main.CleanupRawMeshes(meshes);
        Main.BakeMeshes(meshes);
        if (found != null) found.meshes = meshes;
        return meshes;
    }
}
