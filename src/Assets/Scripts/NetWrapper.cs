/*
 * Consumes the packets NetBench has collected and applies them to the scene each frame. Update
 * first acts on each packet's message type: the version reply, join progress, shard changes,
 * disconnects and quits. Then, for any packet carrying data1, it splits off a four-byte DataType
 * and sends the payload to the sender's networked Mech or to a pending Variant in
 * incomingVariants. Variants are built in steps keyed by client ID: a header, then critical
 * records, armor and damage values, and finally CompileVariant spawns the mech. Shard membership
 * is announced through UpdateSceneShard, driven by worldID once networking has run for more than
 * one second.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Text;
using System.Collections.Generic;
using System;
using System.Linq;
using System.IO;

public class NetWrapper : MonoBehaviour
{
	public enum CompactDataType
	{
		None,
		MovementVectors,
		AimPoint,
		VerticalSpeed,
		PositionX,
		PositionY,
		PositionZ,
		Heat,
		TorsoTwist,
		VariantHeader,
		Critical,
	}

	public enum DataType
	{
		Vectors,
		CharProfileFinish,
		ShutDown,
		PowerUp,
		VariantData,
		CompileVariant,
		DamageData,
		GetUp,
		Destroyed,
		VariantArmor,
		VariantDamage,
		FireTriggerOn,
		FireTriggerOff,
		WeapSelect,
		IFF
	}

	/// <summary>
	/// Variants under construction, keyed by the sending client's ID. A new VariantHeader replaces
	/// an entry, and an entry is removed together with the client's mech when that client leaves
	/// the shard or quits.
	/// </summary>
	Dictionary<int, Variant> _incomingVariants = null;
	public Dictionary<int, Variant> incomingVariants
	{
		get
		{
			if (_incomingVariants == null)
			{
				_incomingVariants = new Dictionary<int, Variant>();
			}
			return _incomingVariants;
		}
	}

	public MainUI ui
	{
		get
		{
			return MainUI.mainUI;
		}
	}

	public Main reader //acquire master writer - for multiplayer
	{
		get
		{
			return Main.reader;
		}
	}

	public NetBench netBench
	{
		get
		{
			return reader.network;
		}
	}

	public bool networked
	{
		get
		{
			if (reader != null)
			{
				return reader.networked;
			}
			return false;
		}
	}

	/// <summary>
	/// Maps the loaded world name to a shard number: c1 to c4 give 1 to 4, c4b gives 5 and t1 gives
	/// 6. Any other name, or a null world, gives 0; a null reader gives -1.
	/// </summary>
	public int worldID
	{
		get
		{
			if (reader != null)
			{
				if (reader.world != null)
				{
					if (reader.cWorld == "c1")
					{
						return 1;
					}
					if (reader.cWorld == "c2")
					{
						return 2;
					}
					if (reader.cWorld == "c3")
					{
						return 3;
					}
					if (reader.cWorld == "c4")
					{
						return 4;
					}
					if (reader.cWorld == "c4b")
					{
						return 5;
					}
					if (reader.cWorld == "t1")
					{
						return 6;
					}
					return 0;
				}
				return 0;
			}
			return -1; //can't be
		}
	}
	/// <summary>
	/// Counts seconds spent networked. Shard checks start only after it passes one second, and it
	/// is reset to zero whenever networking is off, so each new session waits again.
	/// </summary>
	float startTimer; //you gotta wait for the right load for checking scene
	/// <summary>
	/// Set when a GRarrayConvert packet arrives; nothing in this class clears it.
	/// </summary>
	public bool admin = false;


	void Start()
	{

	}

	void Update()
	{
		if (networked)
		{
			//when first loaded up
			if (startTimer > 1f)
			{
				// Re-announces the shard whenever the loaded world differs from the channel last
				// sent. UpdateSceneShard stores worldID in myShardChannel, so for a client that
				// passes its checks this fires once per change.
				if (netBench.fullAuthLocal)
				{
					if (netBench.myShardChannel != worldID)
					{
						UpdateSceneShard();
					}
				}

			}
			else
			{
				startTimer += Time.deltaTime;
			}

			// Each queued packet is handled once here, and the whole queue is emptied after the
			// loop.
			foreach (NetBenchPacket pack in netBench.dataPackets)
			{

				// Until this client has been given an ID, only ConnTerminated is acted on, in the
				// else branch below.
				if (netBench.myClientID != -1)
				{
					switch (pack.msgType)
					{
						// Answers the ID assignment by reporting this build's version string as
						// ASCII bytes.
						case NetBenchPacket.MessageType.IDget:
							//give version
							netBench.SendReliable(new NetBenchPacket
							{
								msgType = NetBenchPacket.MessageType.GiveGameVersion,
								data1 = Encoding.ASCII.GetBytes(Application.version),
								from = netBench.myClientID
							});

							break;
						// Full authorization moves a joining UI on to launch preparation; other
						// stages are left alone.
						case NetBenchPacket.MessageType.FullAuth:
							if (ui != null)
							{
								if (ui.stage == MainUI.Stage.MultiplayerJoining)
								{
									ui.stage = MainUI.Stage.PrepareLaunch;
								}
							}
							break;
						case NetBenchPacket.MessageType.NewClient:
							//no implementation for your current scene - only when loading starts it becomes important
							break;
						// Both shard messages are handled alike, except that only SetShard
						// triggers a reply. A SetShardUnidirectional answer therefore never starts
						// another round.
						case NetBenchPacket.MessageType.SetShard:
						case NetBenchPacket.MessageType.SetShardUnidirectional:
							//null: server has disconnected or somehow sent erroneous set shard
							NetBenchClient sender = null;
							netBench.clients.TryGetValue(pack.from, out sender);

							// True when a mech is already bound to the sender's client data; in
							// that case no resync is sent.
							bool exists = false;
							foreach (Mech m in reader.mechs)
							{
								if (m.myNetworkController != null)
								{
									if (m.myNetworkController.myClientData == sender)
									{
										exists = true;
										break;
									}
								}
							}

							if (sender != null)
							{
								//set shard stuff
								int senderShard = sender.shardChannel;
								// Skipped while my own shard channel is still -1.
								if ((pack.from != netBench.myClientID) && (netBench.myShardChannel != -1)) //not me, can happen on sceneload
								{
									// Same shard and no mech yet for the sender: reply with my
									// shard to the sender alone, then push my player's variant and
									// full state to that sender only.
									if (netBench.myShardChannel == sender.shardChannel) //change of channel to mine
									{
										if (!exists && ((senderShard == netBench.myShardChannel)))
										{
											//begin synch in extreme detail

											//do my player things regardless of admin mode

											//announce first, so he's ready to start accepting packets
											if (pack.msgType == NetBenchPacket.MessageType.SetShard)
											{
												UpdateSceneShard(pack.from, true); //the sender has arrived, directing to him
											}

											//player things - send, for now
											if (reader.playerMech != null)
											{
												//send player variant
												reader.playerMech.SendVariant(pack.from);
												//send player attributes such as position, velocity etc
												reader.playerMech.SendMainStateBundle(pack.from, true);
											}
										}
									}
									else //shard change, this player is not in my sector in the end
									{
										//deal with destroying existing stuff, variants etc
										foreach (Mech m in reader.mechs)
										{
											// Different shard: any mech tied to the sender is
											// removed along with its pending variant. Unity
											// applies Destroy after the current frame's update,
											// not at once.
											if (m.validNetworkID == pack.from)
											{
												if (incomingVariants.ContainsKey(pack.from))
												{
													incomingVariants.Remove(pack.from);
												}
												Destroy(m.mNode.gameObject);
											}
										}
									}

								}
							}

							break;
						case NetBenchPacket.MessageType.AllocationConfirm:
							//this clientdata's variant should be approved, unless it changed after I first received it
							break;
						case NetBenchPacket.MessageType.CompletePersistentData:
						case NetBenchPacket.MessageType.PersistentDataPatch:
						case NetBenchPacket.MessageType.PersistentDataRemove:
						case NetBenchPacket.MessageType.PersistentDataNuke:
							//persistent messages don't get processed here since they're packet-based
							//they do exist for informative purposes, however.
							break;
						// With an ID assigned, a terminated connection only resets NetBench; the
						// no-ID case below also returns the UI to the menu.
						case NetBenchPacket.MessageType.ConnTerminated:
							//you got disconnected
							netBench.ShutDown(); //reset all statuses
							break;
						case NetBenchPacket.MessageType.ClientQuit:
							//destroy a client

							foreach (Mech m in reader.mechs)
							{
								// Removes every networked mech bound to the quitting client, plus
								// any variant still pending for it.
								if (m.controlMode == Mech.ControlMode.Networked)
								{
									if (m.myNetworkController != null)
									{
										if (m.myNetworkController.myClientData != null)
										{
											if (m.myNetworkController.myClientData.id == pack.from)
											{
												if (incomingVariants.ContainsKey(pack.from))
												{
													incomingVariants.Remove(pack.from);
												}
												Destroy(m.mNode.gameObject);
											}
										}
									}
								}
							}
							break;
						case NetBenchPacket.MessageType.GRarrayConvert:
							//this client toggled admin for himself
							admin = true;
							break;
					}

					// Any packet type that carries data1 is also decoded as custom data. The first
					// four bytes hold the DataType as an int and the rest is the payload, the
					// layout NBPCustomData.sequenced writes.
					if (pack.data1 != null)
					{
						NBPCustomData data = null;
						try
						{
							data = new NBPCustomData();

							byte[] intBytes = new byte[4];
							intBytes[0] = pack.data1[0];
							intBytes[1] = pack.data1[1];
							intBytes[2] = pack.data1[2];
							intBytes[3] = pack.data1[3];
							data.dType = (DataType)BitConverter.ToInt32(intBytes, 0);

							// The payload length is data1 minus the four type bytes; a 10-byte
							// data1 gives a 6-byte payload.
							data.data = new byte[pack.data1.Length - 4]; //4bytes
							Array.Copy(pack.data1, 4, data.data, 0, pack.data1.Length - 4);
						}
						catch
						{

						}

						if (data != null)
						{
							//locate client data
							Mech m = null;
							// Finds the networked mech owned by the sender. m stays null when none
							// exists, and several branches below then do nothing.
							foreach (Mech me in reader.mechs)
							{
								if (me.myNetworkController != null)
								{
									if (me.controlMode == Mech.ControlMode.Networked)
									{
										if (me.myNetworkController.myClientData != null)
										{
											if (me.myNetworkController.myClientData.id == pack.from)
											{
												m = me;
												break;
											}
										}
									}
								}
							}

							switch (data.dType)
							{
								case DataType.VariantData://custom variant array construct
								case DataType.Vectors://vectors array
									// Both types carry a SerializedBundle, a list of records that
									// each start with a four-byte CompactDataType followed by that
									// type's fields. Unsequence returns null when there are no
									// records, and null fails the type test.
									object aa = SerializedBundle.Unsequence(data.data);
									if (aa is byte[][])
									{
										byte[][] a = aa as byte[][];
										if (a != null)
										{
											foreach (byte[] b in a)
											{
												CompactDataType cdt = CompactDataType.None;
												int index = 0;
												// index walks through the record; each field moves
												// it on by its size, 4 for an int or float and 1 for
												// a bool.
												cdt = (CompactDataType)BitConverter.ToInt32(b, index);
												index += 4;
												switch (data.dType)
												{
													case DataType.Vectors:
														// Movement records are dropped unless the sender's
														// mech exists and is enabled.
														if ((m!= null) && m.enabled)
														{
															switch (cdt)
															{
																// Layout after the tag: speed target float, yaw
																// float, left bool, right bool, a record of 14 bytes
																// in all (4+4+4+1+1).
																case CompactDataType.MovementVectors:
																	m.mNode.speedTarget = BitConverter.ToSingle(b, index);
																	index += 4;

																	float rot = BitConverter.ToSingle(b, index);
																	index += 4;

																	// Yaw goes to both the slope direction and the node
																	// root. A failure is logged with the client ID, and
																	// the remaining records are still processed.
																	try
																	{
																		m.mNode.slopeDir.localEulerAngles = new Vector3(0, rot, 0); //node rotation

																		m.mNode.transform.localEulerAngles = new Vector3(0, rot, 0); //root rotation
																	}
																	catch
																	{
																		Debug.LogError("Can't set node rotation for client " + pack.from);
																	}

																	m.mNode.leftNeed = BitConverter.ToBoolean(b, index);
																	index += 1;

																	m.mNode.rightNeed = BitConverter.ToBoolean(b, index);
																	index += 1;

																	break;
																case CompactDataType.TorsoTwist:
																	m.torsoTwist.x = BitConverter.ToSingle(b, index);
																	index += 4;

																	m.torsoTwist.y = BitConverter.ToSingle(b, index);
																	index += 4;
																	break;
																// Three floats replace the aim point position, x
																// then y then z.
																case CompactDataType.AimPoint:
																	Vector3 v1 = m.aimPoint.position;
																	v1.x = BitConverter.ToSingle(b, index);
																	index += 4;
																	v1.y = BitConverter.ToSingle(b, index);
																	index += 4;
																	v1.z = BitConverter.ToSingle(b, index);
																	index += 4;

																	m.aimPoint.position = v1;
																	break;
																case CompactDataType.VerticalSpeed:
																	m.mNode.speedVertical = BitConverter.ToSingle(b, index);
																	index += 4;
																	break;
																case CompactDataType.Heat:
																	m.heat = BitConverter.ToSingle(b, index);
																	index += 4;
																	break;
																// Each position axis arrives as its own record. The
																// other two axes are kept from the current position
																// and the mech is teleported, so a full position
																// update takes three teleports.
																case CompactDataType.PositionX:
																	Vector3 v2 = m.mNode.transform.position;
																	v2.x = BitConverter.ToSingle(b, index);
																	index += 4;
																	m.mNode.TeleportToPosition(v2);
																	break;
																case CompactDataType.PositionY:
																	Vector3 v3 = m.mNode.transform.position;
																	v3.y = BitConverter.ToSingle(b, index);
																	index += 4;
																	m.mNode.TeleportToPosition(v3);
																	break;
																case CompactDataType.PositionZ:
																	Vector3 v4 = m.mNode.transform.position;
																	v4.z = BitConverter.ToSingle(b, index);
																	index += 4;
																	m.mNode.TeleportToPosition(v4);
																	break;
															}

														}

														break;
													case DataType.VariantData:
														switch (cdt)
														{
															// Starts a fresh Variant for the sender's chassis
															// and discards any pending one, so Critical records
															// must come after their header.
															case CompactDataType.VariantHeader:
																//create a variant
																NetBenchClient tempClientData = null;
																netBench.clients.TryGetValue(pack.from, out tempClientData);
																Mech.Chassis newChassis = (Mech.Chassis)BitConverter.ToInt32(b, index);
																index += 4;
																//create variant stuff
																if (tempClientData != null)
																{
																	Variant tempVar = null;
																	incomingVariants.TryGetValue(tempClientData.id, out tempVar);
																	if (tempVar != null)
																	{
																		incomingVariants.Remove(tempClientData.id);
																	}


																	tempVar = new Variant(newChassis, false);

																	incomingVariants.Add(tempClientData.id, tempVar);
																}
																break;
															// Layout after the tag: blueprint number (int), mech
															// part (int), custom int, three bools and two
															// floats, 23 bytes. Records for a client with no
															// pending variant are skipped.
															case CompactDataType.Critical:
																//custom variant data - need to iterate

																//search for variant
																NetBenchClient tempClientData2 = null;
																netBench.clients.TryGetValue(pack.from, out tempClientData2);

																if (tempClientData2 != null)
																{
																	Variant tempVar = null;
																	incomingVariants.TryGetValue(tempClientData2.id, out tempVar);
																	if (tempVar != null)
																	{
																		int critNumber = BitConverter.ToInt32(b, index);
																		index += 4;
																		Critical.MechPart newMechPart = (Critical.MechPart)BitConverter.ToInt32(b, index);
																		index += 4;
																		int cI1 = BitConverter.ToInt32(b, index);
																		index += 4;
																		bool cF1 = BitConverter.ToBoolean(b, index);
																		index += 1;
																		bool cF2 = BitConverter.ToBoolean(b, index);
																		index += 1;
																		bool cF3 = BitConverter.ToBoolean(b, index);
																		index += 1;
																		float cFL1 = BitConverter.ToSingle(b, index);
																		index += 4;
																		float cFL2 = BitConverter.ToSingle(b, index);
																		index += 4;
																		CriticalBlueprint newBlueprint = null;
																		// An unknown blueprint number leaves this switch,
																		// which drops just this record; the loop goes on
																		// with the next one.
																		if (!Main.vault.stockpile.TryGetValue(critNumber, out newBlueprint))
																		{
																			break;
																		}

																		Debug.Log(newBlueprint.name + " added to client " + pack.from);
																		Critical newcrit = new Critical();
																		newcrit.blueprint = newBlueprint;
																		newcrit.mechPart = newMechPart;
																		newcrit.customInt1 = cI1;
																		newcrit.customFlag1 = cF1;
																		newcrit.customFlag2 = cF2;
																		newcrit.customFlag3 = cF3;
																		newcrit.customFloat1 = cFL1;
																		newcrit.customFloat2 = cFL2;
																		newcrit.ownerForced = tempVar;
																		// The critical is tied to the variant only through
																		// ownerForced and this setup call; this method keeps
																		// no other reference to it.
																		newcrit.SpecificItemSetup_OnAddToVariant(tempVar);
																	}
																}

																break;
														}
														break;
												}
											}
										}
									}

									break;
								// Payload: an int matched against each mech's validNetworkID, then
								// amount and armor penetration floats, a mech part int and three
								// position floats, 28 bytes. Damage goes only to the first
								// collider part of that mech whose part matches.
								case DataType.DamageData:
									Debug.LogError("Damage data...");
									MemoryStream ms = new MemoryStream(data.data);
									using (BinaryReader br = new BinaryReader(ms))
									{
										int damageDealer = br.ReadInt32();
										float dAmount = br.ReadSingle();
										float dArmorPenetration = br.ReadSingle();
										Critical.MechPart dmgEnum = (Critical.MechPart)br.ReadInt32();
										Vector3 dPos = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());

										//locate client
										foreach (Mech me in reader.mechs)
										{
											if (me.validNetworkID == damageDealer)
											{
												//set received health!
												foreach (UnitColliderPart ucp in me.unitColliderManager.parts)
												{
													if (ucp.part == dmgEnum)
													{
														ucp.Damage(dAmount, dArmorPenetration, dmgEnum, dPos, false);
														break;
													}
												}

												break;
											}
										}

									}

									break;
								// The payload is twelve floats: armor tonnage, then one total per
								// location in the fixed order read below, Head through LegR, so
								// the sender must write that same order. Nothing is read unless a
								// variant is pending for the sender.
								case DataType.VariantArmor:
									Debug.LogError("Armor data...");
									MemoryStream msA = new MemoryStream(data.data);
									using (BinaryReader br = new BinaryReader(msA))
									{
										Variant v = null;
										incomingVariants.TryGetValue(pack.from, out v);

										if (v != null)
										{
											v.armorTons = br.ReadSingle();
											v.SetArmor_Total(Critical.ArmorPointLocation.Head, br.ReadSingle());
											v.SetArmor_Total(Critical.ArmorPointLocation.TorsoC, br.ReadSingle());
											v.SetArmor_Total(Critical.ArmorPointLocation.TorsoC_B, br.ReadSingle());
											v.SetArmor_Total(Critical.ArmorPointLocation.TorsoL, br.ReadSingle());
											v.SetArmor_Total(Critical.ArmorPointLocation.TorsoL_B, br.ReadSingle());
											v.SetArmor_Total(Critical.ArmorPointLocation.TorsoR, br.ReadSingle());
											v.SetArmor_Total(Critical.ArmorPointLocation.TorsoR_B, br.ReadSingle());
											v.SetArmor_Total(Critical.ArmorPointLocation.ArmL, br.ReadSingle());
											v.SetArmor_Total(Critical.ArmorPointLocation.LegL, br.ReadSingle());
											v.SetArmor_Total(Critical.ArmorPointLocation.ArmR, br.ReadSingle());
											v.SetArmor_Total(Critical.ArmorPointLocation.LegR, br.ReadSingle());
										}
									}

									break;

								// Same twelve-float layout as VariantArmor, but the location
								// values are applied as damage; armor tonnage is overwritten here
								// too.
								case DataType.VariantDamage:
									Debug.LogError("Variant damage data...");
									MemoryStream msV = new MemoryStream(data.data);
									using (BinaryReader br = new BinaryReader(msV))
									{
										Variant v = null;
										incomingVariants.TryGetValue(pack.from, out v);

										if (v != null)
										{
											v.armorTons = br.ReadSingle();
											v.SetArmor_Damage(Critical.ArmorPointLocation.Head, br.ReadSingle());
											v.SetArmor_Damage(Critical.ArmorPointLocation.TorsoC, br.ReadSingle());
											v.SetArmor_Damage(Critical.ArmorPointLocation.TorsoC_B, br.ReadSingle());
											v.SetArmor_Damage(Critical.ArmorPointLocation.TorsoL, br.ReadSingle());
											v.SetArmor_Damage(Critical.ArmorPointLocation.TorsoL_B, br.ReadSingle());
											v.SetArmor_Damage(Critical.ArmorPointLocation.TorsoR, br.ReadSingle());
											v.SetArmor_Damage(Critical.ArmorPointLocation.TorsoR_B, br.ReadSingle());
											v.SetArmor_Damage(Critical.ArmorPointLocation.ArmL, br.ReadSingle());
											v.SetArmor_Damage(Critical.ArmorPointLocation.LegL, br.ReadSingle());
											v.SetArmor_Damage(Critical.ArmorPointLocation.ArmR, br.ReadSingle());
											v.SetArmor_Damage(Critical.ArmorPointLocation.LegR, br.ReadSingle());
										}
									}

									break;
								// Spawns the mech once the variant is assembled. It needs a
								// pending variant and no mech yet for this client, so a repeated
								// CompileVariant does nothing. The variant stays in
								// incomingVariants afterwards.
								case DataType.CompileVariant:
									NetBenchClient compileClientData = null;
									netBench.clients.TryGetValue(pack.from, out compileClientData);

									if (compileClientData != null)
									{
										Variant tempVar = null;
										incomingVariants.TryGetValue(compileClientData.id, out tempVar);
										if (tempVar != null && m == null)
										{
											GameObject newMech = new GameObject("Online Mech " + compileClientData.id);
											Mech onlineMech = newMech.AddComponent<Mech>();
											onlineMech.variant = tempVar;
											onlineMech.controlMode = Mech.ControlMode.Networked;
											// New networked mechs start on team entry 1 until an
											// IFF command changes it.
											onlineMech.iff = IFF.teams[1];

											// The client binding set here is what the mech lookups
											// above match on for this client's later packets.
											onlineMech.myNetworkController.myClientData = compileClientData;
											onlineMech.SetUp();
											//you don't need to reset this - setup takes care of it
										}
									}

									break;
							}
							

							//single variant commands only
							if (m != null)
							{
								// These commands need the sender's existing mech and are ignored
								// while m is null.
								switch (data.dType)
								{
									case DataType.FireTriggerOn:
										m.fireNeed = true;
										break;
									case DataType.FireTriggerOff:
										m.fireNeed = false;
										break;
									case DataType.ShutDown:
										m.power = false;
										break;
									case DataType.PowerUp:
										m.power = true;
										break;
									case DataType.GetUp:
										// GetUp only acts on a fallen mech.
										if (m.state == Mech.State.Fallen)
										{
											m.state = Mech.State.GetUp;
										}
										break;
									case DataType.Destroyed:
										m.state = Mech.State.Destroyed;
										break;
									case DataType.WeapSelect:
										Weapon selected = null;
										// WeapSelect and IFF read a four-byte int key; a shorter
										// payload or an unknown key leaves the mech unchanged.
										if (data.data.Length >= 4 && m.weapons.TryGetValue(BitConverter.ToInt32(data.data, 0), out selected))
										{
											m.currentWeapon = selected;
										}
										break;
									case DataType.IFF:
										IFF team = null;
										if (data.data.Length >= 4 && IFF.teams.TryGetValue(BitConverter.ToInt32(data.data, 0), out team))
										{
											m.iff = team;
										}
										break;
								}
							}

						}
					}
					
				}
				else
				{
					//this is the only message this script acts on - it tells me, on deserialize, to go to menu
					switch (pack.msgType)
					{
						// A server ignores this. A client that is still joining goes back to the
						// main menu, and ShutDown runs in every client case.
						case NetBenchPacket.MessageType.ConnTerminated:
							if (netBench.mode == NetBench.Mode.Server) break;
							if (ui.stage == MainUI.Stage.MultiplayerJoining)
							{
								ui.stage = MainUI.Stage.BackToMain;
							}

							//sometimes it's not given back the ID, so the UI doesn't return.
							//cover it up to go back to menu - just send shutdown
							netBench.ShutDown();
							break;
					}
				}
			}

			netBench.dataPackets.Clear();
		}
		else
		{
			startTimer = 0;
		}
	}

	/// <summary>
	/// Sends this client's shard (worldID) by reliable message, storing it in myShardChannel first.
	/// It requires client mode, an assigned ID and full auth; otherwise nothing is sent or stored.
	/// destiny becomes the packet's to field (-2 when not given), and unidirectional picks the
	/// message type that receivers do not answer.
	/// </summary>
	void UpdateSceneShard(int destiny = -2, bool unidirectional = false) //for mode_datatransfer
	{
		//send my current world id per sendreliable
		if (netBench != null)
		{
			if (netBench.mode == NetBench.Mode.Client)
			{
				if (netBench.myClientID != -1)
				{
					if (netBench.fullAuthLocal)
					{
						//write 0 if it's plain menu/lobby channel
						int myShard = worldID;
						netBench.myShardChannel = myShard;

						NetBenchPacket.MessageType sendType = NetBenchPacket.MessageType.SetShard;
						if (unidirectional)
						{
							sendType = NetBenchPacket.MessageType.SetShardUnidirectional;
						}

						netBench.SendReliable(new NetBenchPacket
						{
							msgType = sendType,
							data1 = netBench.SerializeData(netBench.myShardChannel).ToArray(),
							from = netBench.myClientID,
							to = destiny
						});
					}
				}
			}
		}

	}
}
