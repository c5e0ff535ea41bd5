/*
 * These tests load the world and check its node tree, meshes, colliders, materials, AI and region
 * nets, waynet and camera background colour. They also cover per-node flag changes, unload and
 * reload with cached data, the mech model cache, world animation events, A* paths and InOut net
 * building. Each test deletes the world in finally so the next one loads afresh. Node finds a
 * world node's GameObject by exact name, UsesMesh searches a transform subtree for a given shared
 * mesh, and HandNet builds small nets by hand for A* cases.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// The world of the stand-in install (stubs/mech3/zbd/c1, mission readerm1) through Main.LoadWorld/DeleteWorld and the ZRoot classes.
public class WorldTests
{
    static Main Boot()
    {
        return Game.Boot();
    }

    static Main LoadWorld()
    {
        return Game.LoadWorld();
    }

    /// <summary>
    /// Single throws when the name is missing or appears more than once.
    /// </summary>
    static GameObject Node(Main main, string name)
    {
        return main.world.nodes.Single(n => n.name == name).unityOb;
    }

    /// <summary>
    /// Depth first over the subtree, stopping at the first MeshFilter whose shared mesh is the same
    /// object.
    /// </summary>
    static bool UsesMesh(Transform t, Mesh mesh)
    {
        MeshFilter filter = t.GetComponent<MeshFilter>();
        if (filter != null && filter.sharedMesh == mesh) return true;
        foreach (Transform child in t)
        {
            if (UsesMesh(child, mesh)) return true;
        }
        return false;
    }

    [Fact]
    public void LoadWorldBuildsNodesMeshesMaterialsNetsAndFog()
    {
        Main main = LoadWorld();
        try
        {
            Assert.Equal(new[] { "c1", "ground", "tower", "horizon", "inout", "inoutm1" }, main.world.nodes.Select(n => n.name));
            // inoutm1 sits two levels below c1 and is inactive.
            Assert.Same(Node(main, "c1").transform, Node(main, "inoutm1").transform.parent.parent);
            Assert.False(Node(main, "inoutm1").activeInHierarchy);
            Assert.NotNull(Node(main, "horizon").GetComponent<Horizon>());

            GameObject ground = Node(main, "ground");
            // 30 indices make 10 triangles.
            Assert.Equal(30, ground.GetComponent<MeshFilter>().sharedMesh.triangles.Length);
            foreach (Vector3 top in new[] { new Vector3(0, 50, -300), new Vector3(450, 50, 250), new Vector3(-250, 50, -450) })
            {
                RaycastHit hit;
                // Each ray starts at y = 50, reaches 100 down on layer mask 1 (layer 0 only), and
                // must hit ground at y = 0.
                Assert.True(Physics.Raycast(top, Vector3.down, out hit, 100f, 1));
                Assert.Same(ground, hit.collider.gameObject);
                Assert.Equal(0f, hit.point.y, 3);
            }
            Assert.NotNull(Node(main, "tower").GetComponent<MeshCollider>());
            Assert.Null(Node(main, "horizon").GetComponent<MeshFilter>());

            Assert.Equal("ground", main.world.materials[0].textured.ztManifest.name);
            // Color32 (120, 118, 110, 255) converts to 120/255, 118/255 and 110/255 with alpha 1.
            Assert.Equal((Color)new Color32 { r = 120, g = 118, b = 110, a = 255 }, main.world.sceneMaterials[1].color);

            Assert.Equal(AStar.Net.NetType.Region, main.world.reg_ionet.netType);
            Assert.Equal(4, main.world.reg_ionet.connections.Count);
            Assert.Equal(new[] { "ainet_c1", "outNet" }, main.world.aiNets.Select(n => n.name));
            Assert.Equal(new[] { "reg_ionet_c1" }, main.world.regions.Select(n => n.name));
            // This is the point where StartupTests sees the player spawn.
            Assert.Equal(new Vector3(0, 0, -150), main.world.waynet.sortedNodes["MSG_WAYNET_START"].position);

            Assert.Equal(new Color(0.55f, 0.5f, 0.45f, 1), Camera.main.backgroundColor);
        }
        finally
        {
            main.DeleteWorld();
        }
    }

    [Fact]
    public void ANodeSetsIntersectSurfaceAndScrollOnItselfAndOnItsChildrenOnlyWhenRecursive()
    {
        Main main = LoadWorld();
        try
        {
            ZNode c1 = main.world.nodes.Single(n => n.name == "c1");
            ZNode ground = main.world.nodes.Single(n => n.name == "ground");
            // With the second argument false, ground keeps its collider enabled after c1's change;
            // set on ground itself, the flag is set.
            c1.SetIntersectSurface(false, false);
            Assert.True(Node(main, "ground").GetComponent<MeshCollider>().enabled);
            ground.SetIntersectSurface(true);
            Assert.True(ground.object3D.flags.intersect_surface);

            // With the last argument false, ground's material gains no _Scroll property.
            c1.Object3DSetScrollAlways(true, new Vector2(0.5f, 0f), false);
            Assert.False(Node(main, "ground").GetComponent<MeshRenderer>().sharedMaterials[0].HasProperty("_Scroll"));
        }
        finally
        {
            main.DeleteWorld();
        }
    }

    [Fact]
    public void DeleteWorldUnloadsItAndTheNextLoadReusesTheCachedData()
    {
        Main main = LoadWorld();
        ZRoot world = main.world;
        // Captures the objects before unload so they can be checked afterwards.
        GameObject[] nodes = world.nodes.Select(n => n.unityOb).ToArray();
        Mech[] mechs = main.mechs.ToArray();
        Mesh groundMesh = Node(main, "ground").GetComponent<MeshFilter>().sharedMesh;

        main.DeleteWorld();
        // One frame lets the Destroy calls take effect; only then do the objects compare equal to
        // null.
        PlayerLoop.RunFrame();

        Assert.Null(main.world);
        Assert.Empty(main.mechs);
        Assert.All(nodes, n => Assert.True(n == null));
        Assert.All(mechs, m => Assert.True(m == null));
        // The ZRoot object survives with its nodes cleared, and the next load reuses it.
        Assert.Null(world.nodes);

        main.LoadWorld();
        try
        {
            // The same ZRoot and ground mesh come back, the collider is rebuilt, and there are
            // still 2 AI nets, so reloading does not append a second copy.
            Assert.Same(world, main.world);
            Assert.Same(groundMesh, Node(main, "ground").GetComponent<MeshFilter>().sharedMesh);
            Assert.NotNull(Node(main, "ground").GetComponent<MeshCollider>());
            Assert.Equal(2, main.world.aiNets.Count);
        }
        finally
        {
            main.DeleteWorld();
        }
    }

    [Fact]
    public void AMechModelLoadsOnceAndIsServedFromTheCache()
    {
        Main main = LoadWorld();
        try
        {
            // Picks a chassis that at least two mechs share, to show both use one cached model.
            Mech[] pair = main.mechs.GroupBy(m => m.chassis).First(g => g.Count() > 1).Take(2).ToArray();
            // For example, Shadowcat gives "mech_shadowcat"; a matching "_hud" entry must exist
            // exactly once.
            string id = "mech_" + pair[0].chassis.ToString().ToLowerInvariant();
            JsonZmesh entry = Main.jsonMeshes.Single(j => j.id == id);
            Assert.Single(Main.jsonMeshes, j => j.id == id + "_hud");
            // FromID and Meshes return the same instances held in the cache rather than new ones.
            Assert.Same(entry.json, JsonZmesh.FromID(id));
            Assert.Same(entry.meshes, JsonZmesh.Meshes(entry.json));
            foreach (Mech mech in pair)
            {
                Assert.Contains(entry.meshes, m => UsesMesh(mech.transform, m.finalMesh));
            }
        }
        finally
        {
            main.DeleteWorld();
        }
    }

    // World animations written here, run on the node "tower" of the loaded world; "nowhere" names no scene node.
    [Fact]
    public void WorldAnimationEventsRunOnTheirNodes()
    {
        Main main = LoadWorld();
        try
        {
            Transform tower = Node(main, "tower").transform;
            AnimDef probe = AnimDef.ReadFromJson(SimpleJSON.JSON.Parse(@"{""anim_name"":{""name"":""probe""},""anim_root"":{""name"":""tower""},""name"":""tower"",
                ""activation"":""OnCall"",""nodes"":[{""name"":""tower""},{""name"":""nowhere""}],""lights"":[{""name"":""lamp""}],""sequences"":[
                {""name"":""grow"",""activation"":""Initial"",""events"":[
                    {""data"":{""If"":{""PlayerRange"":10}}},
                    {""data"":{""If"":{""HwRender"":true}}},
                    {""data"":{""ObjectScaleState"":{""node"":""tower"",""scale"":[3,3,3]}}},
                    {""data"":{""Endif"":{}}},
                    {""data"":{""ObjectScaleState"":{""node"":""tower"",""scale"":[3,3,3]}}},
                    {""data"":{""Endif"":{}}},
                    {""data"":{""ObjectMotion"":{""node"":""tower"",""scale"":[[1,1,1],[1,1,1]],""runtime"":0.5}}},
                    {""start"":[""Event"",1],""data"":{""ObjectMotionFromTo"":{""node"":""tower"",""run_time"":1,""scale"":[[1,1,1],[2,2,2],[1,1,1]],""rotate"":[[0,0,0],[0,1,0],[0,-1,0]]}}}]},
                {""name"":""hit"",""activation"":""OnCall"",""events"":[
                    {""data"":{""LightState"":{""name"":""lamp"",""at_node"":{""node"":""nowhere""},""active_state"":true}}},
                    {""data"":{""ObjectAddChild"":{""parent"":""tower"",""child"":""nowhere""}}},
                    {""data"":{""ObjectMotionFromTo"":{""node"":""nowhere"",""run_time"":0.1,""scale"":[[1,1,1],[2,2,2],[1,1,1]]}}}]}]}"));

            // The player stands far from the node, so nothing inside the outer If runs, the nested If's events included.
            // The motion grows the node by 1 a second for 0.5 s; a second later the from-to scales it from 1 to 2 and turns it to 1 rad, its step given negative.
            probe.Start();
            PlayerLoop.Run(40);
            // Scale is checked to one decimal place.
            Assert.Equal(1.5f, tower.localScale.y, 1);
            PlayerLoop.Run(100);
            Assert.Equal(2f, tower.localScale.y, 1);
            // 57.3 degrees is 1 radian (about 57.2958).
            Assert.Equal(57.3f, tower.localEulerAngles.y, 0);
            Assert.Equal(0, probe.defInstance.numberOfPendingSequences);

            // Events on nodes that were not found still run through, and the sequence ends.
            probe.CallAllEventsOfType(AnimDef.SeqActivation.OnCall);
            // Calling OnCall starts the "hit" sequence, which is the only pending one until it
            // finishes.
            Assert.Equal(1, probe.defInstance.numberOfPendingSequences);
            PlayerLoop.Run(10);
            Assert.Equal(0, probe.defInstance.numberOfPendingSequences);

            // An animation whose top node is not in the scene has nothing to run on, and its start at load passes.
            AnimDef lost = AnimDef.ReadFromJson(SimpleJSON.JSON.Parse(@"{""anim_name"":{""name"":""lost""},""anim_root"":{""name"":""lost""},""name"":""lost"",
                ""activation"":""OnStartup"",""sequences"":[{""name"":""run"",""activation"":""Initial"",""events"":[{""data"":{""ObjectActiveState"":{""node"":""lost"",""state"":false}}}]}]}"));
            lost.ReInit();
            Assert.Null(lost.defInstance);
        }
        finally
        {
            main.DeleteWorld();
        }
    }

    [Fact]
    public void AStarFindsAPathOverAnAINet()
    {
        Main main = LoadWorld();
        try
        {
            AStar.Net net = main.world.aiNets.First(n => n.name == "ainet_c1");
            GameObject follower = new GameObject("follower");
            // The follower's position is what Update compares against the path.
            AStar.Path path = new AStar.Path(follower, 20);
            // The goal is one unit above ai_2 and still resolves to ai_2. currentPath lists the
            // goal first and the start last.
            path.BuildPath(net.sortedNodes["ai_0"].position, net.sortedNodes["ai_2"].position + Vector3.up, net);

            Assert.Equal(new[] { "ai_2", "ai_1", "ai_0" }, path.currentPath.Select(n => n.name));

            follower.transform.position = net.sortedNodes["ai_0"].position;
            // Once the follower stands on ai_0, Update drops that node, so the path's last node
            // becomes ai_1.
            path.Update();
            Assert.Equal("ai_1", path.currentPath.Last.Value.name);

            // Two neighbours with the same estimate, the goal behind the second.
            AStar.Net even = HandNet("01 02 23", Vector3.zero, new Vector3(0, 0, 10), new Vector3(0, 0, -10), new Vector3(20, 0, 0));
            path.BuildPath(Vector3.zero, new Vector3(20, 0, 0), even);
            Assert.Equal(new[] { "n3", "n2", "n0" }, path.currentPath.Select(n => n.name));

            // n3 queued first through n1, reached shorter through n2 later.
            AStar.Net detour = HandNet("01 02 13 23 34", Vector3.zero, new Vector3(10, 0, 0), new Vector3(0, 0, 10), new Vector3(0, 0, 20), new Vector3(40, 0, 0));
            path.BuildPath(Vector3.zero, new Vector3(40, 0, 0), detour);
            Assert.Equal(new[] { "n4", "n3", "n2", "n0" }, path.currentPath.Select(n => n.name));
        }
        finally
        {
            main.DeleteWorld();
        }
    }

    // Nodes n0, n1, ... at the points; "01 12" links n0 with n1 and n1 with n2.
    static AStar.Net HandNet(string links, params Vector3[] points)
    {
        AStar.Net net = new AStar.Net();
        // Count is read before AddLast, so the nodes are named n0, n1 and so on.
        foreach (Vector3 p in points) net.nodes.AddLast(new AStar.Node(net, p) { name = "n" + net.nodes.Count, hasCoordinates = true });
        AStar.Node[] nodes = net.nodes.ToArray();
        // Each pair is one character per index, so only nodes n0 to n9 can be linked. Every link
        // is added in both directions.
        foreach (string l in links.Split(' '))
        {
            nodes[l[0] - '0'].neighbors.AddLast(nodes[l[1] - '0']);
            nodes[l[1] - '0'].neighbors.AddLast(nodes[l[0] - '0']);
        }
        return net;
    }

    [Fact]
    public void InOutBuildsAnAINetFromTheMeshesUnderAnEmptyRoot()
    {
        Main main = LoadWorld();
        try
        {
            GameObject block = new GameObject("block");
            block.transform.SetParent(new GameObject("inoutx").transform);
            block.transform.position = new Vector3(200, 0, 200);
            // A single triangle with 40-unit legs, on a child of the empty root "inoutx".
            block.AddComponent<MeshFilter>().sharedMesh = new Mesh { vertices = new[] { Vector3.zero, new Vector3(40, 0, 0), new Vector3(0, 0, 40) }, triangles = new[] { 0, 1, 2 } };

            AStar.Net net = InOut.Compute(block.transform.parent);

            Assert.Contains(net, main.world.aiNets);
            // The net's nodes are the triangle's vertices in world space, shifted by the block's
            // position (200, 0, 200), and Compute adds the net to the world's AI nets.
            Assert.Equal(new[] { new Vector3(200, 0, 200), new Vector3(240, 0, 200), new Vector3(200, 0, 240) }, net.nodes.Select(n => n.position));
        }
        finally
        {
            main.DeleteWorld();
        }
    }
}
