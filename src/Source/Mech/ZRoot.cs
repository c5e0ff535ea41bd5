// One world's converted data (gamez nodes/meshes/materials, reader blocks, anim definitions) and its scene state.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SimpleJSON;
using UnityEngine;
using Mech3AxInterop;

public class ZRoot
{
    /// <summary>
    /// Worlds loaded so far, by name; the whole cache is dropped when Main.reader changes, so
    /// entries belong to one Main at a time.
    /// </summary>
    static Dictionary<string, ZRoot> cache = new Dictionary<string, ZRoot>();
    static Main cacheOwner;

    string worldPath;
    public Dictionary<string, ZTexture> manifestTextures;
    public ZMaterial[] materials;
    public string materialsJS;
    public string nodesJS;
    public string meshesJS;
    public ZMesh[] meshes;
    public ZNode[] nodes;
    public Material[] sceneMaterials;
    public AStar.Net reg_ionet;
    public AStar.Net waynet;
    public LinkedList<AStar.Net> aiNets = new LinkedList<AStar.Net>();
    public IEnumerable<AStar.Net> regions = new AStar.Net[0];
    /// <summary>
    /// Holds the blocks of reader.zbd alone, so setting a mission replaces the previous mission's
    /// blocks instead of piling onto them.
    /// </summary>
    Wrapper.RawDataBlock[] worldReaderData;
    public Wrapper.RawDataBlock[] rawWorldReaderData;
    public Wrapper.RawDataBlock[] rawWorldAnimStateMachineData;
    public object readerMFile;
    public AnimDef[] worldAnimation;

    /// <summary>
    /// The mission's reader (<c>&lt;world&gt;/&lt;mission&gt;.zbd</c>, e.g. readerm1) joins the world's reader blocks.
    /// </summary>
    public string missionName
    {
        set
        {
            // A mission's .zbd may be a file or a folder. When neither exists, the world's blocks
            // are used alone and readerMFile becomes null.
            string path = Path.Combine(worldPath, value + ".zbd");
            Wrapper.RawDataBlock[] mission = File.Exists(path) || Directory.Exists(path) ? Read(path) : new Wrapper.RawDataBlock[0];
            readerMFile = mission.Length > 0 ? mission : null;
            // Always starts from the world's own blocks: a world of 10 blocks with a mission of 3
            // gives 13, and a second mission of 5 then gives 15, not 18.
            rawWorldReaderData = worldReaderData.Concat(mission).ToArray();
        }
    }

    public static ZRoot GetCachedOrNew(string world)
    {
        // A different Main.reader invalidates every cached world.
        if (cacheOwner != Main.reader)
        {
            cache.Clear();
            cacheOwner = Main.reader;
        }
        ZRoot root;
        if (!cache.TryGetValue(world, out root))
        {
            // Only the first request for a world reads its files. Later requests return the same
            // ZRoot, including any mission set on it since.
            root = new ZRoot() { worldPath = Path.Combine(Main.reader.mech3ZbdLocation, world) };
            Wrapper.RawDataBlock[] gamez = Read(Path.Combine(root.worldPath, "gamez.zbd"));
            // gamez.zbd supplies the nodes, meshes and materials as JSON text; reader.zbd and
            // anim.zbd are kept as raw blocks.
            root.nodesJS = Wrapper.GetBlockEntry(gamez, "nodes").dataAsText;
            root.meshesJS = Wrapper.GetBlockEntry(gamez, "meshes").dataAsText;
            root.materialsJS = Wrapper.GetBlockEntry(gamez, "materials").dataAsText;
            // Both fields start as the same array, so until a mission is set the reader data is
            // just reader.zbd.
            root.worldReaderData = root.rawWorldReaderData = Read(Path.Combine(root.worldPath, "reader.zbd"));
            root.rawWorldAnimStateMachineData = Read(Path.Combine(root.worldPath, "anim.zbd"));
            cache.Add(world, root);
        }
        return root;
    }

    static Wrapper.RawDataBlock[] Read(string zbd)
    {
        Wrapper.ReaderMain(null, zbd);
        // ReaderMain leaves its result in the static Wrapper.dataBlock; ToArray takes a snapshot
        // of it for this file.
        return Wrapper.dataBlock.ToArray();
    }

    /// <summary>
    /// A net block: <c>[["NODES", [name, [[x, y, z], [linked node indices]], ...]]]</c>; a link joins both ways.
    /// </summary>
    public static AStar.Net LoadNetPath(Wrapper.RawDataBlock[] data, string name)
    {
        Wrapper.RawDataBlock block = Wrapper.GetBlockEntry(data, name);
        // A block that is not found gives null rather than an empty net.
        if (block == null) return null;
        JSONNode list = ZMechDFN.ZRDnode(JSON.Parse(block.dataAsText)[0], "NODES");
        AStar.Net net = new AStar.Net() { name = name };
        // NODES alternates name and data, so a list of 6 entries holds 3 nodes, with names at 0, 2
        // and 4 and their data at 1, 3 and 5.
        AStar.Node[] netNodes = new AStar.Node[list.Count / 2];
        for (int i = 0; i < netNodes.Length; i++)
        {
            Vector3 position = list[i * 2 + 1][0];
            // With mirrored data, the position is reflected across the plane whose normal is
            // right, which flips the sign of x.
            if (Main.mirrorData) position = Vector3.Reflect(position, Vector3.right);
            netNodes[i] = new AStar.Node(net, position) { name = list[i * 2], myIndex = i, hasCoordinates = true };
            net.nodes.AddLast(netNodes[i]);
        }
        for (int i = 0; i < netNodes.Length; i++)
        {
            foreach (JSONNode link in list[i * 2 + 1][1])
            {
                AStar.Node other = netNodes[link.AsInt];
                // Self-links and links already recorded from the other end are skipped. A pair
                // listed by both nodes therefore gives one connection and one neighbor entry in
                // each direction.
                if (other != netNodes[i] && !netNodes[i].neighbors.Contains(other))
                {
                    netNodes[i].neighbors.AddLast(other);
                    other.neighbors.AddLast(netNodes[i]);
                    net.connections.AddLast(new AStar.Connection() { a = netNodes[i], b = other });
                }
            }
        }
        return net;
    }

    /// <summary>
    /// Rebuilds the nets of a kind from the world's reader blocks: "ainet_*" (aiNets) or "reg_*" (regions).
    /// </summary>
    public void ReloadAINets(AStar.Net.NetType type = AStar.Net.NetType.AINet)
    {
        // Every type other than Region reads the ainet_ prefix.
        string prefix = type == AStar.Net.NetType.Region ? "reg_" : "ainet_";
        LinkedList<AStar.Net> nets = new LinkedList<AStar.Net>();
        foreach (Wrapper.RawDataBlock block in rawWorldReaderData)
        {
            if (block.onlyFileName.StartsWith(prefix))
            {
                AStar.Net net = LoadNetPath(rawWorldReaderData, block.onlyFileName);
                net.netType = type;
                nets.AddLast(net);
            }
        }
        // The new list replaces regions or aiNets whole, and nets of the other kind are left as
        // they were.
        if (type == AStar.Net.NetType.Region) regions = nets;
        else aiNets = nets;
    }

    public void ClearNodeData()
    {
        if (nodes != null)
        {
            foreach (ZNode node in nodes)
            {
                if (node.unityOb != null) Object.Destroy(node.unityOb);
            }
        }
        // Only the Unity objects are destroyed and the array is dropped, so nodes has to be set
        // again before CleanupHierarchy loops over it.
        nodes = null;
    }

    /// <summary>
    /// Nodes that carry no mesh of their own lose the placeholder cube they were built with.
    /// </summary>
    public void CleanupHierarchy()
    {
        foreach (ZNode node in nodes)
        {
            // A node counts as meshless when it has no object3D or its mesh_index is -1.
            if (node.unityOb != null && (node.object3D == null || node.object3D.mesh_index == -1))
            {
                // DestroyImmediate removes the components at once rather than at the end of the
                // frame, so code later in the same frame no longer finds them.
                Object.DestroyImmediate(node.unityOb.GetComponent<MeshRenderer>());
                Object.DestroyImmediate(node.unityOb.GetComponent<MeshFilter>());
            }
        }
    }
}
