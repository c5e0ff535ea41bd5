/*
 * Each test hosts a NetBench session in one peer and joins others through the menu's typed fields
 * and clicks, then steps all peers' frames in turn with RunUntil until a state reached over the
 * network holds. Peer derives from MarshalByRefObject, so the test's calls run inside each peer's
 * own domain and return plain strings, arrays and flags. Most checks read the probe's "msgType
 * from to" lines or the "id ip fullAuth shard" client lines. Dispose quits the remaining peers,
 * unloads every domain and deletes the shared work folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;
using Xunit;

// NetBench's lobby, handshake, moderation and relay over the loopback transport. The host and every client run in
// their own AppDomain, each with its own engine, like separate game processes.
public class NetTests : IDisposable
{
    // Records what NetBench queued for the game each frame (it runs after NetBench, before NetWrapper and the purge).
    public class PacketProbe : MonoBehaviour
    {
        /// <summary>
        /// Set by Boot before the first frame runs.
        /// </summary>
        public NetBench net;
        /// <summary>
        /// One "msgType from to" line per queued packet, for example "IDget 1 0".
        /// </summary>
        public List<string> seen = new List<string>();

        void Update()
        {
            foreach (NetBenchPacket p in net.dataPackets)
            {
                seen.Add(p.msgType + " " + p.from + " " + p.to);
            }
        }
    }

    // One game process: the scene's Main object (Main, NetBench, NetWrapper) and the MainUI root.
    public class Peer : MarshalByRefObject
    {
        /// <summary>
        /// Boot adds its own NetBench here; Play replaces it with the scene's.
        /// </summary>
        NetBench net;
        PacketProbe probe;
        /// <summary>
        /// Takes the peer's console error output. netFailed searches it for stack lines in
        /// NetWrapper or NetBench.
        /// </summary>
        StringWriter errors = new StringWriter();

        // game false: a NetBench of its own, without the game (it passes no game version check).
        public void Boot(string work, string mech3, bool game = true)
        {
            // Each peer gets its own Assets and persistent folders, so saved sessions and variants
            // never mix between peers. A later peer reuses a folder only when NewPeer is given it.
            Directory.CreateDirectory(Path.Combine(work, "Assets"));
            Directory.CreateDirectory(Path.Combine(work, "persistent"));
            Application.dataPath = Path.Combine(work, "Assets");
            Application.persistentDataPath = Path.Combine(work, "persistent");
            // The error writer is set before the engine starts, so errors from the first frame are
            // caught too.
            Console.SetError(errors);
            PlayerLoop.Initialize();
            GameObject root = new GameObject("Main");
            // Only a game peer gets Main, with the install path; without the game the peer has
            // just NetBench and the probe.
            if (game) root.AddComponent<Main>().mech3GameLocation = mech3;
            net = root.AddComponent<NetBench>();
            probe = root.AddComponent<PacketProbe>();
            probe.net = net;
            if (game) root.AddComponent<NetWrapper>();
            if (game) new GameObject("MainUI").AddComponent<MainUI>();
            // One frame lets the components start before the test types into the GUI.
            PlayerLoop.RunFrame();
        }

        // The program as examples/Play starts it (the scene of mission readerm1 on c1).
        public void Play(string work)
        {
            Console.SetError(errors);
            // A fixed seed so each pilot's scene is built the same way.
            UnityEngine.Random.InitState(3);
            Scene.Build(work);
            net = Scene.netBench;
            PlayerLoop.RunFrame();
        }

        // The launch button, with the chassis picked in the mechlab.
        public void Launch(Mech.Chassis chassis)
        {
            // The chassis is set before LoadWorld, which launches with the chosen settings.
            Scene.main.quickSettings.chassis = chassis;
            Scene.main.LoadWorld();
        }

        public void Button(string name, bool down) { Input.SetButton(name, down); }
        public void MouseButton(int button, bool down) { Input.SetMouseButton(button, down); }

        // "chassis criticals z power state fire torsoDamage" of each mech under the given control
        public string[] Mechs(Mech.ControlMode mode)
        {
            // Fields by index: 0 chassis, 1 critical count, 2 z to two decimals, 3 power, 4 state,
            // 5 fireNeed, 6 centre torso damage.
            return Scene.main.mechs.Where(m => m != null && m.controlMode == mode).Select(m => m.chassis + " " + m.variant.criticals.Count + " " + m.mNode.transform.position.z.ToString("0.00")
                + " " + m.power + " " + m.state + " " + m.fireNeed + " " + m.variant.GetDamage_Total(Critical.ArmorPointLocation.TorsoC)).ToArray();
        }

        // A hit on the centre torso of the mech another player drives, as a weapon's hit reports it.
        public void HitOnlineMech(float damage)
        {
            // The first networked mech; throws if none has arrived yet.
            Mech m = Scene.main.mechs.First(x => x.controlMode == Mech.ControlMode.Networked);
            UnitColliderPart torso = m.unitColliderManager.parts.First(p => p.part == Critical.MechPart.TorsoC);
            torso.Damage(damage, 0, Critical.MechPart.TorsoC, torso.center.center);
        }

        public void Frame() { PlayerLoop.RunFrame(); }
        /// <summary>
        /// Clicks and typed text are applied by the GUI when a frame runs, which is why callers run
        /// a frame or RunUntil afterwards.
        /// </summary>
        public void Click(string label) { GUILayout.QueueClick(label); }
        public void Type(string label, string text) { GUILayout.Type(label, text); }
        public void Quit() { PlayerLoop.Quit(); }

        public bool running { get { return net.running; } }
        public MainUI.Stage stage { get { return MainUI.mainUI.stage; } }
        public int myClientID { get { return net.myClientID; } }
        public bool fullAuthLocal { get { return net.fullAuthLocal; } }
        public int myShardChannel { get { return net.myShardChannel; } }
        public string sessionName { get { return net.serverInfo.sessionName; } }
        public string adminPassword { get { return net.serverInfo.adminPassword; } }
        /// <summary>
        /// Null when NetBench has no list; otherwise copied to an array so it can cross the domain
        /// boundary.
        /// </summary>
        public string[] appVersions { get { return net.appVersions == null ? null : net.appVersions.ToArray(); } }
        public string[] seen { get { return probe.seen.ToArray(); } }
        public bool netFailed { get { return errors.ToString().Contains("at NetWrapper.") || errors.ToString().Contains("at NetBench."); } }
        /// <summary>
        /// The saved session file in the peer's Assets folder, or null if none was written.
        /// </summary>
        public string lastSession { get { string f = Application.dataPath + "/lastsession.json"; return File.Exists(f) ? File.ReadAllText(f) : null; } }

        // "id ip fullAuth shard" for each client this peer knows
        public string[] clients { get { return net.clients.Values.Select(c => c.id + " " + c.ip + " " + c.fullAuth + " " + c.shardChannel).ToArray(); } }

        /// <summary>
        /// The first persistent data's payload, or null when there is none.
        /// </summary>
        public byte[] pdu { get { return net.persistentData.Count == 0 ? null : net.persistentData.First.Value.data0; } }

        public void AddPdu(byte[] data0) { net.persistentData.AddLast(new NetBenchPersistentData { id = 1, data0 = data0 }); }

        /// <summary>
        /// Unsigned, the packet claims sender 0, so any real sender the others see must be filled
        /// in by the host's relay.
        /// </summary>
        public void SendStateUpdate(bool signed = true) { net.SendUnreliableOnlyLast(new NetBenchPacket { data1 = BitConverter.GetBytes(-1), from = signed ? net.myClientID : 0, to = -2 }); }

        // The network object torn down with the game's scene still up.
        public void DropNetwork() { UnityEngine.Object.Destroy(net); }

        public void SetShard(int shard) { net.SendReliable(new NetBenchPacket { msgType = NetBenchPacket.MessageType.SetShard, data1 = net.SerializeData(shard).ToArray(), from = net.myClientID, to = -2 }); }

        public void AskAdmin(string password) { net.SendReliable(new NetBenchPacket { msgType = NetBenchPacket.MessageType.RQusConvArray, data1 = net.SerializeData(password).ToArray(), from = net.myClientID }); }

        // Whether NetBench reads the object back from the form it sends it in.
        public bool ReadsBack(object o)
        {
            // Only a SerializationException counts as not read back; any other exception reaches
            // the test.
            try { net.DeserializeData(net.SerializeData(o).ToArray()); return true; }
            catch (System.Runtime.Serialization.SerializationException) { return false; }
        }

        // A command of the pilot's mech as it sends it (a weapon or a team by number).
        public void SendCommand(NetWrapper.DataType t, int number) { net.SendReliableFile(Scene.main.playerMech.Network_IntPacket(t, number), 1); }

        // A critical of the pilot's variant as its mech sends it, with the item's number.
        public void SendCritical(int item)
        {
            // Four 32-bit values followed by 11 zero bytes, 27 bytes in all. The item number is
            // the second value and the left arm's part value the third.
            byte[] critical = new[] { 10, item, (int)Critical.MechPart.ArmL, 0 }.SelectMany(BitConverter.GetBytes).Concat(new byte[11]).ToArray();
            // The critical is wrapped as a one-element bundle of VariantData custom data, the form
            // the receiver reads variant data in.
            NBPCustomData data = new NBPCustomData { dType = NetWrapper.DataType.VariantData, data = new SerializedBundle { bundle = new[] { critical } }.sequenced };
            net.SendReliableFile(new NetBenchPacket { data1 = data.sequenced, from = net.myClientID, to = -2 }, 1);
        }
    }

    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own port and work folder.
    /// </summary>
    readonly int port = FreePort();
    readonly string work = Path.Combine(Path.GetTempPath(), "unmech3-net-" + Guid.NewGuid().ToString("N"));
    readonly List<AppDomain> domains = new List<AppDomain>();
    readonly List<Peer> peers = new List<Peer>();

    static int FreePort()
    {
        // Binding to port 0 lets the system choose a free loopback UDP port, which is released
        // when the client is disposed.
        using (UdpClient u = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
        {
            return ((IPEndPoint)u.Client.LocalEndPoint).Port;
        }
    }

    Peer NewPeer(string name, string folder = null, bool game = true)
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        // Walks up from the test binaries until a folder holding stubs/mech3 is found. That path
        // is passed to Boot as the game install.
        while (!Directory.Exists(Path.Combine(dir, "stubs", "mech3")))
        {
            dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
        }
        // The new domain shares the test's ApplicationBase, so it can load the assembly holding
        // Peer.
        AppDomain d = AppDomain.CreateDomain(name, null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.SetupInformation.ApplicationBase });
        domains.Add(d);
        Peer p = (Peer)d.CreateInstanceAndUnwrap(typeof(Peer).Assembly.FullName, typeof(Peer).FullName);
        // The folder defaults to the peer's name; passing an earlier peer's folder gives the new
        // one that peer's saved files.
        p.Boot(Path.Combine(work, folder ?? name), Path.Combine(dir, "stubs", "mech3"), game);
        peers.Add(p);
        return p;
    }

    Peer NewPilot(string name)
    {
        AppDomain d = AppDomain.CreateDomain(name, null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.SetupInformation.ApplicationBase });
        domains.Add(d);
        Peer p = (Peer)d.CreateInstanceAndUnwrap(typeof(Peer).Assembly.FullName, typeof(Peer).FullName);
        // Pilots skip Boot, because Play builds the whole scene.
        p.Play(Path.Combine(work, name));
        peers.Add(p);
        return p;
    }

    // Each pilot joins from the lobby, then launches the mission (networked: no AI lance) and drives its own mech.
    [Fact]
    public void TwoPilotsOnOneWorldFollowEachOthersMechs()
    {
        Host();
        Peer a = NewPilot("a");
        Peer b = NewPilot("b");
        Join(a);
        Join(b);
        // Both pilots must be fully authorised by the host before they launch.
        Assert.True(RunUntil(() => a.fullAuthLocal && b.fullAuthLocal));
        a.Launch(Mech.Chassis.Thor);
        b.Launch(Mech.Chassis.Owens);
        Assert.True(RunUntil(() => a.Mechs(Mech.ControlMode.Networked).Length > 0 && b.Mechs(Mech.ControlMode.Networked).Length > 0, 600));
        RunUntil(() => false, 30); // each side answers both shard messages, so every variant arrives twice
        // mine reads a pilot's own mech and seen the other player's mech as this pilot sees it;
        // both split the fields described on Mechs.
        Func<Peer, string[]> mine = p => p.Mechs(Mech.ControlMode.Player)[0].Split(' ');
        Func<Peer, string[]> seen = p => p.Mechs(Mech.ControlMode.Networked).Single().Split(' ');
        // Chassis and critical count must match on both sides.
        Assert.Equal(mine(a).Take(2), seen(b).Take(2));
        Assert.Equal(mine(b).Take(2), seen(a).Take(2));
        // Every field except the critical count: b sees a's Thor at z −150, powered off, in
        // Motion, not firing, undamaged.
        Assert.Equal("Thor -150.00 False Motion False 0", string.Join(" ", seen(b).Where((x, i) => i != 1)));

        // An item, a weapon and a team that b's data lacks (another build's) are passed over, and what follows still applies.
        a.SendCritical(9999);
        a.SendCommand(NetWrapper.DataType.WeapSelect, 3);
        a.SendCommand(NetWrapper.DataType.IFF, 12);
        a.Button("StartShut", true);
        Assert.True(RunUntil(() => seen(b)[3] == "True"));
        Assert.False(b.netFailed);
        a.Button("StartShut", false);
        a.Button("CMD_THROTTLE0", true);
        // The throttle is held until a has moved past z −120, 30 units from its start.
        Assert.True(RunUntil(() => float.Parse(mine(a)[2]) > -120));
        a.Button("CMD_THROTTLE0", false);
        a.Button("CMD_THROTTLE1", true);
        // With b out of the list, each RunUntil round steps only host and a. Two rounds per b
        // frame over 150 loops give a 300 frames and b 150, and a stops while it holds the stop
        // throttle.
        peers.Remove(b); // b runs at half a's frame rate, as a slower process would
        for (int i = 0; i < 150; i++)
        {
            RunUntil(() => false, 2);
            b.Frame();
        }
        peers.Add(b);
        a.Button("CMD_THROTTLE1", false);
        // After the slower run, b's view of a's position must match a's own to two decimals.
        Assert.Equal(mine(a)[2], seen(b)[2]);

        // Holding the left mouse button sets a's fireNeed; b must see it set and then cleared.
        a.MouseButton(0, true);
        Assert.True(RunUntil(() => seen(b)[5] == "True"));
        a.MouseButton(0, false);
        Assert.True(RunUntil(() => seen(b)[5] == "False"));

        b.HitOnlineMech(2);
        // b's 2-point hit must show as a's own centre torso damage. Further 20-point hits, one
        // each round, continue until a's mech is destroyed, and b must then see it destroyed.
        Assert.True(RunUntil(() => mine(a)[6] == "2"));
        Assert.True(RunUntil(() => { b.HitOnlineMech(20); return mine(a)[4] == "Destroyed"; }));
        Assert.True(RunUntil(() => seen(b)[4] == "Destroyed"));
        Assert.False(a.netFailed || b.netFailed);
    }

    // Runs frames on every live peer in turn until the condition holds (or gives up), and returns it.
    bool RunUntil(Func<bool> done, int rounds = 300)
    {
        // The condition is checked before each round and once more on return, so a condition
        // already true runs no frames. Sleep(1) gives loopback packets time to arrive between
        // rounds.
        for (int i = 0; i < rounds && !done(); i++)
        {
            foreach (Peer p in peers)
            {
                p.Frame();
            }
            Thread.Sleep(1);
        }
        return done();
    }

    /// <summary>
    /// One frame after the click applies the Host server button; the peer must then be running.
    /// </summary>
    Peer Host(string session = "Night Ops", string password = "ember")
    {
        Peer host = NewPeer("host");
        host.Type("Session name:", session);
        host.Type("Admin password:", password);
        host.Type("Host port:", port.ToString());
        host.Click("Host server");
        host.Frame();
        Assert.True(host.running);
        return host;
    }

    /// <summary>
    /// Only fills the fields and clicks; no frames run, so callers wait with RunUntil.
    /// </summary>
    void Join(Peer client)
    {
        client.Type("IP:", "127.0.0.1");
        client.Type("Port:", port.ToString());
        client.Click("Join server");
    }

    Peer Joined(string name)
    {
        Peer client = NewPeer(name);
        Join(client);
        // Waits until the host has fully authorised the client and it sits in shard 0.
        Assert.True(RunUntil(() => client.fullAuthLocal && client.myShardChannel == 0));
        return client;
    }

    public void Dispose()
    {
        // Peers already removed from the list, such as a quit host, are not quit again.
        foreach (Peer p in peers)
        {
            p.Quit();
        }
        foreach (AppDomain d in domains)
        {
            AppDomain.Unload(d);
        }
        Directory.Delete(work, true);
    }

    [Fact]
    public void ClientsJoinPassVersionChecksAndAnnounceTheirShard()
    {
        Peer host = Host();
        Peer a = NewPeer("a");
        Join(a);

        // Client 1 from loopback, fully authorised, in shard 0. The client must reach the launch
        // stage within 5 rounds.
        Assert.True(RunUntil(() => host.clients.Contains("1 127.0.0.1 True 0")));
        Assert.True(RunUntil(() => a.stage == MainUI.Stage.PrepareLaunch, 5));
        Assert.Equal(1, a.myClientID);
        Assert.True(a.fullAuthLocal);
        Assert.Contains("IDget 1 0", a.seen);
        Assert.Contains("FullAuth 0 1", a.seen);
        // By default, the only allowed version is the host's own application version.
        Assert.Equal(new[] { Application.version }, host.appVersions);
        Assert.Equal("Night Ops", host.sessionName);

        Peer b = Joined("b");
        Assert.Equal(2, b.myClientID);
        // a knows b only through the host: no address and not authorised from a's side.
        Assert.True(RunUntil(() => host.clients.Contains("2 127.0.0.1 True 0") && a.clients.Contains("2  False 0")));
        Assert.Contains("NewClient 2 0", a.seen);
        Assert.Contains("NewClient 1 0", b.seen);
        // b's shard announcement is relayed to a.
        Assert.Contains("SetShard 2 1", a.seen);

        a.DropNetwork(); // the network object torn down: the UI goes back to the menu
        // Destroy takes effect at the end of a frame, so a second frame is needed for the UI to
        // react.
        a.Frame();
        a.Frame();
        Assert.Equal(MainUI.Stage.BackToMain, a.stage);
    }

    [Fact]
    public void HostRefusesAClientWithAnotherGameVersion()
    {
        Peer host = Host();
        // "+" adds a version row, which is typed and confirmed. The list then holds only 9.9.9,
        // and the host's own version is no longer allowed.
        host.Click("+");
        host.Frame();
        host.Type("Allowed application versions:", "9.9.9");
        host.Click("Done");
        host.Frame();
        Assert.Equal(new[] { "9.9.9" }, host.appVersions);

        Peer a = NewPeer("a");
        Join(a);
        // The client is given an id but is then turned away; the host keeps running with no
        // clients.
        Assert.True(RunUntil(() => a.seen.Contains("IDget 1 0") && !a.running));
        Assert.False(a.fullAuthLocal);
        Assert.Equal(MainUI.Stage.BackToMain, a.stage);
        Assert.True(host.running);
        Assert.Empty(host.clients);
    }

    [Fact]
    public void KickDropsAClientAndBanKeepsItsAddressOut()
    {
        Peer host = Host();
        Peer a = Joined("a");
        // The right admin password is answered with GRarrayConvert before the host kicks.
        a.AskAdmin("ember");
        Assert.True(RunUntil(() => a.seen.Contains("GRarrayConvert 0 0")));

        host.Click("Kick");
        Assert.True(RunUntil(() => !a.running && host.clients.Length == 0));
        Assert.Equal(MainUI.Stage.BackToMain, a.stage);
        Assert.True(host.running);
        // Join attempts with an empty and an invalid address, each followed by Disconnect, must
        // leave no NetBench or NetWrapper error on either side.
        foreach (string ip in new[] { "", "999.1.2.3" })
        {
            a.Type("IP:", ip);
            a.Click("Join server");
            a.Frame();
            a.Click("Disconnect");
            a.Frame();
        }
        Assert.False(a.netFailed || host.netFailed);

        Join(a);
        Assert.True(RunUntil(() => a.fullAuthLocal && host.clients.Length == 1));
        // After the kick, the client comes back as id 2, so its old id 1 is not given out again.
        Assert.Equal(2, a.myClientID);

        host.Click("Ban");
        Assert.True(RunUntil(() => !a.running && host.clients.Length == 0));
        Join(a);
        // After the ban, a join from the same address never gets an id (myClientID stays −1)
        // within 100 rounds.
        Assert.True(RunUntil(() => !a.running, 100));
        Assert.Equal(-1, a.myClientID);
        Assert.True(host.running);
        Assert.Empty(host.clients);
    }

    [Fact]
    public void BlockedHostTurnsNewClientsAwayUntilAllowed()
    {
        // An empty admin password for this host.
        Peer host = Host("Night Ops", "");
        host.Click("Block new connections");
        host.Frame();

        Peer a = NewPeer("a");
        Join(a);
        // While blocked, a joining client gets an id but is dropped, as with a version mismatch.
        Assert.True(RunUntil(() => a.seen.Contains("IDget 1 0") && !a.running));
        Assert.False(a.fullAuthLocal);
        Assert.Empty(host.clients);

        host.Click("Allow new connections");
        Join(a);
        Assert.True(RunUntil(() => a.fullAuthLocal && host.clients.Length == 1));

        a.AskAdmin(""); // no admin password set: no one is admin
        // Expected to stay false for all 30 rounds.
        Assert.False(RunUntil(() => a.seen.Contains("GRarrayConvert 0 0"), 30));
    }

    [Fact]
    public void StateUpdatesAreRelayedToEveryOtherClientInTheShard()
    {
        Peer host = Host();
        byte[][] bundle = { new byte[] { 1 }, new byte[0] };
        // Sequencing keeps the element order and empty elements.
        Assert.Equal(bundle, SerializedBundle.Unsequence(new SerializedBundle { bundle = bundle }.sequenced));
        Peer a = Joined("a");
        Peer b = Joined("b");
        Peer c = Joined("c");
        // All three clients must be fully authorised in shard 0 before any update is sent.
        Assert.True(RunUntil(() => host.clients.Count(s => s.EndsWith("True 0")) == 3));

        a.SendStateUpdate();
        // a's update reaches client 2 and client 3, addressed to each, and is not echoed back to
        // a.
        Assert.True(RunUntil(() => b.seen.Contains("Data 1 2") && c.seen.Contains("Data 1 3")));
        Assert.DoesNotContain(a.seen, s => s.StartsWith("Data"));

        // The host tells who sent it; a client that passed no version check is not relayed.
        c.SendStateUpdate(false);
        // c sent it as sender 0, yet a sees it from client 3.
        Assert.True(RunUntil(() => a.seen.Contains("Data 3 1")));
        // A peer without the game fails the version check but still gets id 4. It is moved to
        // shard 0 so only the version check can stop the relay.
        Peer d = NewPeer("d", null, false);
        Join(d);
        Assert.True(RunUntil(() => d.myClientID == 4));
        d.SetShard(0);
        Assert.True(RunUntil(() => host.clients.Contains("4 127.0.0.1 False 0")));
        d.SendStateUpdate();
        Assert.False(RunUntil(() => a.seen.Contains("Data 4 1"), 30));
    }

    [Fact]
    public void SessionSavedOnShutdownIsRestored()
    {
        Peer host = Host("Night Ops", "ember");
        host.AddPdu(new byte[] { 7, 8, 9 });
        Peer a = Joined("a");

        // Quitting the host writes the session file. It is taken out of peers so RunUntil stops
        // stepping it, and a must then lose its connection.
        host.Quit();
        peers.Remove(host);
        Assert.True(RunUntil(() => !a.running));
        Assert.Contains("Night Ops", host.lastSession);

        // The new host reuses the old host's folder, so Restore previous session finds the saved
        // file.
        Peer again = NewPeer("host2", "host");
        again.Click("Restore previous session");
        again.Frame();
        Assert.True(again.running);
        Assert.Equal("Night Ops", again.sessionName);
        Assert.Equal("ember", again.adminPassword);

        Peer b = Joined("b");
        // A client joining the restored host receives the saved persistent data with its payload
        // unchanged.
        Assert.Contains("CompletePersistentData 1 0", b.seen);
        Assert.Equal(new byte[] { 7, 8, 9 }, b.pdu);
        // NetBench reads back what it sends (a PDU, an id, a password) and no other type.
        Assert.True(b.ReadsBack(new NetBenchPersistentData { id = 2 }) && b.ReadsBack(1) && b.ReadsBack("ember"));
        Assert.False(b.ReadsBack(new List<int>()));
    }
}
