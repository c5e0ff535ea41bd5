// Stand-in for Unity's UnityEngine.Networking (LLAPI) and legacy Network: see README.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace UnityEngine
{
    /// <summary>
    /// This is a loopback UDP transport: hosts and connections live in static tables, and Send
    /// writes a datagram at once. Each Receive first drains every host's socket into one shared
    /// event queue, pings connections that have been quiet for 500 ms and drops silent ones, then
    /// hands out one event.
    /// </summary>
    public struct NetworkPlayer
    {
        /// <summary>
        /// Always the loopback address here, unlike Unity, which reports this machine's own
        /// address.
        /// </summary>
        public string ipAddress { get { return "127.0.0.1"; } }
    }

    public sealed class Network
    {
        public static NetworkPlayer player { get { return new NetworkPlayer(); } }
    }
}

namespace UnityEngine.Networking.Types
{
    public enum NetworkID : ulong { Invalid = ulong.MaxValue }

    public enum NodeID : ushort { Invalid = 0 }
}

namespace UnityEngine.Networking
{
    using UnityEngine.Networking.Types;

    public enum QosType { UnreliableSequenced = 2, ReliableSequenced = 5, StateUpdate = 6, ReliableStateUpdate = 7 }

    public enum NetworkEventType { DataEvent = 0, ConnectEvent = 1, DisconnectEvent = 2, Nothing = 3 }

    public enum NetworkError { Ok = 0, WrongHost = 1, WrongConnection = 2, WrongChannel = 3, NoResources = 4, Timeout = 6, MessageToLong = 7, DNSFailure = 11 }

    public class ConnectionConfig
    {
        internal List<QosType> channels = new List<QosType>();

        public uint DisconnectTimeout { get; set; } = 2000;

        public byte AddChannel(QosType value)
        {
            channels.Add(value);
            return (byte)(channels.Count - 1);
        }

        public QosType GetChannel(byte idx)
        {
            return channels[idx];
        }
    }

    public class HostTopology
    {
        public HostTopology(ConnectionConfig defaultConfig, int maxDefaultConnections)
        {
            DefaultConfig = defaultConfig;
            MaxDefaultConnections = maxDefaultConnections;
        }

        public ConnectionConfig DefaultConfig { get; private set; }
        public int MaxDefaultConnections { get; private set; }
    }

    // Datagrams on 127.0.0.1: [kind][channel][payload]. Connections are kept alive by pings and
    // dropped (DisconnectEvent) on a Bye from the peer, a local Disconnect or DisconnectTimeout ms of silence.
    public static class NetworkTransport
    {
        const byte Request = 1, Accept = 2, Data = 3, Bye = 4, Ping = 5;
        const int MaxSendsBetweenReceives = 128;

        class Connection
        {
            public IPEndPoint ep;
            public bool open;
            public long heard, sent;
            public int queued;
        }

        class Host
        {
            public UdpClient udp;
            public HostTopology topology;
            public Dictionary<int, Connection> conns = new Dictionary<int, Connection>();
            public int nextId = 1;
        }

        struct Event
        {
            public NetworkEventType type;
            public int host, conn, channel;
            public byte[] data;
            public NetworkError error;
        }

        static List<Host> hosts = new List<Host>();
        static Queue<Event> events = new Queue<Event>();
        static Stopwatch clock = Stopwatch.StartNew();

        static long now { get { return clock.ElapsedMilliseconds; } }

        /// <summary>
        /// Does nothing here, and the transport works without it, whereas Unity needs Init before
        /// other NetworkTransport calls.
        /// </summary>
        public static void Init()
        {
        }

        public static void Shutdown()
        {
            foreach (Host h in hosts)
            {
                foreach (Connection c in h.conns.Values)
                {
                    if (c.open) Raw(h, c, Bye, 0, null, 0);
                }
                h.udp.Close();
            }
            hosts.Clear();
            events.Clear();
        }

        public static int AddHost(HostTopology topology, int port = 0)
        {
            // Binds to the loopback address only, unlike Unity, which listens on every local
            // address when none is given.
            hosts.Add(new Host { udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port)), topology = topology });
            return hosts.Count - 1;
        }

        public static int Connect(int hostId, string address, int port, int exceptionConnectionId, out byte error)
        {
            Host h = hosts[hostId];
            IPAddress ip;
            error = (byte)(IPAddress.TryParse(address, out ip) ? NetworkError.Ok : NetworkError.DNSFailure);
            if (error != 0) return 0;
            Connection c = new Connection { ep = new IPEndPoint(ip, port), heard = now };
            h.conns.Add(h.nextId, c);
            Raw(h, c, Request, 0, null, 0);
            return h.nextId++;
        }

        public static bool Disconnect(int hostId, int connectionId, out byte error)
        {
            Connection c = Find(hostId, connectionId, out error);
            if (c == null) return false;
            if (c.open) Raw(hosts[hostId], c, Bye, 0, null, 0);
            Drop(hostId, connectionId, NetworkError.Ok);
            return true;
        }

        /// <summary>
        /// Every channel sends one plain datagram with no resending or ordering, unlike Unity,
        /// where reliable and sequenced channels keep their QoS guarantees.
        /// </summary>
        public static bool Send(int hostId, int connectionId, int channelId, byte[] buffer, int size, out byte error)
        {
            Connection c = Find(hostId, connectionId, out error);
            if (c == null) return false;
            if (!c.open) error = (byte)NetworkError.WrongConnection;
            else if (channelId >= hosts[hostId].topology.DefaultConfig.channels.Count) error = (byte)NetworkError.WrongChannel;
            else if (++c.queued > MaxSendsBetweenReceives) error = (byte)NetworkError.NoResources;
            else Raw(hosts[hostId], c, Data, (byte)channelId, buffer, size);
            return error == 0;
        }

        public static NetworkEventType Receive(out int hostId, out int connectionId, out int channelId, byte[] buffer, int bufferSize, out int receivedSize, out byte error)
        {
            for (int h = 0; h < hosts.Count; h++)
            {
                Pump(h);
            }
            hostId = connectionId = channelId = receivedSize = 0;
            error = 0;
            if (events.Count == 0) return NetworkEventType.Nothing;

            Event e = events.Dequeue();
            hostId = e.host;
            connectionId = e.conn;
            channelId = e.channel;
            error = (byte)e.error;
            if (e.data != null)
            {
                receivedSize = e.data.Length;
                if (receivedSize > bufferSize) error = (byte)NetworkError.MessageToLong;
                else Buffer.BlockCopy(e.data, 0, buffer, 0, receivedSize);
            }
            return e.type;
        }

        public static void GetConnectionInfo(int hostId, int connectionId, out string address, out int port, out NetworkID network, out NodeID dstNode, out byte error)
        {
            Connection c = Find(hostId, connectionId, out error);
            address = c != null ? c.ep.Address.ToString() : string.Empty;
            port = c != null ? c.ep.Port : 0;
            network = NetworkID.Invalid;
            dstNode = NodeID.Invalid;
        }

        static Connection Find(int hostId, int connectionId, out byte error)
        {
            Connection c = null;
            if (hostId < 0 || hostId >= hosts.Count) error = (byte)NetworkError.WrongHost;
            else if (!hosts[hostId].conns.TryGetValue(connectionId, out c)) error = (byte)NetworkError.WrongConnection;
            else error = 0;
            return c;
        }

        static void Raw(Host h, Connection c, byte kind, byte channel, byte[] buffer, int size)
        {
            byte[] d = new byte[size + 2];
            d[0] = kind;
            d[1] = channel;
            if (buffer != null) Buffer.BlockCopy(buffer, 0, d, 2, size);
            try { h.udp.Send(d, d.Length, c.ep); } catch (SocketException) { }
            c.sent = now;
        }

        static void Drop(int hostId, int connectionId, NetworkError error)
        {
            hosts[hostId].conns.Remove(connectionId);
            events.Enqueue(new Event { type = NetworkEventType.DisconnectEvent, host = hostId, conn = connectionId, error = error });
        }

        static void Pump(int hostId)
        {
            Host h = hosts[hostId];
            while (h.udp.Available > 0)
            {
                IPEndPoint from = null;
                byte[] d;
                try { d = h.udp.Receive(ref from); } catch (SocketException) { continue; }

                int id = 0;
                Connection c = null;
                foreach (KeyValuePair<int, Connection> kv in h.conns)
                {
                    if (kv.Value.ep.Equals(from)) { id = kv.Key; c = kv.Value; break; }
                }
                if (c != null) c.heard = now;

                if (d[0] == Request && c == null && h.conns.Count < h.topology.MaxDefaultConnections)
                {
                    id = h.nextId++;
                    c = new Connection { ep = from, open = true, heard = now };
                    h.conns.Add(id, c);
                    events.Enqueue(new Event { type = NetworkEventType.ConnectEvent, host = hostId, conn = id });
                }
                if (c == null) continue;

                if (d[0] == Request && c.open) Raw(h, c, Accept, 0, null, 0);
                else if (d[0] == Accept && !c.open)
                {
                    c.open = true;
                    events.Enqueue(new Event { type = NetworkEventType.ConnectEvent, host = hostId, conn = id });
                }
                else if (d[0] == Data && c.open)
                {
                    byte[] payload = new byte[d.Length - 2];
                    Buffer.BlockCopy(d, 2, payload, 0, payload.Length);
                    events.Enqueue(new Event { type = NetworkEventType.DataEvent, host = hostId, conn = id, channel = d[1], data = payload });
                }
                else if (d[0] == Bye) Drop(hostId, id, NetworkError.Ok);
            }

            uint timeout = h.topology.DefaultConfig.DisconnectTimeout;
            foreach (int id in new List<int>(h.conns.Keys))
            {
                Connection c = h.conns[id];
                c.queued = 0;
                if (now - c.heard > timeout) Drop(hostId, id, NetworkError.Timeout);
                else if (now - c.sent > 500) Raw(h, c, c.open ? Ping : Request, 0, null, 0);
            }
        }
    }
}
