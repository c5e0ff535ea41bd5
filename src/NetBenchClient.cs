/*
 * Server-side record of one connected client: its id, address, shard channel and a queue of
 * packets to relay. The two version flags both go through CheckFullAuth, which grants fullAuth
 * once both are true and tells NetBench.globalNetBench about it.
 */
using System.Collections.Generic;

public class NetBenchClient
{
    public int id;
    public string ip;
    public int shardChannel = -1;
    public bool fullAuth;
    public LinkedList<NetBenchPacket> forcedRelayQue = new LinkedList<NetBenchPacket>();

    bool _appVersionVerified;
    bool _serverVersionVerified;

    public bool appVersionVerified
    {
        get { return _appVersionVerified; }
        set
        {
            _appVersionVerified = value;
            CheckFullAuth();
        }
    }

    public bool serverVersionVerified
    {
        get { return _serverVersionVerified; }
        set
        {
            _serverVersionVerified = value;
            CheckFullAuth();
        }
    }

    //Both versions checked out: the server lets the client in
    void CheckFullAuth()
    {
        // The fullAuth guard makes VerifiedClientConnect fire at most once. Clearing a flag
        // afterwards does not revoke access.
        if (!fullAuth && _appVersionVerified && _serverVersionVerified)
        {
            fullAuth = true;
            NetBench.globalNetBench.VerifiedClientConnect(id);
        }
    }

    //Relayed state updates go out in the order they came (the queue holds the newest first)
    public void DeliverForcedRelayQue()
    {
        // Walks from Last back to First, which reverses the queue's stored order when sending.
        for (LinkedListNode<NetBenchPacket> n = forcedRelayQue.Last; n != null; n = n.Previous)
        {
            NetBench.globalNetBench.SendUnreliable(n.Value, id);
        }
        forcedRelayQue.Clear();
    }

    public static void Remove(Dictionary<int, NetBenchClient> clients, int id, NetBench netBench)
    {
        // Only the dictionary entry is removed; an id that is not present is simply ignored.
        clients.Remove(id);
    }
}

public class BannedClient
{
    public string ip;
}
