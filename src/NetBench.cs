/*
 * Runs either a relay server or a client over Unity's low-level NetworkTransport API, with an
 * IMGUI panel for hosting, joining, kicking, banning and managing allowed versions. Each frame,
 * Update drains every pending transport event and passes it to OnConnect, OnData or OnDisconnect.
 * It then flushes each client's forced relay queue and up to ten queued file packets. OnData
 * decodes packets with NetBenchPacket.Inflate and acts by message type. The server (local
 * connection index 0) hands out and relays persistent data units (PDUs), relays data within the
 * sender's shard and checks versions. A client records its own state and appends packets to
 * dataPackets, which LateUpdate empties when autoPurgePackets is set. On a server, ShutDown writes
 * settings and PDUs to lastsession.json, which Start reads back so the UI can offer to restore
 * them.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.Networking;
using UnityEngine.Networking.Types;


using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;

/// <summary>
/// Unity calls Start, Update, LateUpdate, OnGUI and OnDestroy on this component; all networking
/// state lives in its fields.
/// </summary>
public class NetBench : MonoBehaviour {
    /// <summary>
    /// Clients send this string in GiveServerVersion and the server compares it exactly; any
    /// difference gets the client disconnected.
    /// </summary>
    string _version = "0.2.6";
	/// <summary>
	/// Created lazily by serverInfo with a default session name and an empty password; Restore
	/// previous session replaces it outright.
	/// </summary>
	private NetBenchServerInfo _serverInfo;

    /// <summary>
    /// Filled from lastsession.json in Start, or rebuilt by ShutDown on a server; while it is
    /// non-null the host panel offers the restore button.
    /// </summary>
    public SessionInfo lastSession { get; set; }

	public NetBenchServerInfo serverInfo
	{
		get
		{
			// An empty admin password means RQusConvArray is never granted, because that check
			// also requires a non-empty string.
			if (_serverInfo == null) {
				_serverInfo = new NetBenchServerInfo ();
				_serverInfo.sessionName = "NetBench Session";
				_serverInfo.adminPassword = string.Empty;
			}

			return _serverInfo;
		}
	}

	/// <summary>
	/// Holds copies of relayed packets that arrived on the file channel. Update sends at most ten
	/// of them per frame and drops each one once it is sent or fails with any error other than
	/// NoResources.
	/// </summary>
	private LinkedList<NetBenchPacket> _forcedFileRelay = null;

	public LinkedList<NetBenchPacket> forcedFileRelay
	{
		get
		{
			if (_forcedFileRelay == null) {
				_forcedFileRelay = new LinkedList<NetBenchPacket> ();
			}

			return _forcedFileRelay;
		}
	}

	/// <summary>
	/// The Ban button adds to this list. OnConnect refuses a new connection whose IP string matches
	/// an entry exactly.
	/// </summary>
	private LinkedList<BannedClient> _bannedClients = null;

	public LinkedList<BannedClient> bannedClients
	{
		get
		{
			if (_bannedClients == null) {
				_bannedClients = new LinkedList<BannedClient> ();
			}

			return _bannedClients;
		}
	}

	public string version
	{
		get { return _version; }
	}

	/// <summary>
	/// Inbound packets for the rest of the program. OnData adds to it (mostly on the client side)
	/// and every DisconnectEvent adds a ConnTerminated packet. LateUpdate clears it, and ShutDown
	/// sets the field to null so the next access starts a new list.
	/// </summary>
	private LinkedList<NetBenchPacket> _dataPackets = null;
	public LinkedList<NetBenchPacket> dataPackets
	{
		get
		{
			if (_dataPackets == null) {
				_dataPackets = new LinkedList<NetBenchPacket>();
			}

			return _dataPackets;
		}
	}

	/// <summary>
	/// On the server the key is the transport connection id. On a client the keys are the ids
	/// announced in NewClient, plus the server connection added by OnConnect.
	/// </summary>
	private Dictionary<int, NetBenchClient> _clients = null;
	public Dictionary<int, NetBenchClient> clients
	{
		get
		{
			if (_clients == null) {
				_clients = new Dictionary<int, NetBenchClient>();
			}

			return _clients;
		}
	}

	/// <summary>
	/// On the server, ids come from persistentDataLastIndexUsed. PersistentDataPatch moves a
	/// patched entry to the front, so lookups and the saved session order begin with the most
	/// recently patched entries.
	/// </summary>
	private LinkedList<NetBenchPersistentData> _persistentData = null;
	public LinkedList<NetBenchPersistentData> persistentData
	{
		get
		{
			if (_persistentData == null) {
				_persistentData = new LinkedList<NetBenchPersistentData>();
			}

			return _persistentData;
		}
	}

	/// <summary>
	/// Incremented before each assignment, so the first AllocationRequest gets id 1, the second
	/// gets id 2, and so on.
	/// </summary>
	public int persistentDataLastIndexUsed = 0;

	public LinkedList<string> appVersions = null;	//This is the list of all app versions that are allowed to connect
													//if appVersions is null, this will be auto-filled by the first machine
													//that connects to the server.
													//After it has been autofilled, no other versions will be allowed
													//unless they are added by hand

	public static NetBench globalNetBench;

	/// <summary>
	/// The host id returned by AddHost in Join or ServerStart, and -1 before that. The server also
	/// uses it as its own address: a Data packet with to equal to this value is addressed to the
	/// server itself.
	/// </summary>
	int ID_Host = -1;

	/// <summary>
	/// ServerStart sets this to 0 and Join sets it to the value returned by Connect. Every role
	/// check in this class treats 0 as server and any other value as client.
	/// </summary>
	private int _localConnectionIndex = -1;
	public int localConnectionIndex { get { return _localConnectionIndex; } }

    /// <summary>
    /// Set from the IDget packet. On a client, Data packets are kept only when their to field
    /// matches this value.
    /// </summary>
    private int _myClientID = -1;
    public int myClientID { get { return _myClientID; } }

	/// <summary>
	/// Becomes true when the server's FullAuth packet arrives; ShutDown resets it.
	/// </summary>
	private bool _fullAuthLocal = false;
	public bool fullAuthLocal { get { return _fullAuthLocal; } }

	private int _myShardChannel = -1;
	public int myShardChannel
	{ 
		get { return _myShardChannel; }
		// Setting -1 logs an error. ShutDown writes the backing field directly, so a normal
		// shutdown does not log it.
		set
		{
			if (value == -1) {
				Debug.LogError ("Disconnected");
			}

			_myShardChannel = value; 
		}
	}

    public int myClientRank = 0;

    public bool listServer = false;

    /// <summary>
    /// Only the GiveGameVersion handling reads this flag, so clients that already passed that check
    /// stay connected when it is turned on.
    /// </summary>
    public bool blockIncomingConnections = false;

    /// <summary>
    /// Channel indices, assigned in Start in the order AddChannel is called: Reliable 0,
    /// ReliableFile 1, ReliableStateUpdate 2, UnreliableSequenced 3, UnreliableStateUpdate 4.
    /// </summary>
    public byte m_Channel_Reliable;
    public byte m_Channel_ReliableStateUpdate;
    public byte m_Channel_UnreliableSequenced;
    public byte m_Channel_UnreliableStateUpdate;

    public byte m_Channel_ReliableFile;

    /// <summary>
    /// Built in Start with 64 default connections. OnData reads a channel's QoS type back from its
    /// DefaultConfig.
    /// </summary>
    HostTopology m_HostTopology;
    [Space]
    public bool logEvents = false;

    /// <summary>
    /// Counts the Receive calls made in the last Update, including the final call that returns
    /// Nothing.
    /// </summary>
    int queSize = 0;

    bool _running = false;

    public bool autoPurgePackets = true;

    [Space]
    public Mode mode;

    Vector2 scrollView;

	/// <summary>
	/// Log lines shown in the UI. Log drops the oldest line only when the count is already above
	/// 128, so the list peaks at 129 lines.
	/// </summary>
	LinkedList<string> stored = new LinkedList<string>();

    /// <summary>
    /// Incremented once for each relayed packet; the server panel resets it to 0 on every OnGUI
    /// pass.
    /// </summary>
    public int relayActivity = 0;

    /// <summary>
    /// When set, data that arrives on the StateUpdate channel is not sent on straight away but
    /// queued in the target client's forcedRelayQue, which Update tells each client to deliver.
    /// </summary>
    [Space]
    public bool forceSequencedRelay = true;

    public string myPublicIP;

	void LogScroll()
	{
		// An infinite y value makes the scroll view clamp to its bottom on the next layout pass,
		// so the newest line is visible.
		logPosition.y = float.PositiveInfinity;
	}

	public void Log(string st)
	{
		// With logEvents off, lines are discarded here; only the Debug.Log calls elsewhere still
		// reach the console.
		if (logEvents) {
			if (stored.Count > 128) {
				stored.RemoveFirst ();
			}

			stored.AddLast (st);

			// Delayed through Invoke so the scroll jump happens after the new line has been added
			// to the layout.
			Invoke ("LogScroll", 0.01f);
		}
	}

	bool addNewVersion = false;

	public bool running {get{ return _running; }}

	void Start()
	{
		// Shuts down and destroys any other instance, then takes its place. When no instance is
		// registered yet, nothing is assigned here; Update assigns globalNetBench on every frame
		// while running.
		if (globalNetBench != null)
		{
			if (globalNetBench != this)
			{
				globalNetBench.ShutDown ();
				Destroy (globalNetBench.gameObject);
				globalNetBench = this;
			}
		}

        // A read or parse failure only logs a message; lastSession then stays null and the restore
        // option is not shown.
        if(File.Exists(Application.dataPath + "/lastsession.json"))
        {
            try
            {
                lastSession = JsonUtility.FromJson<SessionInfo>(File.ReadAllText (Application.dataPath + "/lastsession.json"));
            }
            catch
            {
                Log("lastsession.json file found, but could not be read!");
            }
        }
        

        // The channel order here fixes the indices stored in the m_Channel fields. Peers must
        // build the same layout for channel ids to mean the same thing on both sides.
        ConnectionConfig config = new ConnectionConfig();

        m_Channel_Reliable = config.AddChannel(QosType.ReliableSequenced);
        m_Channel_ReliableFile = config.AddChannel(QosType.ReliableSequenced);	//But for files!
        m_Channel_ReliableStateUpdate = config.AddChannel(QosType.ReliableStateUpdate);

        m_Channel_UnreliableSequenced = config.AddChannel(QosType.UnreliableSequenced);
        m_Channel_UnreliableStateUpdate = config.AddChannel(QosType.StateUpdate);

        // Value in milliseconds: a peer that stays silent for 10 seconds is reported as
        // disconnected.
        config.DisconnectTimeout = 10000;
        

        m_HostTopology = new HostTopology(config, 64);

        
	}

    void Update()
    {
		if (_running) {
			globalNetBench = this;

			int hostID, connectionId, channelId;

			// One buffer is reused for every event in this frame. OnData copies out only
			// receivedSize bytes before the next Receive overwrites it.
			byte[] recData = new byte[1024];

			int receivedSize;

			byte error;

			NetworkEventType recNetEvent = NetworkEventType.Nothing;

			queSize = 0;

			// Loops until Receive returns Nothing, so every queued event is handled in this same
			// frame rather than one event per frame.
			do {
				queSize ++;
				recNetEvent = NetworkTransport.Receive (out hostID, out connectionId, out channelId, recData, recData.Length, out receivedSize, out error);

				switch (recNetEvent) {
				case NetworkEventType.ConnectEvent:

					OnConnect (hostID, connectionId, (NetworkError)error);

					break;
				case NetworkEventType.DataEvent:

					OnData (hostID, connectionId, channelId, recData, receivedSize, (NetworkError)error);

					break;
				case NetworkEventType.Nothing:
					break;
				case NetworkEventType.DisconnectEvent:

					OnDisconnect (hostID, connectionId, (NetworkError)error);

					// Both roles queue a ConnTerminated packet for each disconnect, after
					// OnDisconnect has updated the client table.
					NetBenchPacket kickOut = new NetBenchPacket ();
					kickOut.msgType = NetBenchPacket.MessageType.ConnTerminated;

					dataPackets.AddLast (kickOut);

					break;
				default:
					Debug.LogError ("Unknown network message type received: " + recNetEvent);
					break;
				}
			} while(recNetEvent != NetworkEventType.Nothing);

            foreach (NetBenchClient c in clients.Values)
			{
				c.DeliverForcedRelayQue ();
			}

			LinkedList<NetBenchPacket> garb = null;
			int rc = 0;

			// Example: if the third send returns NoResources, rc becomes 11 and the loop ends at
			// the next item. The first two packets are removed and the third waits for next frame.
			// Any other error drops the packet without counting it toward the ten.
			foreach (NetBenchPacket p in forcedFileRelay)
			{
				if (rc < 10) {
					NetworkError er = NetworkError.Ok;
					er = SendReliableFile (p, p.to);

					switch (er)
					{
					case NetworkError.Ok:
						rc ++;

						if (garb == null) {
							garb = new LinkedList<NetBenchPacket> ();
						}
						garb.AddLast (p);
						break;
					case NetworkError.NoResources:
						rc = 11;
						break;
					default:

						if (garb == null) {
							garb = new LinkedList<NetBenchPacket> ();
						}
						garb.AddLast (p);

						break;
					}
				} else {
					break;
				}
			}

			// Removal waits until after the foreach, because changing a LinkedList while
			// enumerating it throws InvalidOperationException.
			if (garb != null) {
				foreach (NetBenchPacket p in garb) {
					forcedFileRelay.Remove (p);
				}
			}
		}
    }

	public string requiredAdminPassword { get { return adminPassword; } }
    
	/// <summary>
	/// A server clears dataPackets every frame. A client keeps collecting packets until myClientID
	/// is assigned, so the frame that handles IDget clears everything gathered up to that point.
	/// When not running, the list is always cleared.
	/// </summary>
	void LateUpdate()
	{
		if (autoPurgePackets) {
			if (running) {
				switch (mode) {
				case Mode.Server:
					if (dataPackets.Count > 0) {
						dataPackets.Clear ();
					}
					break;
				case Mode.Client:

					if (myClientID != -1) {
						if (dataPackets.Count > 0) {
							dataPackets.Clear ();
						}
					}
					break;
				}
			} else {
				if (dataPackets.Count > 0) {
					dataPackets.Clear ();
				}
			}
		}
	}

	
	

    /// <summary>
    /// Fires on both roles. On a client it reports the connection to the server, which is then
    /// added to clients without the ban and ID steps.
    /// </summary>
    void OnConnect(int hostID, int fromID, NetworkError error)
    {
		string log = "OnConnect(hostId = " + hostID + ", connectionId = " + fromID + ", error = " + error.ToString() + ")";

		Log (log);

		string clientIP = string.Empty;
		int port = 0;
		NetworkID nID;
		NodeID noID;
		byte node;

		NetworkTransport.GetConnectionInfo (hostID, fromID, out clientIP, out port, out nID, out noID, out node);

		Log ("IP detected: " + clientIP);

		bool joinThis = true;

		// Server only: a banned IP is disconnected at once and never enters clients.
		if (_localConnectionIndex == 0) {
			foreach (BannedClient bC in bannedClients) {
				if (bC.ip == clientIP)
				{
					joinThis = false;
				}
			}

			if (joinThis) {
				// The new client's id is its connection id on the server. Because the channel is
				// reliable sequenced, IDget arrives before the PDU snapshots that follow, and each
				// snapshot carries its PDU id in from.
				NetBenchPacket provideID = new NetBenchPacket ();
				provideID.msgType = NetBenchPacket.MessageType.IDget;
				provideID.from = fromID;

				SendReliable (provideID, fromID);

				foreach (NetBenchPersistentData d in persistentData) {
					provideID = new NetBenchPacket ();
					provideID.msgType = NetBenchPacket.MessageType.CompletePersistentData;
					provideID.data1 = SerializeData(d).ToArray();
					provideID.from = d.id;

					SendReliable (provideID, fromID);
				}
			} else {
				byte bErr = 0;

				NetworkTransport.Disconnect (ID_Host, fromID, out bErr);
			}
		}

		if (joinThis) {
			clients.Add (fromID, new NetBenchClient () { id = fromID, ip = clientIP });

			Debug.Log (log);
		} else {
			Log ("Blacklisted client denied access:");
			Log (clientIP);
		}
    }

	/// <summary>
	/// Server only, and not called from this class. It sends FullAuth to the new client, then
	/// exchanges NewClient both ways with every other client whose app and server versions are both
	/// verified. It checks no flags on the new client and does not set its fullAuth, which Data
	/// relay requires.
	/// </summary>
	public void VerifiedClientConnect(int fromID)
	{
		if (_localConnectionIndex == 0) {
			NetBenchPacket fullAuth = new NetBenchPacket ();
			fullAuth.msgType = NetBenchPacket.MessageType.FullAuth;
			fullAuth.from = ID_Host;
			fullAuth.to = fromID;

			SendReliable (fullAuth, fromID);

			foreach (NetBenchClient c in clients.Values) {
				if (c.id != fromID && c.appVersionVerified && c.serverVersionVerified) {
					fullAuth = new NetBenchPacket (); 
					fullAuth.msgType = NetBenchPacket.MessageType.NewClient;
					fullAuth.from = fromID;

					SendReliable (fullAuth, c.id);

					fullAuth = new NetBenchPacket (); 
					fullAuth.msgType = NetBenchPacket.MessageType.NewClient;
					fullAuth.from = c.id;

					SendReliable (fullAuth, fromID);
				}
			}
		}
	}

    void OnDisconnect(int hostID, int fromID, NetworkError error)
    {
		string log = "OnDisconnect(hostId = " + hostID + ", connectionId = " + fromID + ", error = " + error.ToString() + ")";

		Log (log);

		NetBenchClient.Remove (clients, fromID, this);

		// NetBenchClient.Remove runs first, so the loop covers only the clients that remain; each
		// of them is told which connection left.
		if (_localConnectionIndex == 0) {
			foreach (NetBenchClient c in clients.Values) {
				NetBenchPacket notifyClientLeft = new NetBenchPacket (); 

				if (c.id != fromID) {
					notifyClientLeft.msgType = NetBenchPacket.MessageType.ClientQuit;
					notifyClientLeft.from = fromID;

					SendReliable (notifyClientLeft, c.id);
				}
			}
		}

		Debug.Log (log);
    }

    void OnData(int hostId, int fromID, int channelId, byte[] data, int size, NetworkError error)
    {
        // recData is the shared 1024-byte receive buffer, so only the received bytes are copied
        // into an array of exact size before Inflate.
        byte[] dummy = new byte[size];

        Buffer.BlockCopy(data, 0, dummy, 0, size);

        data = dummy;

        NetBenchPacket msg = NetBenchPacket.Inflate(data);

		if (_localConnectionIndex == 0) {
			msg.from = fromID;	//The server knows who sent it: a client's id is its connection
		}

        switch (msg.msgType)
        {
		
		///Client/Server requests
		case NetBenchPacket.MessageType.AllocationRequest:

			if (_localConnectionIndex == 0) {	//Server only!

				persistentDataLastIndexUsed ++;

				NetBenchPersistentData PDU = (NetBenchPersistentData)DeserializeData (msg.data1);

				PDU.id = persistentDataLastIndexUsed;

				persistentData.AddLast (PDU);

				NetBenchPacket giveID = new NetBenchPacket ();
				giveID.msgType = NetBenchPacket.MessageType.AllocationConfirm;
				giveID.to = fromID;
				giveID.data1 = SerializeData(PDU).ToArray();

				foreach (NetBenchClient cl in clients.Values)
				{
					Send (giveID, m_Channel_Reliable, cl.id);	//Generally don't use send reliable (if unsure). SendReliable is ONLY for messages between Mech3D Net and NetBench
				}

				Log ("Persistent data request from Client " + fromID);
				Log("Data ID given for request: " + persistentDataLastIndexUsed);
			}

			break;

		case NetBenchPacket.MessageType.AllocationConfirm:

			if (_localConnectionIndex == 0) {	//Server only!
				break;
			}


			NetBenchPersistentData confirmedPDU = (NetBenchPersistentData)DeserializeData (msg.data1);

			// A client records destinedId as the negated id, so a confirmed id of 5 is stored as
			// -5.
			confirmedPDU.destinedId = -confirmedPDU.id;

			persistentData.AddLast (confirmedPDU);

            dataPackets.AddLast (msg);

		break;

		case NetBenchPacket.MessageType.CompletePersistentData:
			
            // Only clients apply snapshots; the server is the source of them.
            if (_localConnectionIndex != 0)
            {
                if (msg.data1 != null)
                {
                    // Reconstruct the information
                    NetBenchPersistentData pdu = DeserializeData(msg.data1) as NetBenchPersistentData;

                    persistentData.AddLast(pdu);
                    dataPackets.AddLast(msg);
                }
            }	
		break;

		case NetBenchPacket.MessageType.PersistentDataPatch:

			// Layout: bytes 0 to 3 hold the PDU id and bytes 4 to 7 hold the array index, both
			// Int32 in the machine's byte order; the rest is the payload. Example: 20 bytes of
			// data1 give a 12-byte patch.
			if (msg.data1 != null && msg.data1.Length >= 8) {
				byte[] data1 = msg.data1;

				int from = -1;
				int array = -1;
				int lastShift = 0;
				byte[] patchData;

				from = System.BitConverter.ToInt32 (data1, lastShift);
				lastShift += 4;

				array = System.BitConverter.ToInt32 (data1, lastShift);
				lastShift += 4;

				patchData = new byte[data1.Length - lastShift];

				Array.Copy (data1, lastShift, patchData, 0, data1.Length - lastShift);

				NetBenchPersistentData change = null;

				foreach (NetBenchPersistentData d in persistentData) {
					if (d.id == from) {
						change = d;
						break;
					}
				}

				// An unknown PDU id changes nothing. An array index other than 0, 1 or 2 still
				// moves the PDU to the front without replacing any data.
				if (change != null) {
					switch (array) {
					case 0:
						change.data0 = patchData;
						Log ("Array 0 change for PDU " + change.id);

						break;
					case 1:
						change.data1 = patchData;
						break;
					case 2:
						change.data2 = patchData;
						break;
					}

					persistentData.Remove (change);
					persistentData.AddFirst (change);
                }
            }

			// The server relays the patch to every client except the sender, even when the patch
			// was too short to apply, and uses the channel it arrived on.
			if (_localConnectionIndex == 0) {
				byte cId = (byte)channelId;

				foreach (NetBenchClient c in clients.Values) {
					if (c.id != msg.from) {
						msg.to = c.id;
						Send (msg, cId, c.id);	//Backwards channeling!

						relayActivity++;
                    }
                }
			} else {
				dataPackets.AddLast (msg);
            }

			break;

		case NetBenchPacket.MessageType.PersistentDataRemove:
			
			// data1 holds a serialized int id. If no PDU has that id, the packet is still relayed
			// by the server or queued by a client.
			if (msg.data1 != null) {
				object boxedId = DeserializeData (msg.data1);

				if (boxedId != null) {
					int deletionID = (int)boxedId;

					NetBenchPersistentData pDU = null;

					foreach (NetBenchPersistentData d in persistentData) {
						if (d.id == deletionID) {
							pDU = d;
							break;
						}
					}

					if (pDU != null) {
						persistentData.Remove (pDU);
						Log ("Client " + fromID + " requesting deletion of PDU " + pDU);
					}

					if (_localConnectionIndex == 0) {
						byte cId = (byte)channelId;
                        
						foreach (NetBenchClient c in clients.Values) {
							if (c.id != msg.from) {
								msg.to = c.id;
								Send (msg, cId, c.id);	//Backwards channeling!

								relayActivity++;
                            }
                        }
					} else {
                        dataPackets.AddLast (msg);
					}
				}
			}

			break;

		case NetBenchPacket.MessageType.PersistentDataNuke:

			// Clears the list in either role. The server's Clear button sends this packet to every
			// client.
			persistentData.Clear ();

			if (_localConnectionIndex != 0) {
                dataPackets.AddLast(msg);
			}

			break;

			case NetBenchPacket.MessageType.RQusConvArray:
			// On a match the server replies GRarrayConvert. A wrong or empty password, or a
			// payload that is not a string, gets no reply at all.
			if (_localConnectionIndex == 0) {
				object o = DeserializeData(msg.data1);

				if (o is string) {
					string s = o as string;
					if (s == requiredAdminPassword && s != string.Empty) {
						NetBenchPacket go = new NetBenchPacket ();
						go.msgType = NetBenchPacket.MessageType.GRarrayConvert;

						Send(go, m_Channel_Reliable, fromID);
					}
				}
			}
			break;

			case NetBenchPacket.MessageType.GRarrayConvert:
			
            if (_localConnectionIndex != 0) {
                dataPackets.AddLast (msg);
			}
			break;

        //Server side
        case NetBenchPacket.MessageType.Data:
			
            if (_localConnectionIndex == 0)
            {
                //Pass the data along

                if (msg.to == ID_Host)
                {
                    Log("Direct data received from connection " + msg.from);
                }
                else
                {
                    byte cId = (byte)channelId; //channelId refers to the channel in which we received the packet. We load it to use it for resending
		
					bool unseqFromSeq = false;

					// Only data that arrived on the StateUpdate channel is diverted. Every other
					// channel is relayed on the channel it came in on.
					if (forceSequencedRelay) {
						QosType q = m_HostTopology.DefaultConfig.GetChannel ((byte)channelId);

						if (q == QosType.StateUpdate)
						{
							cId = m_Channel_UnreliableSequenced;
							unseqFromSeq = true;
						}
					}

					NetBenchClient from = null;

					clients.TryGetValue (msg.from, out from);

					// Only senders with fullAuth are relayed; data from other senders is dropped
					// without a log entry.
					if (from != null && from.fullAuth) {

						// A to value of -2 broadcasts to every other fullAuth client on the
						// sender's shard. Since msg.to is rewritten for each target, queued
						// entries get MakeCopy. Send compresses at once, so later changes to
						// msg.to do not affect bytes already sent.
						if (msg.to == -2) {
							foreach (NetBenchClient c in clients.Values) {
								if (c.id != msg.from && c.fullAuth && from.shardChannel == c.shardChannel) {
									msg.to = c.id;

									if (cId == m_Channel_ReliableFile) {
										forcedFileRelay.AddLast (msg.MakeCopy());
									} else {
										if(!unseqFromSeq)
										{
											Send (msg, cId, c.id);
										}
										else
										{
											c.forcedRelayQue.AddFirst(msg.MakeCopy());
										}
									}
									relayActivity++;
                                }
                            }

						} else {
							
							// For a single target, the loop stops at the first client whose id
							// matches, whether or not the shards matched. relayActivity counts the
							// attempt even when no target is found.
							foreach (NetBenchClient c in clients.Values) {
								if (c.id != msg.from && c.fullAuth && c.id == msg.to) {
									if(from.shardChannel == c.shardChannel)
									{
							
										if (cId == m_Channel_ReliableFile) {
											forcedFileRelay.AddLast (msg.MakeCopy());
										} else {
											if(!unseqFromSeq)
											{
												Send (msg, cId, msg.to);
											}
											else
											{
												// The message is not reused after this branch, so
												// the original object is queued without a copy.
												c.forcedRelayQue.AddFirst(msg);
											}
										}
                                    }
									break;
								}
							}

							relayActivity++;
						}
                    }
                }
			}
			else
			{
				// A client keeps only data addressed to its own id.
				if(msg.to == _myClientID)
				{
                    Log(m_HostTopology.DefaultConfig.GetChannel((byte)channelId) + " data received from connection " + msg.from);
				dataPackets.AddLast (msg);
				}
			}
			break;
        
		//To the rest of us
		case NetBenchPacket.MessageType.NewClient:
			
            // Any stale entry is removed first, because Dictionary.Add throws on a duplicate key.
            NetBenchClient.Remove (clients, msg.from, this);

			clients.Add (msg.from, new NetBenchClient{ id = msg.from});

			Log ("Client " + msg.from + " joined");

			dataPackets.AddLast (msg);

			break;

		case NetBenchPacket.MessageType.SetShard:	//Or unidirectional shard, or -1 to disconnect
		case NetBenchPacket.MessageType.SetShardUnidirectional:

            NetBenchClient cshard = null;

			clients.TryGetValue (msg.from, out cshard);

			if (cshard != null) {
				try{
					// The cast throws if data1 does not hold an int, and the catch below logs
					// that. On the server msg.from is the sender's connection, so a client can set
					// only its own shard.
					cshard.shardChannel = (int)DeserializeData( msg.data1);

					if (_localConnectionIndex == 0) {
                        // A to value of -1 updates the server's record only. For -2, to is set to
                        // each recipient and then restored, so the following iterations still see
                        // a broadcast.
                        if (msg.to != -1) {
							foreach (NetBenchClient c in clients.Values) {
								if (c != cshard) {
									if (msg.to == -2) {
										msg.to = c.id;

										SendReliable (msg, c.id);	//ALWAYS to m_Channel_Reliable

										msg.to = -2;
									} else {
										if (c.id == msg.to) {
											SendReliable (msg, c.id);	//Both updates and unidir shardings are automatic

											if (msg.msgType == NetBenchPacket.MessageType.SetShardUnidirectional) {
												Log (cshard.id + " to " + c.id + ": I'm on shard " + cshard.shardChannel);
											}
										}
									}
								}
							}

							if (msg.msgType == NetBenchPacket.MessageType.SetShard) {
								Log (cshard.id + " to all: I'm on shard " + cshard.shardChannel);
							}
						}
					} else {
                        dataPackets.AddLast (msg);
					}
				}catch{
					Log("Error: Wrong data as shard setup ID");
				}
			}
			else
			{
				Log("Error: No client found for shard setup request!");
			}

			break;

		case NetBenchPacket.MessageType.ClientQuit:
			
            NetBenchClient.Remove (clients, msg.from, this);

			Log ("Client " + msg.from + " removed");

			dataPackets.AddLast (msg);
			break;

		case NetBenchPacket.MessageType.IDget:

            // Client only: the id comes from the from field the server filled in. The reply goes
            // to connection 1, the default destiny of the send methods.
            if(_localConnectionIndex != 0)
            {
                _myClientID = msg.from;
				Log("Local client ID set to " + _myClientID);

                dataPackets.AddLast(msg);

				NetBenchPacket k = new NetBenchPacket ();

				k.msgType = NetBenchPacket.MessageType.GiveServerVersion;
				k.from = _myClientID;
				k.to = ID_Host;

				k.data1 = System.Text.Encoding.ASCII.GetBytes(version);

				SendReliable (k, 1);
			}
			break;

		case NetBenchPacket.MessageType.GiveServerVersion:

			if (_localConnectionIndex == 0) {
                
				if (msg.data1 != null) {
                    string cVersion = System.Text.Encoding.ASCII.GetString(msg.data1);

					// The comparison is exact and ordinal, so "0.2.6" and "0.2.6 " do not match.
					if (cVersion == version) {
						NetBenchClient client = null;
						clients.TryGetValue(fromID, out client);

						if (client != null) {
							Log("Client " + fromID + " server version match! (" + cVersion + ")");

							client.serverVersionVerified = true;
						}
					} else {
						Log("ERROR: Client " + fromID + " server version mismatch! (" + cVersion + ")");

                        byte kError;
                        NetworkTransport.Disconnect(ID_Host, fromID, out kError);
					}
				}
			}

			break;
		case NetBenchPacket.MessageType.FullAuth:

            if (_localConnectionIndex != 0) {
                _fullAuthLocal = true;
				dataPackets.AddLast (msg);

			}
			break;

        case NetBenchPacket.MessageType.GiveGameVersion:
                
			if (_localConnectionIndex == 0 && msg.data1 != null) {
                string cVersion = System.Text.Encoding.ASCII.GetString(msg.data1);

				bool acceptVersion = false;

				if(appVersions != null)
				{
					foreach(string k in appVersions)
					{
						if(k == cVersion)
						{
							acceptVersion = true;
							break;
						}
					}
				}

				// Example: with no list, the first client's "1.2" creates the list {"1.2"} and is
				// accepted. A later "1.3" is rejected and disconnected. The list is filled even
				// when incoming connections are blocked.
				if (!acceptVersion && appVersions == null) {	//Create new list if none have been created yet
					appVersions = new LinkedList<string> ();

					appVersions.AddLast (cVersion);

					acceptVersion = true;
				}

				if (!blockIncomingConnections) {
					if (acceptVersion) {
						NetBenchClient client = null;
						clients.TryGetValue(fromID, out client);

						if (client != null) {
							Log("Client " + fromID + " app version match! (" + cVersion + ")");

							client.appVersionVerified = true;
						}
					} else {
						Log("ERROR: Client " + fromID + " app version mismatch! (" + cVersion + ")");

                        byte kError;
                        NetworkTransport.Disconnect(ID_Host, fromID, out kError);
					}
				} else {
					Log("Client " + fromID + " rejected. Incoming connections blocked.");

                    byte kError;
                    NetworkTransport.Disconnect(ID_Host, fromID, out kError);
				}
			}

			break;
        }
    }

    /// <summary>
    /// Objects that are not NetBenchPacket are ignored without any log entry. Send errors are
    /// logged, not returned.
    /// </summary>
    public void SendReliable(object obj, int destiny = 1)
    {
        if (obj != null)
        {
            if(obj is NetBenchPacket)
            {
                NetBenchPacket pack = obj as NetBenchPacket;

                byte error;

                byte[] data = pack.Compress();

                NetworkTransport.Send(ID_Host, destiny, m_Channel_Reliable, data, data.Length, out error);

				if (error != 0) {
					Log ("Message send error: " + (NetworkError)error);
				}
            }
        }
    }

	/// <summary>
	/// Returns Ok when obj is null or not a packet, and Update then treats that entry as sent and
	/// removes it.
	/// </summary>
	public NetworkError SendReliableFile(object obj, int destiny = 1)
	{
		byte error = 0;

		if (obj != null)
		{
			if(obj is NetBenchPacket)
			{
				NetBenchPacket pack = obj as NetBenchPacket;

				byte[] data = pack.Compress();

				NetworkTransport.Send(ID_Host, destiny, m_Channel_ReliableFile, data, data.Length, out error);
			}
		}

		return (NetworkError)error;
	}

    /// <summary>
    /// Uses the UnreliableSequenced channel, on which a late packet is dropped rather than
    /// delivered out of order.
    /// </summary>
    public void SendUnreliable(object obj, int destiny = 1)
    {
        if (obj != null)
        {
            if (obj is NetBenchPacket)
            {
                NetBenchPacket pack = obj as NetBenchPacket;

                byte error;

                byte[] data = pack.Compress();

                NetworkTransport.Send(ID_Host, destiny, m_Channel_UnreliableSequenced, data, data.Length, out error);

				if (error != 0) {
					Log ("Message send error: " + (NetworkError)error);
				}
            }
        }
    }

	//Because a lot of packets can accumulate, this function sends ONLY THE LAST SENT PACKET for unreliable updates.

	public void SendUnreliableOnlyLast(object obj, int destiny = 1)
	{
		if (obj != null)
		{
			if (obj is NetBenchPacket)
			{
				NetBenchPacket pack = obj as NetBenchPacket;

				byte error;

				byte[] data = pack.Compress();

				NetworkTransport.Send(ID_Host, destiny, m_Channel_UnreliableStateUpdate, data, data.Length, out error);

				if (error != 0) {
					Log ("Message send error: " + (NetworkError)error);
				}
			}
		}
	}

	/// <summary>
	/// Uses the ReliableStateUpdate channel, which reliably delivers only the newest of the pending
	/// messages.
	/// </summary>
	public void SendReliableOnlyLast(object obj, int destiny = 1)
	{
		if (obj != null)
		{
			if (obj is NetBenchPacket)
			{
				NetBenchPacket pack = obj as NetBenchPacket;

				byte error;

				byte[] data = pack.Compress();

				NetworkTransport.Send(ID_Host, destiny, m_Channel_ReliableStateUpdate, data, data.Length, out error);

				if (error != 0) {
					Log ("Message send error: " + (NetworkError)error);
				}
			}
		}
	}

	/// <summary>
	/// The server relay paths pass the channel the packet arrived on, so forwarded traffic keeps
	/// its QoS.
	/// </summary>
	public void Send(object obj, byte channel, int destiny = 1)
	{
		if (obj != null)
		{
			if (obj is NetBenchPacket)
			{
				NetBenchPacket pack = obj as NetBenchPacket;

				byte error;

				byte[] data = pack.Compress();

				NetworkTransport.Send(ID_Host, destiny, channel, data, data.Length, out error);

				if (error != 0) {
					Log ("Message send error: " + (NetworkError)error);
				}
			}
		}
	}

	
	

	/// <summary>
	/// AddHost without a port binds any free local port. A connect error is only logged, and
	/// QuickJoin still marks the instance as running.
	/// </summary>
	public void Join(string uip, int uport)
	{
		ID_Host = NetworkTransport.AddHost(m_HostTopology);
		byte error;
		_localConnectionIndex = NetworkTransport.Connect (ID_Host, uip, uport, 0, out error);

		Log ("myConnection " + _localConnectionIndex);

        if (error != 0) {
			Log ("Error: " + (NetworkError)error);
				}
	}

	public void ServerStart(int uport)
	{
		ID_Host = NetworkTransport.AddHost(m_HostTopology, uport);
		// Setting 0 here is what switches every role check in OnData to server behaviour.
		_localConnectionIndex = 0;
	}

	

    public string hostPort = "54321";
	public string joinIP = "127.0.0.1";

    public bool showUI = true;
    public bool allowHosting = true;
    public bool allowJoining = true;

	string addingNewVersion = string.Empty;

	/// <summary>
	/// Starts at infinity so the log view opens scrolled to the bottom.
	/// </summary>
	Vector2 logPosition = new Vector2 (0, float.PositiveInfinity);

	/// <summary>
	/// Unity can call OnGUI several times per frame for layout and input events, so the button
	/// actions and the relayActivity reset here may run more than once per frame.
	/// </summary>
	void OnGUI()
	{
		if (showUI) {
			GUILayout.BeginHorizontal ();

			GUILayout.BeginVertical ();
			GUILayout.Space (24);
			GUILayout.Label ("NetBench " + version);

			if (allowHosting) {
				GUILayout.BeginHorizontal ();
				GUILayout.Label ("Your intranet LAN IP is:");
				GUILayout.TextField (Network.player.ipAddress);
				GUILayout.EndHorizontal ();
			}

            GUILayout.Space (24);

			if (!running) {

                
                
                if (allowHosting) {
					GUILayout.BeginHorizontal ();
					GUILayout.Label ("Session name:");
					serverInfo.sessionName = GUILayout.TextField (serverInfo.sessionName, 25, GUILayout.MinWidth (128));
					GUILayout.EndHorizontal ();

					GUILayout.BeginHorizontal ();
					GUILayout.Label ("Admin password:");
					serverInfo.adminPassword = GUILayout.PasswordField (serverInfo.adminPassword, '*', GUILayout.MinWidth (128));
					GUILayout.EndHorizontal ();

		            if (listServer)
		            {
		                string desc = "As the internet grows in complexity and stupidity over time, trivial things such as obtaining your own public IP address have become unecessarily complicated tasks that require an absurd amount of poopsocking. Basically, you need someone on the outside to tell you what IP you are, or go through a hell of unreliable and shady implementation in order to automate the process.\n\nWebsites such as whatismyip.com will give you the IP address that you need in order to register this server, which you input on the field below.";
		                GUILayout.TextArea(desc, GUILayout.Width(512));

		                GUILayout.BeginHorizontal();
		                GUILayout.Label("Listed IP of this server:");
		                myPublicIP = GUILayout.TextField(myPublicIP, GUILayout.MinWidth(128));
		                GUILayout.EndHorizontal();
		            }

					GUILayout.BeginHorizontal ();
					GUILayout.Label ("Host port:");
					hostPort = GUILayout.TextField (hostPort, 25, GUILayout.MinWidth (64));

					if (GUILayout.Button ("Host server")) {
						int iPort = 8888;

						// A port that is not a number falls back to 8888. _serverInfo is non-null
						// here because the serverInfo getter already ran for the session name
						// field above.
						if (!int.TryParse (hostPort, out iPort)) {
							iPort = 8888;
						}
						NetworkTransport.Init ();
						ServerStart (iPort);

						_serverInfo.port = iPort;
						mode = Mode.Server;
						_running = true;
					}
					GUILayout.EndHorizontal ();

					if (lastSession != null) {
						GUILayout.Space (24);

						GUILayout.Label ("Alternatively, you may right away restore\nyour previous session and all\nof its settings and PDU content");

						// Replaces the whole serverInfo, restarts on the saved port, then swaps in
						// the saved PDUs in their saved order.
						if (GUILayout.Button ("Restore previous session")) {
							_serverInfo = lastSession.serverInfo;

							hostPort = lastSession.serverInfo.port.ToString ();
							NetworkTransport.Init ();
							ServerStart (serverInfo.port);
							mode = Mode.Server;
							_running = true;

							persistentData.Clear ();
							foreach (NetBenchPersistentData d in lastSession.pduInfo) {
								persistentData.AddLast (d);
							}
						}
					}
				}

				if (allowJoining) {
					JoinUI ();
				}
				
			} else {
				switch (mode) {
				case Mode.Server:

					GUILayout.BeginVertical ();

					GUILayout.Label (serverInfo.sessionName);
					GUILayout.Label ("Hosting on port " + hostPort);

					if (!blockIncomingConnections) {
						if (GUILayout.Button ("Block new connections")) {
							blockIncomingConnections = true;
						}
					} else {
						if (GUILayout.Button ("Allow new connections")) {
							blockIncomingConnections = false;
						}
					}

					GUILayout.Space (12);

					GUILayout.Label ("Allowed application versions:");

					// With no list, the first client fills it automatically. The "+" button starts
					// editing with "0.0.0", and Done creates the list with that single entry.
					if (appVersions == null) {
						GUILayout.BeginHorizontal ();

						if (!addNewVersion) {
							GUILayout.Label ("Autodetect from first client");

							GUILayout.FlexibleSpace ();

							if (GUILayout.Button ("+")) {
								addNewVersion = true;
								addingNewVersion = "0.0.0";
							}
						} else {

							

							addingNewVersion = GUILayout.TextField (addingNewVersion, GUILayout.MinWidth (128));

							GUILayout.FlexibleSpace ();

							if (GUILayout.Button ("Done")) {
								addNewVersion = false;

								appVersions = new LinkedList<string> ();

								appVersions.AddLast (addingNewVersion);

								addingNewVersion = "Add new...";
							}
						}

						GUILayout.EndHorizontal ();
					} else {
						bool removeVersion = false;
						string toRemove = string.Empty;

						// Removal is allowed only when no clients are connected. Only the first
						// clicked entry is recorded, and it is removed after the loop because the
						// list can't change while it is being enumerated.
						foreach (string k in appVersions) {
							GUILayout.BeginHorizontal ();

							GUILayout.Label (k);

							GUILayout.FlexibleSpace ();

							if (GUILayout.Button ("-")) {

								if (clients.Count == 0) {
									if (!removeVersion) {
										removeVersion = true;
										toRemove = k;
									}
								} else {
									Log ("ERROR: All clients must quit this server\nbefore a version can be removed.");
								}
							}

							GUILayout.EndHorizontal ();
						}

						if (removeVersion) {
							appVersions.Remove (toRemove);
						}

						GUILayout.BeginHorizontal ();
						addingNewVersion = GUILayout.TextField (addingNewVersion, GUILayout.MinWidth (128));

						GUILayout.FlexibleSpace ();

						// Appends the field's current text as it stands, then resets the field to
						// "Add new...".
						if (GUILayout.Button ("Done")) {
							addNewVersion = false;

							appVersions.AddLast (addingNewVersion);

							addingNewVersion = "Add new...";
						}

						GUILayout.EndHorizontal ();
					}

					GUILayout.Space (12);
					GUILayout.BeginHorizontal ();
					GUILayout.BeginVertical ();

					GUILayout.BeginHorizontal ();
					GUILayout.Label ("Persistent data units (PDU) : " + persistentData.Count);

					GUILayout.FlexibleSpace ();

					// Clears the local list and sends PersistentDataNuke to each connected client
					// so they clear their lists too.
					if (GUILayout.Button ("Clear")) {
						persistentData.Clear ();

						NetBenchPacket resetPDU = new NetBenchPacket ();
						resetPDU.msgType = NetBenchPacket.MessageType.PersistentDataNuke;

						foreach (NetBenchClient c in clients.Values) {
							SendReliable (resetPDU, c.id);
						}
					}

					GUILayout.EndHorizontal ();

					GUILayout.EndVertical ();


					relayActivity = 0;

                    GUILayout.EndHorizontal ();

					GUILayout.EndVertical ();
					break;

				case Mode.Client:
					GUILayout.BeginVertical ();
					GUILayout.Label ("Connected to host on " + joinIP);

					foreach (NetBenchClient c in clients.Values) {
						if (c.id != this._myClientID) {
							if (GUILayout.Button ("Client " + c.id + " connected")) {
							}
						}
					}

					GUILayout.EndVertical ();
					break;
				}

				if (GUILayout.Button ("Disconnect")) {
					ShutDown ();
				}
			}

			GUILayout.EndVertical ();

			if (running) {
				switch (mode) {
				case Mode.Server:

					GUILayout.BeginVertical (GUI.skin.box);

					foreach (NetBenchClient c in clients.Values) {
						GUILayout.BeginHorizontal ();
						GUILayout.Label ("Client " + c.id + " " + c.ip);
						GUILayout.FlexibleSpace ();

						// Kick only disconnects. Ban also stores the IP, so later connections from
						// that address are refused in OnConnect.
						if (GUILayout.Button ("Kick")) {
							byte kError = 0;
							NetworkTransport.Disconnect (ID_Host, c.id, out kError);
						}

						if (GUILayout.Button ("Ban")) {
							byte kError = 0;
							NetworkTransport.Disconnect (ID_Host, c.id, out kError);

							BannedClient bClient = new BannedClient ();
							bClient.ip = c.ip;

							bannedClients.AddLast (bClient);

							Log ("IP banned: " + c.ip);
						}

						GUILayout.EndHorizontal ();
					}

					GUILayout.EndVertical ();

					break;
				case Mode.Client:
					break;

				}
			}

			GUILayout.BeginVertical ();

			logPosition = GUILayout.BeginScrollView (logPosition, GUI.skin.box);

			foreach (string g in stored) {
				GUILayout.Label (g);
			}

			GUILayout.EndScrollView ();

			GUILayout.EndVertical ();

			GUILayout.EndHorizontal ();
		}
	}

	public string adminPassword
	{
		get
		{
			return serverInfo.adminPassword;
		}
	}

	
	/// <summary>
	/// Set by the Join button in JoinUI. While true, ResetIPnPort leaves the user's IP and port
	/// fields as they are.
	/// </summary>
	public bool customUsed
	{ get; set;}

	public void JoinUI()
	{
		GUILayout.BeginHorizontal ();
		GUILayout.Label ("IP:");
		joinIP = GUILayout.TextField (joinIP, 25, GUILayout.MinWidth (128));
		GUILayout.Label ("Port:");
		hostPort = GUILayout.TextField (hostPort, 25, GUILayout.MinWidth (64));

		if (GUILayout.Button ("Join server")) {
			int iPort = 8888;

			// A port that is not a number falls back to 8888, the same as when hosting.
			if (!int.TryParse (hostPort, out iPort)) {
				iPort = 8888;
			}
			QuickJoin (joinIP, iPort);

            customUsed = true;
		}

		GUILayout.EndHorizontal ();
	}

	public void ResetIPnPort()
	{
		if (!customUsed) {
			joinIP = "127.0.0.1";
            hostPort = "54321";
		}
	}
	
	/// <summary>
	/// Marks the instance as running in client mode at once, before any ConnectEvent confirms the
	/// connection.
	/// </summary>
	public void QuickJoin(string tIP, int tPort)
	{
		joinIP = tIP;
		hostPort = tPort.ToString ();
		NetworkTransport.Init ();
		Join (tIP, tPort);
		mode = Mode.Client;
		_running = true;
	}

	public void ShutDown()
	{
		if (_running) {
			// Only a server saves a session. JsonUtility serializes serverInfo and a copy of the
			// PDU list in its current order.
			if (mode == Mode.Server) {
				lastSession = new SessionInfo ();

				lastSession.serverInfo = serverInfo;

				if (persistentData != null) {
					lastSession.pduInfo = new NetBenchPersistentData[persistentData.Count];
					persistentData.CopyTo (lastSession.pduInfo, 0);
				}

				File.WriteAllText (Application.dataPath + "/lastsession.json", JsonUtility.ToJson (lastSession));
			}

			_fullAuthLocal = false;
			_myClientID = -1;
			_myShardChannel = -1;

			clients.Clear ();
			stored.Clear ();

			byte error;
			// Both roles disconnect their own connection index and then shut down the transport,
			// so a later host or join must call NetworkTransport.Init again, as the UI buttons do.
			NetworkTransport.Disconnect (ID_Host, _localConnectionIndex, out error);
			NetworkTransport.Shutdown ();

			_running = false;

			clients.Clear ();
			persistentData.Clear ();
			_dataPackets = null;

			ResetIPnPort();
		}
	}

	void OnDestroy()
	{
		// The static reference is cleared first; ShutDown then still saves the session if a server
		// was running.
		globalNetBench = null;
		ShutDown ();
	}

	private BinaryFormatter _localFormatter;

	/// <summary>
	/// Created once and shared, with a binder that resolves only the PDU, int and string types.
	/// </summary>
	private BinaryFormatter localFormatter
	{
		get
		{
			if (_localFormatter == null) {
				_localFormatter = new BinaryFormatter ();
				_localFormatter.Binder = new SentTypesBinder ();
			}

			return _localFormatter;
		}
	}

	/// <summary>
	/// The stream is left positioned at its end; callers use ToArray, which copies the whole buffer
	/// regardless of the position.
	/// </summary>
	public MemoryStream SerializeData (object obj)
	{
		MemoryStream MemStream = new MemoryStream ();
		MemStream.Position = 0;
		localFormatter.Serialize (MemStream, obj);
		return MemStream;
	}
	
	/// <summary>
	/// Throws when the data names any type the binder does not accept. In this class, only the
	/// SetShard handling wraps this call in try/catch.
	/// </summary>
	public object DeserializeData (byte[] buffer)
	{
			MemoryStream MemStream = new MemoryStream (buffer);
			MemStream.Position = 0;
			object ReturnObject = localFormatter.Deserialize (MemStream);
			return ReturnObject;
	}

	public enum Mode
	{
		Server,
		Client
	}

	//Network data holds only what NetBench sends: a PDU, a shard/PDU id or a password
	class SentTypesBinder : SerializationBinder
	{
		/// <summary>
		/// assemblyName is ignored and types are matched only by full name; any other name throws
		/// SerializationException, which aborts the whole Deserialize call.
		/// </summary>
		public override Type BindToType (string assemblyName, string typeName)
		{
			foreach (Type t in new Type[] { typeof (NetBenchPersistentData), typeof (int), typeof (string) }) {
				if (t.FullName == typeName) {
					return t;
				}
			}

			throw new SerializationException ("Unexpected type in network data: " + typeName);
		}
	}
}
