using UnityEngine;
using System;

using static AStar;
using System.Collections.Generic;

/// <summary>
/// Builds an AI path net from a mesh hierarchy. Nodes go at distinct vertices and are linked where
/// the straight XZ line crosses no triangle edge or shorter link.
/// </summary>
public class InOut
{
    public struct Edge
    {
        public Vector3 a;
        public Vector3 b;
        /// <summary>
        /// Projects onto the ground plane by dropping height, so (1, 5, 2) becomes (1, 2).
        /// </summary>
        public Vector2 aVec2 { get { _aVec2.x = a.x; _aVec2.y = a.z; return _aVec2; } }
        public Vector2 bVec2 { get { _bVec2.x = b.x; _bVec2.y = b.z; return _bVec2; } }


        public AStar.Connection representedAstarConnection;
        public AStar.Node representedNodeA;
        public AStar.Node representedNodeB;

        private Vector2 _aVec2;
        private Vector2 _bVec2;

        public static Edge FromVec3(Vector3 a, Vector3 b)
        {
            return new Edge() { a = a, b = b };
        }

        /// <summary>
        /// Length is measured in 3D, height included.
        /// </summary>
        public float length { get { return Vector3.Distance(a, b); } }
    }

    /// <summary>
    /// Depth-first, parent before children. Each transform with a MeshFilter is added once.
    /// </summary>
    public static void ReadHierarchy(Transform t, LinkedList<Transform> meshList)
    {
        if (t != null && meshList != null)
        {
            MeshFilter mf = t.gameObject.GetComponent<MeshFilter>();
            if (mf != null)
            {
                if (!meshList.Contains(t))
                {
                    meshList.AddLast(t);
                }
            }

            foreach (Transform x in t)
            {
                ReadHierarchy(x, meshList);
            }
        }
    }

    /// <summary>
    /// Returns null when inout is null or holds no MeshFilter. Otherwise the net is also appended
    /// to the world's aiNets.
    /// </summary>
    public static AStar.Net Compute(Transform inout)
    {
        AStar.Net net = null;

        if (inout != null)
        {
            // Read all submeshes in this mesh from X to Y.
            LinkedList<Transform> meshList = new LinkedList<Transform>();
            ReadHierarchy(inout, meshList);

            // Form every possible edge from every triangle from every submesh.
            LinkedList<Edge> triangleEdges = null;
            LinkedList<Vector3> vectorList = null;
            LinkedList<Vector3> holder = null;

            foreach (Transform t in meshList)
            {
                MeshFilter mf = t.gameObject.GetComponent<MeshFilter>();

                if (mf != null)
                {
                    if (triangleEdges == null) { triangleEdges = new LinkedList<Edge>(); }
                    if (vectorList == null) { vectorList = new LinkedList<Vector3>(); }
                    if (holder == null) { holder = new LinkedList<Vector3>(); }

                    if (mf.sharedMesh.subMeshCount >= 1)
                    {
                        // from sharedmesh.
                        for (int j = 0; j < mf.sharedMesh.triangles.Length; j += 3)
                        {
                            int i1 = mf.sharedMesh.triangles[j];
                            int i2 = mf.sharedMesh.triangles[j + 1];

                            int i3 = mf.sharedMesh.triangles[j + 1];
                            int i4 = mf.sharedMesh.triangles[j + 2];

                            int i5 = mf.sharedMesh.triangles[j + 2];
                            int i6 = mf.sharedMesh.triangles[j];

                            // Its not quaranteed these indices are unique across the mesh or across the other meshes!
                            // It means de have to cut tringle edges that overlap, based upon the float precise positions.
                            triangleEdges.AddLast(Edge.FromVec3(mf.sharedMesh.vertices[i1] + t.gameObject.transform.position, mf.sharedMesh.vertices[i2] + t.gameObject.transform.position));
                            triangleEdges.AddLast(Edge.FromVec3(mf.sharedMesh.vertices[i3] + t.gameObject.transform.position, mf.sharedMesh.vertices[i4] + t.gameObject.transform.position));
                            triangleEdges.AddLast(Edge.FromVec3(mf.sharedMesh.vertices[i5] + t.gameObject.transform.position, mf.sharedMesh.vertices[i6] + t.gameObject.transform.position));
                        }

                        // add every vertex once.
                        for (int i = 0; i < mf.sharedMesh.vertices.Length; i++)
                        {
                            Vector3 v = mf.sharedMesh.vertices[i] + t.gameObject.transform.position;
                            // Contains uses Vector3.Equals, which compares components exactly, so
                            // vertices merge only at identical positions. The scan is linear, so
                            // the total cost grows with the square of the vertex count.
                            if (!vectorList.Contains(v))
                            {
                                vectorList.AddLast(v);
                                holder.AddLast(v);
                            }
                        }
                    }
                    else
                    {
                        //from mesh (no shared sub meshes)
                        for (int s = 0; s < mf.sharedMesh.subMeshCount; s++)
                        {
                            for (int j = 0; j < mf.mesh.GetTriangles(s).Length; j += 3)
                            {
                                int i1 = mf.sharedMesh.triangles[j];
                                int i2 = mf.sharedMesh.triangles[j + 1];

                                int i3 = mf.sharedMesh.triangles[j + 1];
                                int i4 = mf.sharedMesh.triangles[j + 2];

                                int i5 = mf.sharedMesh.triangles[j + 2];
                                int i6 = mf.sharedMesh.triangles[j];

                                // Its not quaranteed these indices are unique across the mesh or across the other meshes!
                                // It means de have to cut tringle edges that overlap, based upon the float precise positions.
                                triangleEdges.AddLast(Edge.FromVec3(mf.sharedMesh.vertices[i1] + t.gameObject.transform.position, mf.sharedMesh.vertices[i2] + t.gameObject.transform.position));
                                triangleEdges.AddLast(Edge.FromVec3(mf.sharedMesh.vertices[i3] + t.gameObject.transform.position, mf.sharedMesh.vertices[i4] + t.gameObject.transform.position));
                                triangleEdges.AddLast(Edge.FromVec3(mf.sharedMesh.vertices[i5] + t.gameObject.transform.position, mf.sharedMesh.vertices[i6] + t.gameObject.transform.position));
                            }

                            // add every vertex once.
                            for (int i = 0; i < mf.sharedMesh.vertices.Length; i++)
                            {
                                Vector3 v = mf.sharedMesh.vertices[i] + t.gameObject.transform.position;
                                if ((!vectorList.Contains(v)) && v != Vector3.zero)
                                {
                                    vectorList.AddLast(v);
                                    holder.AddLast(v);
                                }
                            }

                            break;
                        }
                    }
                }
            }

            // Non-null only if at least one MeshFilter was found.
            if (vectorList != null)
            {
                net = new AStar.Net();
                net.name = "outNet";
                net.netType = Net.NetType.AINet;

                LinkedList<Node> nodes = new LinkedList<Node>();

                // Form a node for every appearing vertex in the mesh.
                // Here we have no waypoint script, so NO metadata is attached and NO position
                // is refined by modders. It is therefore barbaric and not nice to have multiple
                // waypoints at the same position.
                foreach (Vector3 v in vectorList)
                {
                    // The node has no waypoint, so the raw vertex position is all it carries.
                    Node n = new Node(null, v);
                    n.hasCoordinates = true;
                    nodes.AddLast(n);
                }

                ConnectNodes(nodes, triangleEdges, net);
            }

            if (net != null)
            {
                Main.reader.world.aiNets.AddLast(net);
            }
        }

        return net;
    }

    /// <summary>
    /// Empties veclist. Each node is paired with every later node, so 100 nodes give 4950
    /// candidates. Each candidate is tested against every triangle edge and every accepted link.
    /// </summary>
    public static void ConnectNodes(LinkedList<Node> veclist, LinkedList<Edge> edges, Net theNet)
    {
        if (theNet != null)
        {
            LinkedList<Edge> badConnections = new LinkedList<Edge>();
            LinkedList<Edge> connectionEdges = new LinkedList<Edge>();

            do
            {
                if (veclist.Count > 0)
                {
                    // Process every item.
                    LinkedListNode<Node> llNode = veclist.First;
                    
                    Node cur = llNode.Value;
                    // Removing the head means each pair is tried once, with cur as end a.
                    veclist.RemoveFirst();

                    // Nodes join the net in vertex order.
                    theNet.nodes.AddLast(cur);
                    cur.waynet = theNet;

                    foreach (Node other in veclist)
                    {
                        if (!cur.neighbors.Contains(other))
                        {
                            // Maybe add edge.
                            Edge e = InOut.Edge.FromVec3(cur.position, other.position);
                            e.representedNodeA = cur;
                            e.representedNodeB = other;

                            // A candidate with an end within 10 units of the world origin is
                            // skipped. For example a node at (3, 0, 4) is 5 away and gets no links
                            // from this test.
                            if (Vector3.Distance(Vector3.zero, e.a) <= 10 || Vector3.Distance(Vector3.zero, e.b) <= 10)
                            {
                                continue;
                            }

                            // Wipe out lists for redoing.
                            badConnections.Clear();

                            // Check, does this connection propably intersect with any outside triangle edge? Then its a no go.
                            // Triangles are formed clockwise.

                            // Goes through all triangle in the input net we care about.
                            bool restart = false;
                            foreach (Edge triedge in edges)
                            {
                                // Meeting a triangle edge only at an end does not count, since ALI
                                // ignores hits within epsilon of an endpoint.
                                if (ALI(e, triedge))
                                {
                                    restart = true;
                                    break;
                                }
                            }

                            if (!restart)
                            {
                                // Goes through every connection at all, because it may distort one or delete/
                                // update a connection.
                                restart = false;
                                foreach (Edge excon in connectionEdges)
                                {
                                    // If this candidate crosses a link and is not longer, that
                                    // link is marked for removal, with ties favouring the new one.
                                    // If it is longer than any link it crosses, the candidate is
                                    // dropped.
                                    if (ALI(e, excon))
                                    {
                                        // If its shorter, throw out every existing matched connection.
                                        // Restart if throwing out fails.

                                        if (e.length <= excon.length)
                                        {
                                            badConnections.AddLast(excon);
                                        }
                                        else
                                        {
                                            restart = true;
                                            break;
                                        }
                                    }
                                }

                                if (!restart)
                                {
                                    // Removal waits until every link is checked, so a rejected
                                    // candidate removes nothing.
                                    foreach (Edge bad in badConnections)
                                    {
                                        // Every stored edge got its connection before being
                                        // stored, so this holds for all of them. Edge is a struct,
                                        // so Remove finds the stored copy by field-wise equality.
                                        if (bad.representedAstarConnection != null)
                                        {
                                            connectionEdges.Remove(bad);
                                            theNet.connections.Remove(bad.representedAstarConnection);
                                            bad.representedAstarConnection.Disconnect();
                                        }
                                    }
                                }
                            }
                            

                            if (!restart)
                            {
                                // Add connection.
                                other.waynet = theNet;
                                // Linking both sides makes the neighbors check above skip this
                                // pair later.
                                cur.neighbors.AddLast(other);
                                other.neighbors.AddLast(cur);

                                // Assigned before storing, because the list keeps a copy of the
                                // struct.
                                e.representedAstarConnection = new Connection() { a = cur, b = other };
                                theNet.connections.AddLast(e.representedAstarConnection);

                                connectionEdges.AddLast(e);
                            }
                        }
                    }
                }
            } while (veclist.Count > 0);
        }
    }

    /// <summary>
    /// Identical endpoints in the same order count as crossing. Everything else goes to the general
    /// test in the XZ plane.
    /// </summary>
    public static bool ALI(Edge a, Edge b)
    {
        if(a.aVec2 == b.aVec2 && a.bVec2 == b.bVec2)
        {
            return true;
        }

        return AreLinesIntersecting(a.aVec2, a.bVec2, b.aVec2, b.bVec2, true);
    }

    /// <summary>
    /// u_a and u_b are the fractions along each segment where the lines meet. Segments crossing at
    /// their midpoints give 0.5 and 0.5.
    /// </summary>
    public static bool AreLinesIntersecting(Vector2 l1_p1, Vector2 l1_p2, Vector2 l2_p1, Vector2 l2_p2, bool shouldIncludeEndPoints)
    {
        //To avoid floating point precision issues we can add a small value
        float epsilon = .00001f;

        bool isIntersecting = false;

        float denominator = (l2_p2.y - l2_p1.y) * (l1_p2.x - l1_p1.x) - (l2_p2.x - l2_p1.x) * (l1_p2.y - l1_p1.y);

        //Make sure the denominator is not 0, otherwise the lines are parallel
        if (denominator != 0f)
        {
            float u_a = ((l2_p2.x - l2_p1.x) * (l1_p1.y - l2_p1.y) - (l2_p2.y - l2_p1.y) * (l1_p1.x - l2_p1.x)) / denominator;
            float u_b = ((l1_p2.x - l1_p1.x) * (l1_p1.y - l2_p1.y) - (l1_p2.y - l1_p1.y) * (l1_p1.x - l2_p1.x)) / denominator;

            // Both branches reject hits within epsilon of an end, so a shared endpoint never
            // intersects. The flag only decides whether exactly epsilon or 1 − epsilon counts.
            if (shouldIncludeEndPoints)
            {
                //Is intersecting if u_a and u_b are between epsilon and 1 - epsilon, bounds included
                if (u_a >= 0f + epsilon && u_a <= 1f - epsilon && u_b >= 0f + epsilon && u_b <= 1f - epsilon)
                {
                    isIntersecting = true;
                }
            }
            else
            {
                //Is intersecting if u_a and u_b are between 0 and 1
                if (u_a > 0f + epsilon && u_a < 1f - epsilon && u_b > 0f + epsilon && u_b < 1f - epsilon)
                {
                    isIntersecting = true;
                }
            }
        }

        return isIntersecting;
    }
}
