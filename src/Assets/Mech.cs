/*
 * Drives one mech as a Unity component: SetUp builds its movement node, model, animation clips,
 * leg rig, cockpit, camera nodes, sounds and weapons once, then Update and LateUpdate run it each
 * frame. Update checks engine and life support, recomputes engine speed, heat sinks and jump fuel,
 * advances animation, and applies AI or player input for throttle, power, targeting and aiming.
 * LateUpdate poses the torso, hands and feet, runs weapons and the camera, and applies heat last.
 * Setters for power, state, weapon choice and trigger send reliable packets when this instance is
 * the networked local player, and FixedUpdate sends a delta-compressed state bundle on every third
 * step. All packet builders share one static byte list, which each clears before writing a record.
 */
using UnityEngine;
using System.Collections.Generic;
using Mech3DotNet.Json;
using UnityEngine.Networking;

using System;
using System.IO;
using static Mech3AxInterop.Wrapper;
using SimpleJSON;
using Debug = UnityEngine.Debug;
/// <summary>
/// Almost all combat data (criticals, weapons, armor, engine) lives in the Variant reached through
/// the variant property; the fields here hold pose, control and networking state around it.
/// </summary>
public class Mech : MonoBehaviour {
    /// <summary>
    /// Holds the last values that Network_StateBundle sent, so a record is written only when its
    /// value changes; created lazily by netVars.
    /// </summary>
    private NBNetworkingVariables _netvars;
    /// <summary>
    /// This Mech's networking container, thisi is the Mech's version of a computer
    /// </summary>
    private NetBenchCharacter _myNetworkController;
    /// <summary>
    /// One scratch list shared by every Mech instance: each packet builder clears it, adds one
    /// record's pieces, and flattens them with JoinArray before the next record, so two builders
    /// must not run interleaved.
    /// </summary>
    private static LinkedList<byte[]> _stateBundleList;
    /// <summary>
    /// Every access goes through the static Main.reader, so all mechs see the same world.
    /// </summary>
    public Main world {
        get {
            return Main.reader;
        }
    }

    /// <summary>
    /// Returns null until this mech is the networked local player; the calls to Network_StateBundle
    /// in this class are made only after that check, so the cache exists when the bundle reads it.
    /// </summary>
    private NBNetworkingVariables netVars {
        get {
            if(networkedLocalPlayer && _netvars == null) {
                _netvars = new NBNetworkingVariables() {
                    owner = this
                };
            }
            return _netvars;
        }
    }
    /// <summary>
    /// Reading this getter also manages the controller's lifetime: it creates one for Player or
    /// Networked mechs once the bench is running, and clears and drops it when the wrapper is gone,
    /// the bench stops, or the mech switches to another mode. When world is null it returns
    /// whatever is cached without changes.
    /// </summary>
    public NetBenchCharacter myNetworkController {
        get {
            if(world != null) {
                switch(controlMode) {
                    case ControlMode.Player:
                    case ControlMode.Networked:
                        // A controller is only created while the bench reports running; otherwise
                        // the getter keeps returning null and tries again on the next read.
                        if(_myNetworkController == null) {
                            if(world.netBenchWrapper != null) {
                                if(world.netBenchWrapper.netBench.running) {
                                    _myNetworkController = new NetBenchCharacter() {
                                        mechOwner = this
                                    };
                                }
                            }
                        } else if(world.netBenchWrapper == null) {
                            // Clear is called before dropping the reference so the controller can
                            // release its own data.
                            _myNetworkController.Clear();
                            _myNetworkController = null;
                        } else {
                            // A stopped bench ends the controller the same way as a missing
                            // wrapper.
                            if(!world.netBenchWrapper.netBench.running) {
                                _myNetworkController.Clear();
                                _myNetworkController = null;
                            }
                        }
                        break;
                    // AI mechs (and any other mode) never keep a network controller.
                    default:
                        if(_myNetworkController != null) {
                            _myNetworkController.Clear();
                            _myNetworkController = null;
                        }
                        break;
                }
            }
            return _myNetworkController;
        }
    }
    /// <summary>
    /// Null when there is no wrapper; it only hides the wrapper step, it does not check that the
    /// bench is running.
    /// </summary>
    private NetBench netBench {
        get {
            NetBench net = null;
            if(world.netBenchWrapper != null) {
                net = world.netBenchWrapper.netBench;
            }
            return net;
        }
    }
    /// <summary>
    /// -1 means no id: the local player reports its own client id, a networked remote mech reports
    /// the id on its controller's client data, and AI mechs always get -1.
    /// </summary>
    public int validNetworkID {
        get {
            int rez = -1;
            if(networkedLocalPlayer) {
                rez = netBench.myClientID;
            } else if(controlMode == ControlMode.Networked) {
                if(myNetworkController != null) {
                    if(myNetworkController.myClientData != null) {
                        rez = myNetworkController.myClientData.id;
                    }
                }
            }
            return rez;
        }
    }

    /// <summary>
    /// Determine if you are in control of this
    /// </summary>
    public bool networkedLocalPlayer {
        // Reading myNetworkController here runs its create-or-drop logic first; with world
        // present, a non-null controller already implies a running bench, and the remaining tests
        // add a valid client id and Player control.
        get {
            bool rez = false;
            if(myNetworkController != null) {
                if(world.netBenchWrapper.netBench.running) {
                    if(world.netBenchWrapper.netBench.myClientID != -1) {
                        if(controlMode == ControlMode.Player) {
                            rez = true;
                        }
                    }
                }
            }
            return rez;
        }
    }
    /// <summary>
    /// Lazily allocated once for the whole class; the instance is reused and never replaced.
    /// </summary>
    private static LinkedList<byte[]> stateBundleList {//Used to compress state bundling logic (most used)
        get {
            if(_stateBundleList == null) {
                _stateBundleList = new LinkedList<byte[]>();
            }
            return _stateBundleList;
        }
    }

    #region NetworkBundle
    public void Network_SendBasicProfile(int destination = -2) {
    }
    /// <summary>
    /// Builds, but does not send, a VariantData packet holding one 8-byte record: the VariantHeader
    /// tag and the chassis, both as 4-byte ints. SendVariant sends it reliably before the other
    /// variant packets.
    /// </summary>
    public NetBenchPacket Network_VariantHeader(int destiny = -2) {
        NBPCustomData data = new NBPCustomData() {
            dType = NetWrapper.DataType.VariantData
        };
        // Each entry is one finished record (tag plus its values); the records are later handed to
        // SerializedBundle as a jagged array.
        LinkedList<byte[]> bundleOfDoom = new LinkedList<byte[]>();//Each byte[] is a different unit of bytes, joined at the end by JoinArray
        int fullBundleLength = 0;//Total amount of bytes, used to create the amalgamation of everyone :D
        // The shared buffer may still hold another builder's pieces, so it is cleared before the
        // first piece of this record.
        stateBundleList.Clear();
        // BitConverter.GetBytes(int) gives 4 bytes in the machine's byte order, so every record
        // here begins with a 4-byte CompactDataType tag that tells the receiver how to read the
        // rest.
        stateBundleList.AddLast(BitConverter.GetBytes((int)NetWrapper.CompactDataType.VariantHeader));
        stateBundleList.AddLast(BitConverter.GetBytes((int)variant.chassis));
        {
            // Flattens the tag and chassis into one array, in the order they were added.
            byte[] header = JoinArray(stateBundleList);
            bundleOfDoom.AddLast(header);
            fullBundleLength += header.Length;
        }
        // Always true here because exactly one record was added; the test mirrors the shape of
        // Network_StateBundle, where the list can be empty.
        if(bundleOfDoom.Count != 0) {
            // The record list is copied into a jagged array, its sequenced bytes become the
            // payload of the typed NBPCustomData, and that object's sequenced bytes become the
            // packet body.
            SerializedBundle s = new SerializedBundle();
            s.bundle = new byte[bundleOfDoom.Count][];
            bundleOfDoom.CopyTo(s.bundle, 0);
            data.data = s.sequenced;
            NetBenchPacket netpak = new NetBenchPacket() {
                data1 = data.sequenced,
                from = world.netBenchWrapper.netBench.myClientID,
                to = destiny
            };
            return netpak;
        }
        return null;
    }


    /// <summary>
    /// Sends the armor table reliably at once rather than returning a packet. The payload is plain
    /// BinaryWriter output, not a SerializedBundle: armorTons, then eleven totals in the fixed
    /// order Head, TorsoC, TorsoC_B, TorsoL, TorsoL_B, TorsoR, TorsoR_B, ArmL, LegL, ArmR, LegR; a
    /// reader must use the same order and value types.
    /// </summary>
    public void Network_VariantArmor(int destiny = -2) {
        NBPCustomData data = new NBPCustomData() {
            dType = NetWrapper.DataType.VariantArmor
        };
        // Disposing the BinaryWriter also closes the MemoryStream, but MemoryStream.ToArray still
        // returns the written bytes after that.
        MemoryStream s = new MemoryStream();
        using(BinaryWriter write = new BinaryWriter(s)) {
            write.Write(variant.armorTons);
            write.Write(variant.GetArmor_Total(Critical.ArmorPointLocation.Head));
            write.Write(variant.GetArmor_Total(Critical.ArmorPointLocation.TorsoC));
            write.Write(variant.GetArmor_Total(Critical.ArmorPointLocation.TorsoC_B));
            write.Write(variant.GetArmor_Total(Critical.ArmorPointLocation.TorsoL));
            write.Write(variant.GetArmor_Total(Critical.ArmorPointLocation.TorsoL_B));
            write.Write(variant.GetArmor_Total(Critical.ArmorPointLocation.TorsoR));
            write.Write(variant.GetArmor_Total(Critical.ArmorPointLocation.TorsoR_B));
            write.Write(variant.GetArmor_Total(Critical.ArmorPointLocation.ArmL));
            write.Write(variant.GetArmor_Total(Critical.ArmorPointLocation.LegL));
            write.Write(variant.GetArmor_Total(Critical.ArmorPointLocation.ArmR));
            write.Write(variant.GetArmor_Total(Critical.ArmorPointLocation.LegR));
        }
        data.data = s.ToArray();
        NetBenchPacket netpak = new NetBenchPacket() {
            data1 = data.sequenced,
            from = world.netBenchWrapper.netBench.myClientID,
            to = destiny
        };

        netBench.SendReliableFile(netpak, 1);
    }
    /// <summary>
    /// Same layout as Network_VariantArmor, including the leading armorTons value, but with damage
    /// totals per location and the VariantDamage type, so one reader routine can handle both.
    /// </summary>
    public void Network_VariantDamage(int destiny = -2) {
        NBPCustomData data = new NBPCustomData() {
            dType = NetWrapper.DataType.VariantDamage
        };
        MemoryStream s = new MemoryStream();
        using(BinaryWriter write = new BinaryWriter(s)) {
            write.Write(variant.armorTons);
            write.Write(variant.GetDamage_Total(Critical.ArmorPointLocation.Head));
            write.Write(variant.GetDamage_Total(Critical.ArmorPointLocation.TorsoC));
            write.Write(variant.GetDamage_Total(Critical.ArmorPointLocation.TorsoC_B));
            write.Write(variant.GetDamage_Total(Critical.ArmorPointLocation.TorsoL));
            write.Write(variant.GetDamage_Total(Critical.ArmorPointLocation.TorsoL_B));
            write.Write(variant.GetDamage_Total(Critical.ArmorPointLocation.TorsoR));
            write.Write(variant.GetDamage_Total(Critical.ArmorPointLocation.TorsoR_B));
            write.Write(variant.GetDamage_Total(Critical.ArmorPointLocation.ArmL));
            write.Write(variant.GetDamage_Total(Critical.ArmorPointLocation.LegL));
            write.Write(variant.GetDamage_Total(Critical.ArmorPointLocation.ArmR));
            write.Write(variant.GetDamage_Total(Critical.ArmorPointLocation.LegR));
        }
        data.data = s.ToArray();
        NetBenchPacket netpak = new NetBenchPacket() {
            data1 = data.sequenced,
            from = world.netBenchWrapper.netBench.myClientID,
            to = destiny
        };
        netBench.SendReliableFile(netpak, 1);
    }
    /// <summary>
    /// Sends one reliable VariantData packet per critical, each holding a single Critical-tagged
    /// record: blueprint id, mech part as int, customInt1, the three flags, then the two floats.
    /// Byte sizes follow each field's type through the BitConverter overload chosen. An empty
    /// critical list sends nothing.
    /// </summary>
    public void Network_SendVariantCriticals(int destiny = -2) {
        // Only the mech this client controls publishes its criticals; for others the loop is
        // skipped.
        if(networkedLocalPlayer) {
            foreach(var critical in variant.criticals) {
                NBPCustomData data = new NBPCustomData() {
                    dType = NetWrapper.DataType.VariantData
                };
                LinkedList<byte[]> bundleOfDoom = new LinkedList<byte[]>();//Each byte[] is a different unit of bytes, joined at the end by JoinArray
                int fullBundleLength = 0;//Total amount of bytes, used to create the amalgamation of everyone :D
                stateBundleList.Clear();
                // The header and the criticals both use the VariantData type, so the receiver
                // tells them apart by this leading tag.
                stateBundleList.AddLast(BitConverter.GetBytes((int)NetWrapper.CompactDataType.Critical));
                {
                    stateBundleList.AddLast(BitConverter.GetBytes(critical.blueprint.id));
                    stateBundleList.AddLast(BitConverter.GetBytes((int)critical.mechPart));
                    stateBundleList.AddLast(BitConverter.GetBytes(critical.customInt1));
                    stateBundleList.AddLast(BitConverter.GetBytes(critical.customFlag1));
                    stateBundleList.AddLast(BitConverter.GetBytes(critical.customFlag2));
                    stateBundleList.AddLast(BitConverter.GetBytes(critical.customFlag3));
                    stateBundleList.AddLast(BitConverter.GetBytes(critical.customFloat1));
                    stateBundleList.AddLast(BitConverter.GetBytes(critical.customFloat2));
                    byte[] criticalBlock = JoinArray(stateBundleList);
                    bundleOfDoom.AddLast(criticalBlock);
                    fullBundleLength += criticalBlock.Length;
                }
                if(bundleOfDoom.Count != 0) {
                    SerializedBundle s = new SerializedBundle();
                    s.bundle = new byte[bundleOfDoom.Count][];
                    bundleOfDoom.CopyTo(s.bundle, 0);
                    data.data = s.sequenced;
                    NetBenchPacket netpak = new NetBenchPacket() {
                        data1 = data.sequenced,
                        from = world.netBenchWrapper.netBench.myClientID,
                        to = destiny
                    };
                    // A failed send is logged and the loop moves on to the next critical, so one
                    // error does not stop the rest.
                    NetworkError err = netBench.SendReliableFile(netpak, 1);
                    if(err != NetworkError.Ok) {
                        Debug.LogError("Error: " + err.ToString());
                    }
                }
            }


        }
    }
    /// <summary>
    /// Builds a delta-compressed state packet: each block is appended only when its value differs
    /// from the copy in netVars, and the copy is updated as soon as the block is built. forceUpdate
    /// forces only heat and the three position axes. Returns null when nothing changed, so callers
    /// can skip the send. Example: if only the node's x position moved, the bundle holds one 8-byte
    /// record, a 4-byte PositionX tag and a 4-byte float.
    /// </summary>
    public NetBenchPacket Network_StateBundle(int destiny = -2, bool forceUpdate = false) {
        NBPCustomData data = new NBPCustomData() {
            dType = NetWrapper.DataType.Vectors
        };
        LinkedList<byte[]> bundleOfDoom = new LinkedList<byte[]>();//Each byte[] is a different unit of bytes, joined at the end by JoinArray
        int fullBundleLength = 0;//Total amount of bytes, used to create the amalgamation of everyone :D
        // Read once so that the compared value, the sent value and the cached value are the same.
        float nodeDirection = mNode.nodeDirection;

        // Any change among speed target, direction or the two turn flags resends all four
        // together; the turn flags are bools, so this record is 4 tag + 4 + 4 + 1 + 1 = 14 bytes.
        if(mNode.speedTarget != netVars.oldSpeedTarget || mNode.leftNeed != netVars.oldTurningSpeed_L || mNode.rightNeed != netVars.oldTurningSpeed_R || nodeDirection != netVars.oldNodeDirection) {
            stateBundleList.Clear();
            stateBundleList.AddLast(BitConverter.GetBytes((int)NetWrapper.CompactDataType.MovementVectors));
            stateBundleList.AddLast(BitConverter.GetBytes(mNode.speedTarget));
            stateBundleList.AddLast(BitConverter.GetBytes(nodeDirection));
            stateBundleList.AddLast(BitConverter.GetBytes(mNode.leftNeed));
            stateBundleList.AddLast(BitConverter.GetBytes(mNode.rightNeed));
            {
                byte[] speedTarget = JoinArray(stateBundleList);
                bundleOfDoom.AddLast(speedTarget);
                fullBundleLength += speedTarget.Length;
            }
            // The cached copies are updated when the record is built, so a value is sent again
            // only after it changes again or, for heat and position, when forceUpdate is set.
            netVars.oldSpeedTarget = mNode.speedTarget;
            netVars.oldNodeDirection = nodeDirection;
            netVars.oldTurningSpeed_L = mNode.leftNeed;
            netVars.oldTurningSpeed_R = mNode.rightNeed;
        }

        //Upload torso rotation

        if(torsoTwist.x != netVars.oldTorsoX || torsoTwist.y != netVars.oldTorsoY) {
            // Twist is sent as two floats, x then y, in a 12-byte record; z is not sent.
            stateBundleList.Clear();
            stateBundleList.AddLast(BitConverter.GetBytes((int)NetWrapper.CompactDataType.TorsoTwist));
            stateBundleList.AddLast(BitConverter.GetBytes(torsoTwist.x));
            stateBundleList.AddLast(BitConverter.GetBytes(torsoTwist.y));
            {
                byte[] torsoRot = JoinArray(stateBundleList);
                bundleOfDoom.AddLast(torsoRot);
                fullBundleLength += torsoRot.Length;
            }
            netVars.oldTorsoX = torsoTwist.x;
            netVars.oldTorsoY = torsoTwist.y;
        }

        //Upload aiming position
        if(netVars.oldAimPoint != aimPoint.position) {
            // Unity's Vector3 inequality uses a small tolerance, so aim moves smaller than about
            // 1e-5 units produce no record.
            stateBundleList.Clear();

            stateBundleList.AddLast(BitConverter.GetBytes((int)NetWrapper.CompactDataType.AimPoint));
            stateBundleList.AddLast(BitConverter.GetBytes(aimPoint.position.x));
            stateBundleList.AddLast(BitConverter.GetBytes(aimPoint.position.y));
            stateBundleList.AddLast(BitConverter.GetBytes(aimPoint.position.z));
            {
                byte[] aimPosition = JoinArray(stateBundleList);
                bundleOfDoom.AddLast(aimPosition);
                fullBundleLength += aimPosition.Length;
            }
            netVars.oldAimPoint = aimPoint.position;
        }

        //Upload Y speed (if airborne)
        if(mNode.airborne) {
            // Only checked while airborne; on the ground the vertical speed is neither sent nor
            // recached, so the first airborne frame compares against the last airborne value.
            if(netVars.oldYSpeed != mNode.speedVertical)//Vertical speed, don't forget this is an unreliable stream
            {
                stateBundleList.Clear();

                stateBundleList.AddLast(BitConverter.GetBytes((int)NetWrapper.CompactDataType.VerticalSpeed));
                stateBundleList.AddLast(BitConverter.GetBytes(mNode.speedVertical));
                {
                    byte[] vertSpeed = JoinArray(stateBundleList);
                    bundleOfDoom.AddLast(vertSpeed);
                    fullBundleLength += vertSpeed.Length;
                }




                netVars.oldYSpeed = mNode.speedVertical;
            }
        }

        // The same block pattern as above, but heat is also forced when forceUpdate is set, as
        // SendVariant does for a full state.
        if(netVars.oldHeat != heat || forceUpdate) {
            stateBundleList.Clear();

            stateBundleList.AddLast(BitConverter.GetBytes((int)NetWrapper.CompactDataType.Heat));
            stateBundleList.AddLast(BitConverter.GetBytes(heat));
            {
                // Inside this block heat names the joined bytes; after the block closes, heat
                // again reads the property for the cached copy.
                byte[] heat = JoinArray(stateBundleList);
                bundleOfDoom.AddLast(heat);
                fullBundleLength += heat.Length;
            }
            netVars.oldHeat = heat;
        }

        // Position is sent one axis at a time, so a purely horizontal move produces only PositionX
        // and PositionZ records.
        if(mNode.transform.position.x != netVars.oldPosX || forceUpdate) {
            stateBundleList.Clear();
            stateBundleList.AddLast(BitConverter.GetBytes((int)NetWrapper.CompactDataType.PositionX));
            stateBundleList.AddLast(BitConverter.GetBytes(mNode.transform.position.x));
            {
                byte[] positionx = JoinArray(stateBundleList);
                bundleOfDoom.AddLast(positionx);
                fullBundleLength += positionx.Length;
            }
            netVars.oldPosX = mNode.transform.position.x;
        }
        if(mNode.transform.position.y != netVars.oldPosY || forceUpdate) {
            stateBundleList.Clear();
            stateBundleList.AddLast(BitConverter.GetBytes((int)NetWrapper.CompactDataType.PositionY));
            stateBundleList.AddLast(BitConverter.GetBytes(mNode.transform.position.y));
            {
                byte[] positiony = JoinArray(stateBundleList);
                bundleOfDoom.AddLast(positiony);
                fullBundleLength += positiony.Length;
            }
            netVars.oldPosY = mNode.transform.position.y;
        }
        if(mNode.transform.position.z != netVars.oldPosZ || forceUpdate) {
            stateBundleList.Clear();
            stateBundleList.AddLast(BitConverter.GetBytes((int)NetWrapper.CompactDataType.PositionZ));
            stateBundleList.AddLast(BitConverter.GetBytes(mNode.transform.position.z));
            {
                byte[] positionz = JoinArray(stateBundleList);
                bundleOfDoom.AddLast(positionz);
                fullBundleLength += positionz.Length;
            }
            netVars.oldPosZ = mNode.transform.position.z;
        }
        // Empty means no block changed and nothing was forced, so null is returned instead of an
        // empty packet.
        if(bundleOfDoom.Count != 0) {

            SerializedBundle s = new SerializedBundle();
            s.bundle = new byte[bundleOfDoom.Count][];
            bundleOfDoom.CopyTo(s.bundle, 0);
            data.data = s.sequenced;

            NetBenchPacket netpak = new NetBenchPacket() {
                data1 = data.sequenced,
                from = world.netBenchWrapper.netBench.myClientID,
                to = destiny
            };
            return netpak;
        }
        return null;
    }
    /// <summary>
    /// A packet with a type and no payload bytes, used for on/off events such as power, trigger,
    /// get-up and destruction; it reads the client id from world.netBenchWrapper, so a wrapper must
    /// exist.
    /// </summary>
    public NetBenchPacket Network_TriggerPacket(NetWrapper.DataType t, int destiny = -2) {
        NBPCustomData data = new NBPCustomData() {
            dType = t
        };
        NetBenchPacket netpak = new NetBenchPacket() {
            data1 = data.sequenced,
            from = world.netBenchWrapper.netBench.myClientID,
            to = destiny
        };
        return netpak;
    }
    /// <summary>
    /// Adds one 4-byte int payload to a typed packet, used for weapon selection and IFF.
    /// </summary>
    public NetBenchPacket Network_IntPacket(NetWrapper.DataType t, int number, int destiny = -2) {
        NBPCustomData data = new NBPCustomData() {
            dType = t
        };
        data.data = BitConverter.GetBytes(number);
        NetBenchPacket netpak = new NetBenchPacket() {
            data1 = data.sequenced,
            from = world.netBenchWrapper.netBench.myClientID,
            to = destiny
        };
        return netpak;
    }
    /// <summary>
    /// Sends damage reliably at once: the client id stored on this mech's network controller,
    /// damage, knock, part as int, then the local point x, y, z. It needs a controller with client
    /// data to be present.
    /// </summary>
    public void Network_DamageSend(float damage, float knock, Critical.MechPart part, Vector3 locPoint, int destiny = -2) {
        NBPCustomData data = new NBPCustomData() {
            dType = NetWrapper.DataType.DamageData
        };
        MemoryStream s = new MemoryStream();
        using(BinaryWriter write = new BinaryWriter(s)) {
            write.Write(myNetworkController.myClientData.id);
            write.Write(damage);
            write.Write(knock);
            write.Write((int)part);
            write.Write(locPoint.x);
            write.Write(locPoint.y);
            write.Write(locPoint.z);
        }
        data.data = s.ToArray();
        NetBenchPacket netpak = new NetBenchPacket() {
            data1 = data.sequenced,
            from = world.netBenchWrapper.netBench.myClientID,
            to = destiny
        };
        netBench.SendReliableFile(netpak, 1);
    }
    /// <summary>
    /// Concatenates the arrays in list order, e.g. a 4-byte tag and a 4-byte float give one 8-byte
    /// array; an empty list gives an empty array and a null list gives null.
    /// </summary>
    public static byte[] JoinArray(LinkedList<byte[]> arrays) {
        if(arrays != null) {
            // Bytes are collected one at a time into an ArrayList and copied out at the end, so
            // the output length is known only after every array has been read.
            System.Collections.ArrayList mergedBytes = new System.Collections.ArrayList();

            foreach(byte[] array in arrays) {
                foreach(byte j in array) {
                        mergedBytes.Add(j);
                }
            }
            byte[] output = new byte[mergedBytes.Count];
            mergedBytes.CopyTo(output, 0);
            return output;
        }
        return null;
    }
    #endregion NetworkBundle
    /// <summary>
    /// Called from FixedUpdate on every third physics step.
    /// </summary>
    private void NetworkUpdate() {
        SendMainStateBundle();
    }
    /// <summary>
    /// Only the controlling client sends; a null bundle (nothing changed) is skipped, and a real
    /// one goes through SendUnreliableOnlyLast.
    /// </summary>
    public void SendMainStateBundle(int destiny = -2, bool forceUpdate = false) {
        if(networkedLocalPlayer) {
            NetBenchPacket y = Network_StateBundle(destiny, forceUpdate);
            if(y != null) {
                world.netBenchWrapper.netBench.SendUnreliableOnlyLast(y, 1);
            }
        }
    }
    /// <summary>
    /// Sends a full description of this mech in a fixed order: header, criticals, armor, damage,
    /// the CompileVariant trigger, IFF, power state, and finally a forced state bundle.
    /// CompileVariant comes after all variant data in that order.
    /// </summary>
    public void SendVariant(int destiny = -2) {
        if(networkedLocalPlayer) {
            NetBenchPacket a = Network_VariantHeader(destiny);
			if(a != null) {
				world.netBenchWrapper.netBench.SendReliableFile(a, 1);
			}
            // These three methods send for themselves instead of returning a packet.
            Network_SendVariantCriticals(destiny);
            Network_VariantArmor(destiny);
            Network_VariantDamage(destiny);
            world.netBenchWrapper.netBench.SendReliableFile(Network_TriggerPacket(NetWrapper.DataType.CompileVariant, destiny), 1);
            netBench.SendReliableFile(Network_IntPacket(NetWrapper.DataType.IFF, iff.id), 1);
            if(!power) {
                netBench.SendReliableFile(Network_TriggerPacket(NetWrapper.DataType.ShutDown), 1);
            } else {
                netBench.SendReliableFile(Network_TriggerPacket(NetWrapper.DataType.PowerUp), 1);
            }
            // forceUpdate makes the bundle include heat and position even if they match the cache,
            // so it is never null here in practice, and it goes out reliably rather than through
            // the unreliable stream.
            NetBenchPacket y = Network_StateBundle(destiny, true);
            if(y != null) {
                world.netBenchWrapper.netBench.SendReliableFile(y, 1);
            }
        }
    }

    /// <summary>
    /// Finds the transform that Main.FindContainingName returns for "firepoint" under arm, then
    /// treats that transform's parent as the group, so the firepoint and all its siblings are
    /// scanned; with no match or no parent nothing is added.
    /// </summary>
    public static void AutoAssignFirepoints(Transform arm, Mech owner, LinkedList<Firepoint> firepointList, Critical.MechPart part) {
        if(arm != null) {
            string tagID = "firepoint";
            Transform fp_grp = Main.FindContainingName(arm, tagID);
            if(fp_grp != null) {
                fp_grp = fp_grp.parent;
                if(fp_grp != null) {
                    AutoAssignLimitedFirepoints(fp_grp, owner, firepointList, part);
                }
            }
        }
    }
    /// <summary>
    /// Adds a Firepoint component to each direct child of arm whose name contains "firepoint" in
    /// any letter case, filtered by the child's local x. TorsoR keeps x ≤ 0, TorsoL keeps x ≥ 0,
    /// TorsoC keeps -1 ≤ x ≤ 1, and other parts keep every child. Example: a child at x = 0.5 goes
    /// to TorsoL and TorsoC, a child at x = 0 goes to all three.
    /// </summary>
    public static void AutoAssignLimitedFirepoints(Transform arm, Mech owner, LinkedList<Firepoint> firepointList, Critical.MechPart part) {
        if(arm != null) {
            string tagID = "firepoint";
            // x bounds the positive side and y the negative side of local x; infinity means no
            // bound on that side.
            Vector2 distSidesMax = new Vector2(Mathf.Infinity, Mathf.Infinity);
            switch(part) {
                case Critical.MechPart.TorsoR:
                    distSidesMax.x = 0;
                    break;
                case Critical.MechPart.TorsoL:
                    distSidesMax.y = 0;
                    break;
                case Critical.MechPart.TorsoC:
                    distSidesMax.Set(1, 1);
                    break;
            }
            // Iterating a Transform visits only its direct children, not deeper descendants.
            foreach(Transform i in arm) {
                if(i.localPosition.x <= distSidesMax.x) {
                    if(-i.localPosition.x <= distSidesMax.y) {
                        if(i.name.ToLowerInvariant().Contains(tagID)) {
                            // Each match gets a new component, tagged with owner and part and
                            // appended in child order, which is the order NextAvailFirepoint
                            // cycles through.
                            var fp = i.gameObject.AddComponent<Firepoint>();
                            if(fp != null) {
                                fp.owner = owner;
                                fp.part = part;
                                firepointList.AddLast(fp);
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Drops the cached lists so the next read of each firePoints property scans the model again;
    /// the lastUsed cursors are not touched here.
    /// </summary>
    public void FirepointsReset() {
        _firePoints_armL = null;
        _firePoints_armR = null;
        _firePoints_TorC = null;
        _firePoints_TorL = null;
        _firePoints_TorR = null;
    }

    #region Firepoints
    LinkedList<Firepoint> _firePoints_armL;
    LinkedList<Firepoint> _firePoints_armR;
    LinkedList<Firepoint> _firePoints_TorC;
    LinkedList<Firepoint> _firePoints_TorL;
    LinkedList<Firepoint> _firePoints_TorR;

    /// <summary>
    /// Built on first read from the left arm; the two arm lists use the sibling-group search, while
    /// the torso lists scan torso's children directly.
    /// </summary>
    public LinkedList<Firepoint> firePoints_armL {
        get {
            if(_firePoints_armL == null) {
                _firePoints_armL = new LinkedList<Firepoint>();
                AutoAssignFirepoints(larm, this, _firePoints_armL, Critical.MechPart.ArmL);
            }
            return _firePoints_armL;
        }
    }
    public LinkedList<Firepoint> firePoints_armR {
        get {
            if(_firePoints_armR == null) {
                _firePoints_armR = new LinkedList<Firepoint>();
                AutoAssignFirepoints(rarm, this, _firePoints_armR, Critical.MechPart.ArmR);
            }
            return _firePoints_armR;
        }
    }
    /// <summary>
    /// The three torso lists all scan the same torso transform and differ only by the side filter
    /// in AutoAssignLimitedFirepoints.
    /// </summary>
    public LinkedList<Firepoint> firePoints_TorC {
        get {
            if(_firePoints_TorC == null) {
                _firePoints_TorC = new LinkedList<Firepoint>();
                AutoAssignLimitedFirepoints(torso, this, _firePoints_TorC, Critical.MechPart.TorsoC);
            }
            return _firePoints_TorC;
        }
    }
    public LinkedList<Firepoint> firePoints_TorL {
        get {
            if(_firePoints_TorL == null) {
                _firePoints_TorL = new LinkedList<Firepoint>();
                AutoAssignLimitedFirepoints(torso, this, _firePoints_TorL, Critical.MechPart.TorsoL);
            }
            return _firePoints_TorL;
        }
    }
    public LinkedList<Firepoint> firePoints_TorR {
        get {
            if(_firePoints_TorR == null) {
                _firePoints_TorR = new LinkedList<Firepoint>();
                AutoAssignLimitedFirepoints(torso, this, _firePoints_TorR, Critical.MechPart.TorsoR);
            }
            return _firePoints_TorR;
        }
    }
    /// <summary>
    /// Round-robin cursors, one per part, holding the list node used by the previous shot.
    /// </summary>
    LinkedListNode<Firepoint> lastUsed_ArmR;
    LinkedListNode<Firepoint> lastUsed_ArmL;
    LinkedListNode<Firepoint> lastUsed_TorC;
    LinkedListNode<Firepoint> lastUsed_TorL;
    LinkedListNode<Firepoint> lastUsed_TorR;
    LinkedListNode<Firepoint> lastUsed_Head;
    /// <summary>
    /// Returns the next firepoint of a part in round-robin order. Example with A, B, C: calls
    /// return A, B, C, then wrap to A; a one-element list keeps returning it. The list must not be
    /// empty, since First is null then and reading Value throws. Parts without a list return null.
    /// </summary>
    public Firepoint NextAvailFirepoint(Critical.MechPart onPart) {
        switch(onPart) {
            case Critical.MechPart.ArmR:
                // The first call for a part starts at the list's head; reading the property also
                // builds the list if needed.
                if(lastUsed_ArmR == null) {
                    lastUsed_ArmR = firePoints_armR.First;
                } else {
                    // With a single firepoint the cursor stays put instead of advancing.
                    if(firePoints_armR.Count > 1) {
                        if(lastUsed_ArmR == firePoints_armR.Last) {
                            lastUsed_ArmR = firePoints_armR.First;
                        } else {
                            lastUsed_ArmR = lastUsed_ArmR.Next;
                        }
                    }
                }
                return lastUsed_ArmR.Value;
            case Critical.MechPart.ArmL:
                if(lastUsed_ArmL == null) {
                    lastUsed_ArmL = firePoints_armL.First;
                } else {
                    if(firePoints_armL.Count > 1) {
                        if(lastUsed_ArmL == firePoints_armL.Last) {
                            lastUsed_ArmL = firePoints_armL.First;
                        } else {
                            lastUsed_ArmL = lastUsed_ArmL.Next;
                        }
                    }
                }
                return lastUsed_ArmL.Value;
            case Critical.MechPart.TorsoC:
                if(lastUsed_TorC == null) {
                    lastUsed_TorC = firePoints_TorC.First;
                } else {
                    if(firePoints_TorC.Count > 1) {
                        if(lastUsed_TorC == firePoints_TorC.Last) {
                            lastUsed_TorC = firePoints_TorC.First;
                        } else {
                            lastUsed_TorC = lastUsed_TorC.Next;
                        }
                    }
                }
                return lastUsed_TorC.Value;
            case Critical.MechPart.TorsoL:
                if(lastUsed_TorL == null) {
                    lastUsed_TorL = firePoints_TorL.First;
                } else {
                    if(firePoints_TorL.Count > 1) {
                        if(lastUsed_TorL == firePoints_TorL.Last) {
                            lastUsed_TorL = firePoints_TorL.First;
                        } else {
                            lastUsed_TorL = lastUsed_TorL.Next;
                        }
                    }
                }
                return lastUsed_TorL.Value;
            case Critical.MechPart.TorsoR:
                if(lastUsed_TorR == null) {
                    lastUsed_TorR = firePoints_TorR.First;
                } else {
                    if(firePoints_TorR.Count > 1) {
                        if(lastUsed_TorR == firePoints_TorR.Last) {
                            lastUsed_TorR = firePoints_TorR.First;
                        } else {
                            lastUsed_TorR = lastUsed_TorR.Next;
                        }
                    }
                }
                return lastUsed_TorR.Value;
            default:
                return null;
        }
    }
    #endregion Firepoints
    /// <summary>
    /// Task is a struct held in a field, so AI edits task.target and task.taskType in place on this
    /// field.
    /// </summary>
    public Task task;
    public AudioSource engineSound;
    public Betty betty;
    #region AI_movementcode
    public AStar.Path path;
    public IFF iff;
    #endregion AI_movementcode
    #region Mechs

    /// <summary>
    /// The setter only stores values while state is Motion; otherwise writes are ignored, including
    /// the reset and decay done in Update.
    /// </summary>
    private float _instability;
    public float instability {
        get {
            return _instability;
        }
        set {
            // Outside Motion the value stays frozen at whatever it was when the state changed.
            if(state == State.Motion) {
                _instability = value;
            }
        }
    }
    /// <summary>
    /// Non statistical variation of the mech, outside it's model and blueprint chasis
    /// </summary>
    private Variant _variant;
    /// <summary>
    /// Makes the first-powerup voice line play once per mech; it is only set inside the branch
    /// where sound_powerup is loaded.
    /// </summary>
    bool _firstPowerup;



    bool _power;
    float _heat;
    bool _forcedShutdown;
    /// <summary>
    /// Counts up to 3 seconds while a forced shutdown is pending; Update powers the mech off when
    /// it reaches 3.
    /// </summary>
    float forcedShutdownTimer;
    bool _shutdownOverride;
    /// <summary>
    /// Set by other code to make HeatUpdate skip one frame; HeatUpdate clears it on that frame.
    /// </summary>
    public bool skipCoolingThisCycle = false;


    /// <summary>
    /// Measured in jump-jet units: Update refills it toward the number of functional jump jets and
    /// the Jump input drains it by one per second.
    /// </summary>
    public float jumpjetFuel;

    MainUI.RadarIcon _radarIcon;

    /// <summary>
    /// Mechs currently targeting this one, kept in sync by the target setter on both the old and
    /// the new target.
    /// </summary>
    LinkedList<Mech> _targetedBy;
    object _target;
    /// <summary>
    /// Created on first read from the current chassis. The setter refuses a variant that already
    /// has a mechUser, logging an error instead, and otherwise takes ownership and copies its
    /// chassis.
    /// </summary>
    public Variant variant {
        get {
            if(_variant == null) {
                _variant = new Variant(chassis, true);
                _variant.mechUser = this;
            }
            return _variant;
        }
        set {
            // Assigning the variant already in use does nothing.
            if(value != _variant) {
                if(value.mechUser == null) {
                    _variant = value;
                    _variant.mechUser = this;
                    chassis = _variant.chassis;
                } else {
                    Debug.LogError("Another mech is using a variant you're trying to assign to this 'Mech!");
                }
            }
        }
    }
    /// <summary>
    /// False when no probe is installed; otherwise the probe's functional flag decides.
    /// </summary>
    public bool activeProbe {
        get {
            if(variant.activeProbe != null) {
                return variant.activeProbe.functional;
            } else {
                return false;
            }
        }
    }

    public LinkedList<Critical> criticals {
        get {
            return variant.criticals;
        }
    }
    /// <summary>
    /// The getter forces power off once the mech is Destroyed. Outside Networked mode the setter
    /// refuses to power up at heat ≥ 30 × Main.heatMultiplier by turning value into false, e.g.
    /// with multiplier 1 and heat 31 the mech stays off. Networked mechs accept any value so they
    /// mirror the remote side.
    /// </summary>
    public bool power {
        get {
            if(state == State.Destroyed) {
                _power = false;
            }
            return _power;
        }
        set {
            // Networked mechs skip the heat check because their heat and power come from their
            // owner's packets.
            if(controlMode != ControlMode.Networked) {
                if(value != _power) {
                    if(value == true) {
                        if(heat >= 30f * Main.heatMultiplier) {
                            value = false;
                        }
                    }
                }
            }
            if(value != _power) {
                if(value) {
                    // Powering up clears a pending forced shutdown and any override, and the
                    // forcedShutdown setter resets its timer.
                    forcedShutdown = false;
                    shutdownOverride = false;
                    if(sound_powerup != null) {
                        AudioSource.PlayClipAtPoint(sound_powerup.clip, torso.position, 1f);
                        // Only the Player-controlled mech hears the first-powerup line, and the
                        // flag is set even when no voice object exists yet.
                        if(!_firstPowerup) {
                            if(betty != null) {
                                if(controlMode == ControlMode.Player) {
                                    betty.Play(betty.snd_firstPowerup);
                                }
                            }
                            _firstPowerup = true;
                        }
                    }
                } else {
                    if(sound_shutDown != null) {
                        AudioSource.PlayClipAtPoint(sound_shutDown.clip, torso.position, 1f);
                    }
                }
            }
            // Runs after the sounds but before _power is stored, so the comparison still sees the
            // old value; changes are sent as plain reliable packets.
            if(value != _power) {
                if(networkedLocalPlayer) {
                    if(!value) {
                        netBench.SendReliable(Network_TriggerPacket(NetWrapper.DataType.ShutDown), 1);
                    } else {
                        netBench.SendReliable(Network_TriggerPacket(NetWrapper.DataType.PowerUp), 1);
                    }
                }
            }
            _power = value;
        }
    }
    /// <summary>
    /// Outside Networked mode, rising heat runs the shutdown rules and falling heat can restart the
    /// mech. The level properties read _heat, which still holds the old value until the final
    /// assignment. Thresholds scale with Main.heatMultiplier: 25 warning, 30 power-up limit, 35
    /// core warning, 55 highest.
    /// </summary>
    public float heat {
        get {
            return _heat;
        }
        set {
            // Networked mechs store the value only, so the remote side's heat never triggers
            // shutdowns here.
            if(controlMode != ControlMode.Networked) {
                if(value != _heat) {
                    if(value > _heat) {//heating
                        // Example with multiplier 1: going from 54 to 56, the old 54 is not yet at
                        // 55 but is at least 35, so only forcedShutdown is set; the next rise
                        // starts from 56 and powers the mech off at once unless overridden.
                        if(heatLevelHighest) {
                            if(!shutdownOverride) {
                                power = false;
                                forcedShutdown = true;
                                if(betty != null) {
                                    betty.Play(betty.snd_shuttingDown);
                                }
                            }
                        } else if(heatLevelCoreWarning) {
                            if(!shutdownOverride) {
                                forcedShutdown = true;
                            }
                        } else if(!heatLevelWarning) {
                            if(IsheatLevelWarning(value)) {
                                if(betty != null) {
                                    betty.Play(betty.snd_heatLevelCritical);
                                }
                            }
                        }
                        // The core warning voice fires once, on the step that first reaches 35,
                        // checked against the new value.
                        if(!heatLevelCoreWarning) {
                            if(IsheatCoreWarning(value)) {
                                if(betty != null) {
                                    betty.Play(betty.snd_coreMeltdown);
                                }
                            }
                        }
                    } else if(value < _heat) {//cooling
                        // Cooling restarts a force-shut mech only below the core line, and the
                        // power setter then refuses while the old heat is still ≥ 30; e.g. cooling
                        // from 33 keeps it off, and from 29.9 it powers on and clears
                        // forcedShutdown.
                        if(!heatLevelCoreWarning) {
                            if(forcedShutdown) {
                                power = true;
                            }
                        }
                    }
                }
            }
            // Stored last so every check above compared against the previous heat.
            _heat = value;
        }
    }

    /// <summary>
    /// Core warning at 35 × Main.heatMultiplier, read from the current heat.
    /// </summary>
    public bool heatLevelCoreWarning {
        get {
            return heat >= 35f * Main.heatMultiplier;
        }
    }
    /// <summary>
    /// Same threshold as heatLevelCoreWarning, but for a value not yet stored.
    /// </summary>
    public bool IsheatCoreWarning(float val) {
        return val >= 35f * Main.heatMultiplier;
    }

    /// <summary>
    /// Warning at 25 × Main.heatMultiplier; AI weapons stop firing at this level.
    /// </summary>
    public bool heatLevelWarning {
        get {
            return heat >= 25f * Main.heatMultiplier;
        }
    }
    /// <summary>
    /// Same test as IsheatLevelWarning; AI firing uses it to reject a shot whose heatIfFired would
    /// reach the warning line.
    /// </summary>
    public bool HeatWarningCheck(float inHeat) {
        return inHeat >= 25f * Main.heatMultiplier;
    }
    public bool IsheatLevelWarning(float val) {
        return val >= 25f * Main.heatMultiplier;
    }
    /// <summary>
    /// Highest level at 55 × Main.heatMultiplier; rising heat from here powers off immediately.
    /// </summary>
    public bool heatLevelHighest {
        get {
            return heat >= (55f) * Main.heatMultiplier;
        }
    }
    /// <summary>
    /// While the override is on, the getter reports false and also clears the stored flag.
    /// </summary>
    bool forcedShutdown {
        get {
            // Clearing here means a pending shutdown does not come back when the override is later
            // turned off.
            if(shutdownOverride) {
                _forcedShutdown = false;
            }
            return _forcedShutdown;
        }
        // With the override on, the timer reset and voice are skipped, but the value is still
        // stored.
        set {
            if(!shutdownOverride) {
                if(value != _forcedShutdown) {
                    if(!value) {
                        forcedShutdownTimer = 0;
                    } else {
                        if(betty != null)
                            betty.Play(betty.snd_shutdownSeq);
                    }
                }
            }
            // Stored even when overridden; the getter then masks it.
            _forcedShutdown = value;
        }
    }
    /// <summary>
    /// Turning the override on while powered at core or highest heat cancels the pending shutdown
    /// and plays the override voice. forcedShutdown is written before _shutdownOverride changes, so
    /// its timer reset still runs.
    /// </summary>
    public bool shutdownOverride {
        get {
            return _shutdownOverride;
        }
        set {
            if(power) {
                if(heatLevelCoreWarning || heatLevelHighest) {
                    forcedShutdown = false;
                    if(betty != null)
                        betty.Play(betty.snd_shutdownOverride);
                }
            }
            // Stored after the checks, so the forcedShutdown write above sees the old override
            // value.
            _shutdownOverride = value;
        }
    }
    ZMechDFN _mechDfn;
    public Chassis chassis;
    bool _began;
    float _heatsinkPower;
    /// <summary>
    /// Created on first read, bound to this mech.
    /// </summary>
    public MainUI.RadarIcon radarIcon {
        get {
            if(_radarIcon == null) {
                _radarIcon = new MainUI.RadarIcon(this);
            }
            return _radarIcon;
        }
    }
    public LinkedList<Mech> targetedBy {
        get {
            if(_targetedBy == null) {
                _targetedBy = new LinkedList<Mech>();
            }
            return _targetedBy;
        }
    }
    /// <summary>
    /// Changing target removes this mech from the old target's targetedBy, recomputes
    /// targetStructureNode, stores the new target, then adds this mech to the new target's
    /// targetedBy. Assigning the current target does nothing.
    /// </summary>
    public object target {
        get {
            return _target;
        }
        set {
            if(value != _target) {
                // Read before _target changes, so targetMech still refers to the old target.
                if(targetMech != null) {
                    targetMech.targetedBy.Remove(this);
                }
                targetStructureNode = null;
                // A structure target is resolved to its ZNode through the ZNodeInstance on its
                // game object; any other object leaves the node null.
                if(value != null) {
                    if(value is ZAnimDefRefNode) {
                        var n = value as ZAnimDefRefNode;
                        if(n.gameObject != null) {
                            ZNodeInstance zn = n.gameObject.GetComponent<ZNodeInstance>();
                            if(zn != null) {
                                targetStructureNode = zn.zNode;
                            }
                        }
                    }
                }
                _target = value;
                // Read after the store, so this now refers to the new target.
                if(targetMech != null) {
                    targetMech.targetedBy.AddLast(this);
                }
            }
        }
    }
    /// <summary>
    /// Non-null only when the target object is a Mech.
    /// </summary>
    public Mech targetMech {
        get {
            if(target != null) {
                if(target is Mech) {
                    return target as Mech;
                }
            }
            return null;
        }
    }
    /// <summary>
    /// Set by the target setter in this class; targetMainBodyCenter uses it to find a structure's
    /// box center.
    /// </summary>
    public ZNode targetStructureNode {
        get;
        set;
    }
    /// <summary>
    /// Non-null only when the target object is a ZAnimDefRefNode.
    /// </summary>
    public ZAnimDefRefNode targetStructure {
        get {
            if(target != null) {
                if(target is ZAnimDefRefNode) {
                    return target as ZAnimDefRefNode;
                }
            }
            return null;
        }
    }
    /// <summary>
    /// A targeted mech's torso, a targeted structure's own transform, or null.
    /// </summary>
    public Transform targetMainBody {
        get {
            if(targetMech != null) {
                return targetMech.torso;
            } else if(targetStructure != null) {
                return targetStructure.gameObject.transform;
            }
            return null;
        }
    }
    /// <summary>
    /// World point to aim at: a mech's torso position, a structure's unk140 box center moved to
    /// world space (or its transform position when it has no object3D), and Vector3.zero when there
    /// is no target.
    /// </summary>
    public Vector3 targetMainBodyCenter {
        get {
            if(targetMainBody != null) {
                if(targetMech != null) {
                    return targetMainBody.position;
                } else if(targetStructureNode != null) {
                    Vector3 center = Vector3.zero;
                    if(targetStructureNode.object3D != null) {
                        center = targetStructure.transform.TransformPoint(targetStructureNode.object3D.bboxes.unk140.center);
                    } else {
                        center = targetStructure.transform.position;
                    }
                    return center;
                } else {
                    return targetMainBody.position;
                }
            }
            return Vector3.zero;
        }
    }
    /// <summary>
    /// Read through variant, so the private _mechDfn field is not what supplies it.
    /// </summary>
    ZMechDFN mechDfn {
        get {
            return variant.mechDefinition;
        }
    }

    /// <summary>
    /// Recomputed on each read from the chassis and the variant's definition.
    /// </summary>
    public float tonnage {
        get {
            return TonnageFromDFN(chassis, mechDfn);
        }
    }

    /// <summary>
    /// Puma is fixed at 35 regardless of the definition; every other chassis uses the definition's
    /// max_mass, or 0 when no definition is given.
    /// </summary>
    public static float TonnageFromDFN(Chassis chassis,ZMechDFN dfn) {
        switch (chassis)
        {
            case Chassis.Puma:
                return 35;
            default:
                if (dfn != null)
                {
                    return dfn.max_mass;
                }
                else return 0;
        }

    }
    /// <summary>
    /// The setter runs side effects only on a real change. Entering GetUp from Fallen starts the
    /// matching get-up animation once the fall has finished and sends a GetUp trigger; entering
    /// Destroyed spawns fire, collapses, leaves first-person view, plays a sound and sends a
    /// Destroyed trigger. Other states are simply stored.
    /// </summary>
    State _state;
    public State state {
        get {
            return _state;
        }
        set {
            if(_state != value) {
                switch(value) {
                    // A GetUp request from any state other than Fallen is still stored, without
                    // animation or network effects.
                    case State.GetUp:
                        if(_state == State.Fallen) {
                            // Before the fall animation reaches its end the state becomes GetUp
                            // anyway, with the animator left on its fallen clip.
                            if(myAnimator.customTimer >= 1f) {
                                if(myAnimator.state == CustomAnimator.State.FallenForward) {
                                    myAnimator.state = CustomAnimator.State.GetUpForward;
                                } else if(myAnimator.state == CustomAnimator.State.FallenBackward) {
                                    myAnimator.state = CustomAnimator.State.GetUpBackward;
                                } else {
                                    // If the animator is in neither fallen state, the request is
                                    // undone and the mech stays in its current state.
                                    value = _state;
                                }
                            }
                            if(networkedLocalPlayer) {
                                netBench.SendReliable(Network_TriggerPacket(NetWrapper.DataType.GetUp), 1);
                            }
                        }
                        break;
                    case State.Destroyed:
                        var g = ParticleMachine.QuickFire(10);
                        // SetParent with false keeps the local pose, so after zeroing the position
                        // the effect sits at the cockpit origin.
                        g.transform.SetParent(cockpit, false);
                        g.transform.localPosition = Vector3.zero;
                        // Reparenting to torsoPolygons keeps the world position; the cockpit is
                        // hidden outside first-person view, which the next lines force, and that
                        // would otherwise hide the fire too.
                        g.transform.SetParent(torsoPolygons);
                        myAnimator.state = CustomAnimator.State.Collapsed;
                        if(cameraMode == CameraMode.First) {
                            cameraMode = CameraMode.ThirdSide;
                        }
                        if(sound_destroyed != null) {
                            AudioSource.PlayClipAtPoint(sound_destroyed.clip, torso.position, 1f);
                        }
                        if(networkedLocalPlayer) {
                            netBench.SendReliable(Network_TriggerPacket(NetWrapper.DataType.Destroyed), 1);
                        }
                        break;
                }
            }

            _state = value;
        }
    }
    

    #region FootHandling
    /// <summary>
    /// Foot rotations captured when each foot touches down; LateUpdate holds them while planted and
    /// eases them toward the animation while lifted.
    /// </summary>
    Quaternion footL_plantedRot;
    Quaternion footR_plantedRot;
    float _footR_stepDown;
    /// <summary>
    /// Detects sign changes of the step curve value: going from ≥ 0 to &lt; 0 plants the foot,
    /// plays the step sound and records a rotation aligned to the slope, and going back to ≥ 0
    /// lifts it. Example: 0.2 to -0.1 plants, -0.1 to 0.3 lifts.
    /// </summary>
    float footR_stepDown {
        get {
            return _footR_stepDown;
        }
        set {
            if(value != _footR_stepDown) {
                // Both conditions are needed so only the crossing frame acts, not every frame the
                // value stays negative.
                if(value < 0 && _footR_stepDown >= 0) {
                    if(!footR_planted) {
                        footR_planted = true;
                        if(footTestSound != null) {
                            AudioSource.PlayClipAtPoint(footTestSound.clip, rFoot.position, 0.5f);
                        }
                        // Built from the foot's forward and the ground normal, so a planted foot
                        // stays flat on the slope.
                        footR_plantedRot = Quaternion.LookRotation(rFoot.forward, mNode.slopeNormal);
                    }
                } else if(value >= 0 && _footR_stepDown < 0) {
                    if(footR_planted) {
                        footR_planted = false;
                    }
                }
            }
            _footR_stepDown = value;
        }
    }
    float _footL_stepDown;
    /// <summary>
    /// Same crossing logic as the right foot, for the left foot.
    /// </summary>
    float footL_stepDown {
        get {
            return _footL_stepDown;
        }
        set {
            if(value != _footL_stepDown) {
                if(value < 0 && _footL_stepDown >= 0) {
                    if(!footL_planted) {
                        footL_planted = true;
                        if(footTestSound != null) {
                            AudioSource.PlayClipAtPoint(footTestSound.clip, lFoot.position, 0.5f);
                        }
                        footL_plantedRot = Quaternion.LookRotation(lFoot.forward, mNode.slopeNormal);
                    }
                } else if(value >= 0 && _footL_stepDown < 0) {
                    if(footL_planted) {
                        footL_planted = false;
                    }
                }
            }
            _footL_stepDown = value;
        }
    }
    #endregion
    /// <summary>
    /// The setter shows the cockpit model only in first-person view; any other mode hides it.
    /// </summary>
    private CameraMode _cameraMode;
    public CameraMode cameraMode {
        get {
            return _cameraMode;
        }
        set {
            if(value != _cameraMode) {
                if(cockpit != null) {
                    if(value == CameraMode.First) {
                        cockpit.gameObject.SetActive(true);
                    } else {
                        cockpit.gameObject.SetActive(false);
                    }
                }
            }
            _cameraMode = value;
        }
    }

    /// <summary>
    /// Created in SetUp as the parent of this object; it carries position, speeds and turning flags
    /// for the whole mech.
    /// </summary>
    public MovementNode mNode;
    /// <summary>
    /// Created in SetUp; AnimUpdate drives its state, timer and blending.
    /// </summary>
    public CustomAnimator myAnimator;




    [Space]
    public AnimationClip anim_Stand;
    public AnimationClip anim_Step;
    public AnimationClip anim_Walk;
    public AnimationClip anim_Trot;
    public AnimationClip anim_Run;
    public AnimationClip anim_fallf;
    public AnimationClip anim_fallb;
    public AnimationClip anim_getupf;
    public AnimationClip anim_getupb;
    public AnimationClip anim_collapse;
    public AnimationCurve speedBlendCurve;
    public AnimationCurve footStepCurve_walk_L;
    public AnimationCurve footStepCurve_walk_R;
    public AnimationCurve footStepCurve_trot_L;
    public AnimationCurve footStepCurve_trot_R;

    ZSound footTestSound;//temporary soil test
    ZSound sound_destroyed;
    ZSound sound_powerup;
    ZSound sound_shutDown;

    float _animation_Translation_Run;

    #region Mech Animation related
    /// <summary>
    /// Unnormalized to account for speed
    /// </summary>
    public float animation_Translation_Run {
        get {
            return _animation_Translation_Run;
        }
        set {
            _animation_Translation_Run = value;
        }
    }
    #endregion

    #region Mech anatomy points
    /// <summary>
    /// Head and cockpit are found or built in SetUp; the cockpit is the HUD model placed under the
    /// torso.
    /// </summary>
    Transform head;
    Transform cockpit;
    public Transform torso;
    Transform _torsoPolygons;
    /// <summary>
    /// Assigned in SetUp from the "torso_polys" child; the destroyed-state fire and the torso
    /// collider size come from it.
    /// </summary>
    public Transform torsoPolygons {
        get {
            return _torsoPolygons;
        }
    }
    public Transform rThigh;
    public Transform rCalf;
    public Transform rFoot;
    public Transform rFootLeaf;
    public Transform rarm;
    public Transform rhand;
    public Transform larm;
    public Transform lhand;
    Quaternion lhandRotation;
    Quaternion rhandRotation;
    public Transform lThigh;
    public Transform lCalf;
    public Transform lFoot;
    public Transform lFootLeaf;
    #endregion
    /// <summary>
    /// Cached lowercase chassis name, e.g. Chassis.Thor gives "thor", used to build model ids such
    /// as "mech_thor" and to find the model's root child.
    /// </summary>
    string _chassisCodename;
    string chassisCodename {
        get {
            if(_chassisCodename == null) {
                _chassisCodename = chassis.ToString().ToLowerInvariant();
            }
            return _chassisCodename;
        }
    }

    /// <summary>
    /// Hip travel of one loop of each gait, measured in GenerateMechAnimation; they key the speed
    /// blend curve and scale animation playback.
    /// </summary>
    public float animation_Translation_Trot;
    public float animation_Translation_Step;
    public float animation_Translation_Walk;
    #region Leg animation control
    /// <summary>
    /// Hip position in the stand clip's first frame; its length sets the ground ray in Update.
    /// </summary>
    public Vector3 hipStandPosition = Vector3.zero;
    /// <summary>
    /// Used for when standing up from lying down (getup animations forward)
    /// </summary>
    public Vector3 getupForwardOffset = Vector3.zero;

    /// <summary>
    /// World point that hands aim at and that the state bundle reports; the player moves it with
    /// the mouse and AI sets it to the target.
    /// </summary>
    public Transform aimPoint;

    /// <summary>
    /// Set and cleared by the footstep setters; every state other than Motion lifts both feet.
    /// </summary>
    public bool footR_planted = true;
    public bool footL_planted = true;
    /// <summary>
    /// Body offset that follows slope-induced foot height changes, eased at 2 units per second in
    /// LateUpdate.
    /// </summary>
    Vector3 legSlouch;

    GameObject _aimedObject;
    /// <summary>
    /// Whenever the aimed object changes, aimedZAnimRef is refreshed from its ZAnimDefRefNode
    /// component, or set to null.
    /// </summary>
    public GameObject aimedObject {
        get {
            return _aimedObject;
        }
        set {
            if(_aimedObject != value) {
                aimedZAnimRef = null;
                if(value != null) {
                    aimedZAnimRef = value.GetComponent<ZAnimDefRefNode>();
                }
                _aimedObject = value;
            }
        }
    }
    /// <summary>
    /// Cached from aimedObject for structure targeting.
    /// </summary>
    public ZAnimDefRefNode aimedZAnimRef;
    #endregion
    #region Weaponry

    public enum FireMode { Chain, Single, Group };
    /// <summary>
    /// Chain fires the current weapon and advances on trigger release, Group fires all weapons,
    /// Single has no firing branch in WeaponUpdate.
    /// </summary>
    public FireMode fireMode;
    public BoxCollider torsoCollider;
    /// <summary>
    /// Networked local players send a WeapSelect packet holding the dictionary key of the new
    /// weapon; the key is 0 when the weapon is not found.
    /// </summary>
    public Weapon currentWeapon {
        get {
            return variant.currentWeapon;
        }
        set {
            if(networkedLocalPlayer) {
                if(value != variant.currentWeapon) {
                    int weap = 0;
                    // The whole dictionary is scanned, so with duplicate entries the last matching
                    // key wins.
                    foreach(var i in weapons) {
                        if(i.Value == value) {
                            weap = i.Key;
                        }
                    }
                    netBench.SendReliableFile(Network_IntPacket(NetWrapper.DataType.WeapSelect, weap), 1);
                }
            }
            variant.currentWeapon = value;
        }
    }
    /// <summary>
    /// NextWeapon indexes this by Key + 1 and 0, so it expects keys numbered 0 to Count - 1.
    /// </summary>
    public Dictionary<int, Weapon> weapons
    {
        get { return variant.weapons; }
      
    }
    /// <summary>
    /// Added in SetUp with every constraint frozen and infinite drag, so physics does not move the
    /// mech; code moves the node directly.
    /// </summary>
    public Rigidbody rBody;
    public UnitColliderManager unitColliderManager;
    #endregion
    #region Control
    [Space]
    public ControlMode controlMode;
    /// <summary>
    /// Player reads local input, AI runs the AI method, Networked mirrors state received from
    /// another client.
    /// </summary>
    public enum ControlMode {
        Player,
        AI,
        Networked
    }

	/// <summary>
	/// While locked, the mouse drives torso twist and the aim uses the screen center.
	/// </summary>
	public bool torsoTwistLock;
    /// <summary>
    /// Measures how long the freelook button has been held, up to 1 second, to tell a tap from a
    /// hold.
    /// </summary>
    float torsoTwistLockToggleTimer;
    /// <summary>
    /// Smoothed twist rotation applied to the torso each LateUpdate.
    /// </summary>
    public Quaternion torsoTwistRotation;
    public Quaternion torsoTwistCameraRotation;
    /// <summary>
    /// x is yaw and y is pitch in degrees, clamped in Update to the definition's torso limits.
    /// </summary>
    public Vector3 torsoTwist;
    /// <summary>
    /// Recoil added by TorsoTwistRecoil and decayed in Update; it is combined with twist for the
    /// torso and cameras.
    /// </summary>
    public Vector3 torsoRecoil;
    /// <summary>
    /// Smoothed roll-like camera push from turning, used only by the first-person camera.
    /// </summary>
    public Quaternion turningRotationPush;
	/// <summary>
	/// Camera rig built in SetUp: a center node under this mech, with side and high viewpoints as
	/// its children.
	/// </summary>
	Transform cameraNodes_center;
	Transform cameraNode_2;
	Transform cameraNode_3;
    
    /// <summary>
    /// Picks or cycles an enemy mech target. Non-enemy or destroyed targets are dropped first. With
    /// no target it prefers a live, powered enemy already targeting this mech, then the nearest
    /// enemy. With a target that is not targeting back, it switches to any enemy that is; otherwise
    /// it steps through world.mechs, wrapping at the end, to the next enemy that is powered or
    /// visible through an active probe.
    /// </summary>
    void EnemyMechTargetCycle()
    {
        if(targetMech != null) {
            if(!iff.IsEnemy(targetMech.iff)) {
                target = null;
            }
        }
        if(targetMech != null) {
            if(targetMech.state == State.Destroyed) {
                target = null;
            }
        }
        // Runs after the drops above, so a target just cleared is replaced in the same call.
        if(targetMech == null) {
            foreach(Mech i in targetedBy) {
                if(i.iff.IsEnemy(iff) && i.state != State.Destroyed && i.power) {
                    target = i;
                    break;
                }
            }
            // GetNearestEnemyMech can return null, which leaves the mech without a target.
            if(targetMech == null) {
                target = GetNearestEnemyMech();
            }
        } else {
            // Remembered so the cycle below can tell whether the retaliation search already
            // switched target.
            Mech saved = targetMech;
            if(targetMech.targetMech != this) {
                foreach(Mech i in world.mechs) {
                    if(i != this && iff.IsEnemy(i.iff) && i.state != State.Destroyed && i.power) {
                        if(i.targetMech == this) {
                            target = i;
                            break;
                        }
                    }
                }
            }
            // Example with mechs [this, A, B, C], target A, B friendly and C a powered enemy: the
            // walk from A passes B and stops at C. If nothing qualifies, the walk reaches A again
            // and the same target is reassigned, which does nothing.
            if(saved == targetMech) {
                // Find returns null when the target is not in world.mechs, and then nothing
                // changes.
                var nextFind = world.mechs.Find(targetMech);
                while(nextFind != null) {
                    if(nextFind != nextFind.List.Last) {//Step forward, wrapping around at the end of the list
                        nextFind = nextFind.Next;
                    } else {
                        nextFind = nextFind.List.First;
                    }

                    if(nextFind.Value == saved) {
                        break;
                    }
                    // The walk checks enemy status and power, not destruction; reaching the start
                    // again ends the loop.
                    if(nextFind.Value.iff.IsEnemy(iff) && (nextFind.Value.power || (nextFind.Value.power == false && activeProbe))) {
                        break;
                    }
                }
                if(nextFind != null) {
                    target = nextFind.Value;
                }
            }
        }
    }
    /// <summary>
    /// Returns the nearest live enemy by distance between movement nodes; unpowered enemies count
    /// only when this mech has a working active probe. Equal distances keep the first found, and no
    /// candidate gives null.
    /// </summary>
    public Mech GetNearestEnemyMech() {
        float closestDist = Mathf.Infinity;
        Mech closestMech = null;
        foreach(Mech i in world.mechs) {
            if(i.iff.IsEnemy(this.iff)) {
                if(i.state != State.Destroyed) {
                    if(i.power || (!i.power && activeProbe)) {
                        float newDist = Vector3.Distance(i.mNode.transform.position, mNode.transform.position);
                        if(closestMech == null) {
                            closestMech = i;
                            closestDist = newDist;
                        } else {
                            if(newDist < closestDist) {
                                closestMech = i;
                                closestDist = newDist;
                            }
                        }
                    }
                }
            }
        }
        return closestMech;
    }
    /// <summary>
    /// Steers toward the path node at the end of currentPath and drops the path once it is empty.
    /// </summary>
    public void FollowPath() {
        if(path != null) {
            mNode.allMovementNeed = false;
            path.Update();
            if(path.currentPath.Count > 0) {
                // The path is read from its last entry, so that end holds the next node to reach.
                AStar.Node n = path.currentPath.Last.Value;
                // The node is moved into the mech's local space, its height is zeroed, and it is
                // moved back, so only horizontal direction counts.
                Vector3 withOutHeight = mNode.transform.InverseTransformPoint(n.position);
                withOutHeight.y = 0;
                withOutHeight = mNode.transform.TransformPoint(withOutHeight);
                // A face angle of 7.5 degrees and the path's checkDistance as the slowdown range.
                DriveTowardsPoint(withOutHeight, 7.5f, 0, path.checkDistance);
            } else {
                path = null;
            }
        }
    }
    /// <summary>
    /// With no target this looks for one; a destroyed mech target is released both from task and
    /// from target.
    /// </summary>
    void TargetIdleSearch() {
        if(target == null) {
            EnemyMechTargetCycle();
        } else {
            if(targetMech != null) {
                if(targetMech.state == State.Destroyed) {
                    if(task.mTarget == targetMech) {
                        task.target = null;
                    }
                    target = null;
                }
            }
        }
    }
    #region struct Task
    /// <summary>
    /// A value type: AI works on the task field directly, and a copy made elsewhere would not
    /// change it.
    /// </summary>
    public struct Task {
        public object target;
        public TaskType taskType;
        /// <summary>
        /// Non-null only when target is a Mech.
        /// </summary>
        public Mech mTarget {
            get {
                if(target != null) {
                    if(target is Mech) {
                        return target as Mech;
                    }
                }
                return null;
            }
        }
        public Transform mBody {
            get {
                if(mTarget != null) {
                    return mTarget.torso;
                }
                return null;
            }
        }
        public enum TaskType {
            EngageAtWill,
            Escort,
            FullEngage
        }
    }
    #endregion struct Task
    /// <summary>
    /// Runs only for AI mechs each Update. A powered-down AI restarts when raw heat is under 30,
    /// gets up once a fall has finished, finds a target, turns EngageAtWill into FullEngage, twists
    /// the torso toward the target at up to 240 degrees per second, moves, and aims at the target.
    /// It stops movement when not in Motion or without a mech target.
    /// </summary>
    public void AI() {
        if(controlMode == ControlMode.AI) {
            if(state != State.Destroyed) {
                // This compares heat with 30 without Main.heatMultiplier, while the power setter
                // refuses at 30 × multiplier.
                if(!power && heat < 30) {
                    power = true;
                }
                if(power) {
                    switch(state) {
                        // Only Fallen reacts here, and only once the fall clip has finished (timer
                        // at 1).
                        case State.Fallen:
                            if(myAnimator.customTimer >= 1f) {
                                state = State.GetUp;
                            }
                            break;
                    }

                    // Target search happens before the task update, so a new target joins the task
                    // in the same frame.
                    TargetIdleSearch();
                    switch(task.taskType) {
                        case Task.TaskType.EngageAtWill:
                        case Task.TaskType.FullEngage:
                            if(target != null) {
                                if(target != task.target) {
                                    task.target = target;
                                }
                            }
                            // EngageAtWill lasts one pass and then becomes FullEngage.
                            if(task.taskType == Task.TaskType.EngageAtWill) {
                                task.taskType = Task.TaskType.FullEngage;
                            }
                            break;
                    }

                    switch(task.taskType)//Torso twisting
                    {
                        case Task.TaskType.Escort:
                        case Task.TaskType.EngageAtWill:
                        case Task.TaskType.FullEngage:
                            if(targetMech != null) {
                                Quaternion origRot = torso.rotation;
                                // Yaw between the torso parent's backward axis and the direction
                                // to the target, around its up axis; the torso is measured from
                                // backward because the model is turned 180 degrees in SetUp.
                                float X = Main.SignedVectorAngle(-torso.parent.forward, (targetMech.torso.position - torso.parent.position).normalized, torso.parent.up);
                                // Both points start as the target's torso in the parent's local
                                // space; flattening one lets the angle between them give the
                                // pitch.
                                Vector3 onPlaneForw = torso.parent.InverseTransformPoint(targetMech.torso.position);
                                Vector3 onPlaneForw2 = torso.parent.InverseTransformPoint(targetMech.torso.position);
                                onPlaneForw.y = 0;
                                float Y = Main.SignedVectorAngle(onPlaneForw, onPlaneForw2, Vector3.right);
                                // Degrees per second; at 60 frames per second this moves each
                                // twist axis by 4 degrees per frame.
                                float maxVar = 60f * 4;//Degrees per second allowed
                                torsoTwist.x = Mathf.MoveTowards(torsoTwist.x, -X, Time.deltaTime * maxVar);
                                torsoTwist.y = Mathf.MoveTowards(torsoTwist.y, -Y, Time.deltaTime * maxVar);
                                torso.rotation = origRot;
                            }
                            break;
                    }
                    switch(task.taskType)//Body moving
                    {
                        case Task.TaskType.Escort:
                            EngageTowardsTaskMech();
                            break;
                        case Task.TaskType.EngageAtWill:
                        case Task.TaskType.FullEngage:
                            if(task.mTarget != null) {
                                float dist = Vector3.Distance(task.mBody.position, torso.position);
                                if(dist > 90f) {
                                    EngageTowardsTaskMech();
                                } else {
                                    // Within 90 units the AI heads for a point 20 units along the
                                    // negative forward axis of the target's movement node.
                                    DriveTowardsPoint(task.mBody.position - task.mTarget.mNode.transform.forward * 20, 0, 0, 20);
                                }
                            }
                            break;
                    }


                    // The AI aims straight at the target's main body position each frame.
                    if(targetMainBody != null) {
                        aimPoint.position = targetMainBody.transform.position;
                    }
                }

                // Movement intent is cleared whenever the mech is not in Motion or has no mech
                // target.
                if(state != State.Motion) {
                    mNode.allMovementNeed = false;
                } else if(targetMech == null) {
                    mNode.allMovementNeed = false;
                }
            } else {
                mNode.allMovementNeed = false;
            }
        }
    }
    /// <summary>
    /// Casts from the torso toward the point on all layers except 2 and 9, stopping 10 units short
    /// so colliders at the target itself do not count; true means nothing was hit. The model is
    /// placed on layer 2 in SetUp. The mask ~(1&lt;&lt;2 | 1&lt;&lt;9) is every bit except 4 and
    /// 512.
    /// </summary>
    public bool CanSeePoint(Vector3 point) {
        RaycastHit hit;
        LayerMask mask = ~(1 << 2 | 1 << 9);
        return !Physics.Raycast(torso.position, point - torso.position, out hit, Vector3.Distance(torso.position, point) - 10, mask);
    }
    /// <summary>
    /// Returns the signed yaw to the point and, when apply is set, raises the turn flags outside a
    /// dead zone of ±faceAngle. Example with faceAngle 5: X = 12 sets leftNeed, X = -12 sets
    /// rightNeed, X = 3 clears both.
    /// </summary>
    public float SteerTowardsPoint(Vector3 point, float faceAngle, bool apply = true) {
        float X = Main.SignedVectorAngle(mNode.transform.forward, (point - mNode.transform.position).normalized, mNode.transform.up);
        if(apply) {
            mNode.rightNeed = X < -faceAngle;
            mNode.leftNeed = X > faceAngle;
        }
        return X;
    }
    /// <summary>
    /// Same as above with away added to the angle, so the mech steers toward a direction offset
    /// from the point.
    /// </summary>
    public float SteerTowardsPoint(Vector3 point, float faceAngle, float away, bool apply = true) {
        float X = Main.SignedVectorAngle(mNode.transform.forward, (point - mNode.transform.position).normalized, mNode.transform.up);
        X += away;
        if(apply) {
            mNode.rightNeed = X < -faceAngle;
            mNode.leftNeed = X > faceAngle;
        }
        return X;
    }
    /// <summary>
    /// Builds a path to the subject from the nearest AI net only when no path exists; an existing
    /// path is kept until FollowPath clears it.
    /// </summary>
    public void GetPathToSubject(GameObject sbj) {
        AStar.Net closest = AStar.ClosestToPoint(Main.reader.world.aiNets, mNode.transform.position, true);
        if(closest != null) {
            if(path == null) {
                path = new AStar.Path(mNode.gameObject, 20);
                path.BuildPath(mNode.transform.position, sbj.transform.position, closest);
            }
        }
    }
    /// <summary>
    /// Within 90 units with a clear line it drives straight at the task mech, otherwise it
    /// pathfinds. The face angle narrows from 80 to 5 degrees as the distance goes from 20 to 40,
    /// e.g. at 30 units the midpoint is 0.5 and the angle 42.5.
    /// </summary>
    public void EngageTowardsTaskMech() {
        if(task.mTarget != null) {
            float dist = Vector3.Distance(torso.position, task.mBody.position);
            bool cantSeeTarget = false;
            // The raycast only runs within 90 units; farther targets go to pathfinding without a
            // sight check.
            if(dist <= 90) {
                RaycastHit hit;
                LayerMask mask = ~(1 << 2 | 1 << 9);
                cantSeeTarget = Physics.Raycast(torso.position, task.mBody.position - torso.position, out hit, dist, mask);
            }

            // Pathfinding is used both when blocked and when far; a direct approach discards any
            // existing path.
            if(cantSeeTarget || dist > 90) {
                GetPathToSubject(task.mTarget.mNode.gameObject);
                FollowPath();
            } else {
                path = null;
                float midpoint = Mathf.Clamp01(Main.Remap(dist, 20, 40, 0, 1));
                float faceAngle = 80f;
                faceAngle = Mathf.Lerp(80, 5, midpoint);
                DriveTowardsPoint(task.mTarget.mNode.transform.position, faceAngle, 20, 20);
            }
        }
    }
    /// <summary>
    /// Turns toward the point and picks full forward or full reverse from a power value combining
    /// heading error and distance. Between -0.5 and 0.5 the speed target is left unchanged.
    /// </summary>
    public void DriveTowardsPoint(Vector3 point, float faceAngle, float approachMargin = 0, float maxDist = 20) {
        mNode.allMovementNeed = false;
        float X = SteerTowardsPoint(point, faceAngle, false);
        // The distance is raised to at least approachMargin so the range factor never falls below
        // its low end.
        float dist = Mathf.Clamp(Vector3.Distance(point, mNode.transform.position), approachMargin, Mathf.Infinity);
        // The heading error is remapped from 0..24.5 degrees onto 1..0 and clamped to -1..1, so
        // facing the point gives 1, an error of 24.5 gives 0, and larger errors turn negative
        // toward reverse.
        float power = Mathf.Clamp(Main.Remap(Mathf.Abs(X), 0, 24.5f, 1, 0), -1, 1);
        // The range factor, clamped to 0..1, is 0 at approachMargin and 1 at maxDist, so power
        // fades near the point without changing sign.
        power *= Mathf.Clamp01(Main.Remap(dist, approachMargin, maxDist, 0, 1));
        SteerTowardsPoint(point, faceAngle, true);
        // Example: a small error such as 6 degrees at full range keeps power near 0.75, so the
        // mech goes to full forward speed.
        if(power >= 0.5f) {
            mNode.speedTarget = mNode.topForwardSpeed;
        }
        // Reverse is chosen only when power is clearly negative and speedForward exceeds
        // speedBackward.
        if(power <= -0.5f) {
            if(mNode.speedForward > mNode.speedBackward) {
                mNode.speedTarget = mNode.topBackwardSpeed;
            }
        }
    }
    /// <summary>
    /// Like DriveTowardsPoint, but the heading is offset by 90 degrees so the mech moves across the
    /// point's direction; the side is picked from the sign of X, and reverse is allowed whatever
    /// the current speeds.
    /// </summary>
    public void CircleAroundPoint(Vector3 point, float faceAngle, float approachMargin = 0, float maxDist = 20) {
        mNode.allMovementNeed = false;
        float X = SteerTowardsPoint(point, faceAngle, false);
        // X greater than 0 picks -90, otherwise +90.
        float away = 90;
        if(X > 0) {
            away = -90;
        }
        float XReal = SteerTowardsPoint(point, faceAngle, away, false);
        float dist = Mathf.Clamp(Vector3.Distance(point, mNode.transform.position), approachMargin, Mathf.Infinity);
        float power = Mathf.Clamp(Main.Remap(Mathf.Abs(XReal), 0, 24.5f, 1, 0), -1, 1);
        power *= Mathf.Clamp01(Main.Remap(dist, approachMargin, maxDist, 0, 1));
        // This overload applies the turn flags with the offset angle.
        SteerTowardsPoint(point, faceAngle, away);
        if(power >= 0.5f) {
            mNode.speedTarget = mNode.topForwardSpeed;
        }
        if(power <= -0.5f) {
            mNode.speedTarget = mNode.topBackwardSpeed;
        }
    }
    /// <summary>
    /// Called at the end of LateUpdate; it writes through the heat setter, so the shutdown rules
    /// run every frame.
    /// </summary>
    void HeatUpdate() {
        //Dissipation through cooling strategies
        if(controlMode != ControlMode.Networked) {
            // The skip flag lasts one frame: it is consumed here instead of cooling.
            if(!skipCoolingThisCycle) {
                float deltaTime = Time.deltaTime;
                // At exactly 0 or below, the else branch holds heat at 0, so any rise from zero
                // comes from other writers of heat.
                if(heat > 0) {
                    if(power) {
                        // Powered: movement adds up to 3 per second at top forward speed and heat
                        // sinks remove heatsinkPower per second. Example: full speed with
                        // heatsinkPower 2 gives +1 per second. Outside_Heatpoints is added per
                        // frame, not scaled by deltaTime.
                        heat += (Outside_Heatpoints) + ((mNode.absoluteSpeed * 3f) / mNode.topForwardSpeed) * deltaTime - (deltaTime * heatsinkPower);
                    } else {
                        // Unpowered: no movement heat and heat sinks work at double rate.
                        heat += (Outside_Heatpoints) - 2f * deltaTime * heatsinkPower;
                    }
                } else {
                    // A value pushed below zero by the last step is reset here on the next frame.
                    heat = 0;
                }
            } else {
                skipCoolingThisCycle = false;
            }
        }
    }
    /// <summary>
    /// Fixed at 16 degrees, which keeps Outside_Heatpoints at 0.
    /// </summary>
    float Temperature {
        get {
            return 16;//Temporary
        }
    }
    /// <summary>
    /// Below -30 it returns (Temperature + 30) / 10, e.g. -40 gives -1; with Temperature at 16 it
    /// returns 0.
    /// </summary>
    float Outside_Heatpoints {
        get {
            if(Temperature < -30) {
                return (Temperature + 30) / 10f;
            }
            if(Temperature < -30) {
                return (Temperature - 50) / 10f;
            }
            return 0;
        }
    }

    /// <summary>
    /// Recomputed every Update as the sum of coolingValue over functional heat sinks.
    /// </summary>
    public float heatsinkPower {
        get {
            return _heatsinkPower;
        }
    }

    /// <summary>
    /// These wrappers return false unless the mech is Player-controlled, so AI and Networked mechs
    /// ignore local input.
    /// </summary>
    bool InputNeedKeyDown(KeyCode k) {
        if(controlMode == ControlMode.Player) {
            return Input.GetKeyDown(k);
        }
        return false;
    }
    bool InputNeedButtonDown(string keyName) {
        if(controlMode == ControlMode.Player) {
            return Input.GetButtonDown(keyName);
        }
        return false;
    }
    bool InputNeedKey(KeyCode k) {
        if(controlMode == ControlMode.Player) {
            return Input.GetKey(k);
        }
        return false;
    }
    bool InputNeedButton(string keyName) {
        if(controlMode == ControlMode.Player) {
            return Input.GetButton(keyName);
        }
        return false;
    }
    bool InputNeedMouseButton(int k) {
        if(controlMode == ControlMode.Player) {
            return Input.GetMouseButton(k);
        }
        return false;
    }
    bool InputNeedMouseButtonUp(int k) {
        if(controlMode == ControlMode.Player) {
            return Input.GetMouseButtonUp(k);
        }
        return false;
    }
    bool InputNeedMouseButtonDown(int k) {
        if(controlMode == ControlMode.Player) {
            return Input.GetMouseButtonDown(k);
        }
        return false;
    }
    /// <summary>
    /// Runs after the animation has posed the skeleton: it adds lean, torso stabilization, twist,
    /// hand aim, slope-fitted feet, leg IK and foot rotation, then weapons, camera and heat.
    /// </summary>
    void LateUpdate() {
        // The model root's rotation is reset each frame so the lean below does not accumulate.
        transform.GetChild(0).localRotation = Quaternion.identity;
        // Leans the model by a quarter of the turn speed difference, scaled by normalized speed;
        // e.g. left 20, right 0 at full speed gives 5 degrees.
        transform.GetChild(0).Rotate(0, 0, (mNode.turningSpeed_L - mNode.turningSpeed_R) * 0.25f * mNode.absoluteSpeedNormalized);
        // Only the player's first-person view gets the torso stabilization, and it fades out as
        // the fall blend rises.
        if(cameraMode == CameraMode.First && controlMode == ControlMode.Player) {
            if(myAnimator.fallenBlend < 1f) {
                Quaternion origRot = torso.rotation;
                torso.localRotation = Quaternion.Slerp(torso.localRotation, torso.localRotation * Quaternion.Inverse(torso.parent.localRotation), 0.5f);
                torso.localRotation = Quaternion.SlerpUnclamped(torso.localRotation, torso.localRotation * torso.localRotation, -1f);
                // When slow or standing, the torso is pulled halfway toward the node's heading
                // turned 180 degrees.
                torso.rotation = Quaternion.Slerp(torso.rotation, mNode.transform.rotation * Quaternion.Euler(0, 180, 0), (1f - mNode.absoluteSpeedNormalized) * (1f - myAnimator.fallenBlend) * 0.5f);
                // The torso's forward is then projected onto the node's ground plane so the view
                // does not pitch with the walk.
                Vector3 onPl = Vector3.ProjectOnPlane(torso.forward, mNode.transform.up);
                torso.LookAt(torso.position + onPl, mNode.transform.up);
                torso.rotation = Quaternion.Slerp(origRot, torso.rotation, 0.5f);
                torso.rotation = Quaternion.Slerp(torso.rotation, origRot, myAnimator.fallenBlend);
            }
        }
        // Twist and its camera copy are eased each frame by Time.deltaTime ×
        // Main.appliedTorsoTwist, so the camera trails the torso slightly.
        float torsoTwistInterpolate = Main.appliedTorsoTwist;
        torsoTwistRotation = Quaternion.Slerp(torsoTwistRotation, (Quaternion.Euler(torsoTwist.y, torsoTwist.x, 0) * Quaternion.Euler(torsoRecoil.y, torsoRecoil.x, torsoRecoil.z)), Time.deltaTime * torsoTwistInterpolate);
        torsoTwistCameraRotation = Quaternion.Slerp(torsoTwistCameraRotation, torsoTwistRotation, Time.deltaTime * torsoTwistInterpolate);
        // Applied on top of the animated pose and faded to nothing as the mech falls.
        torso.localRotation *= Quaternion.Slerp(torsoTwistRotation, Quaternion.identity, myAnimator.fallenBlend);
        // Hands aim only while powered; otherwise they keep their last smoothed rotation.
        if(power) {
            rhand.LookAt(aimPoint.position, torso.up);
            // The 180-degree turn matches the model being turned 180 degrees in SetUp.
            rhand.Rotate(0, 180, 0);
            // Eased at 2 per second toward the aim, and toward identity as the fall blend rises.
            rhandRotation = Quaternion.Slerp(rhandRotation, Quaternion.Slerp(rhand.localRotation, Quaternion.identity, myAnimator.fallenBlend), Time.deltaTime * 2f);
            rhand.localRotation = rhandRotation;


            lhand.LookAt(aimPoint.position, torso.up);
            lhand.Rotate(0, 180, 0);
            lhandRotation = Quaternion.Slerp(lhandRotation, Quaternion.Slerp(lhand.localRotation, Quaternion.identity, myAnimator.fallenBlend), Time.deltaTime * 2f);
            lhand.localRotation = lhandRotation;
        }


        #region Foot ground placements

        // Temporary transforms borrowed from TransformOperator; every Get in this block is paired
        // with a Release after the leg IK.
        TransformOperator upsideDown = TransformOperator.Get();
        Transform ikRoot = upsideDown.tr;

        TransformOperator l = TransformOperator.Get();
        Transform lFootGoal = l.tr;

        TransformOperator r = TransformOperator.Get();
        Transform rFootGoal = r.tr;

        // Ground up vector tilted toward the slope normal by at most 30 degrees (π/6).
        Vector3 parentSlope = Vector3.RotateTowards(Vector3.up, mNode.slopeNormal, Mathf.PI / 6f, Mathf.Infinity);
        // Foot offsets from the node, flattened onto the node's own plane, used as the level
        // reference.
        Vector3 orthodoxLeft = Vector3.ProjectOnPlane(lFoot.transform.position - mNode.transform.position, mNode.transform.up);
        Vector3 orthodoxRight = Vector3.ProjectOnPlane(rFoot.transform.position - mNode.transform.position, mNode.transform.up);

        // The IK root starts at the node's origin with no rotation so the goals can be attached in
        // level space.
        ikRoot.SetParent(mNode.transform);
        ikRoot.localPosition = Vector3.zero;
        ikRoot.localRotation = Quaternion.identity;

        lFootGoal.position = lFoot.transform.position;
        lFootGoal.rotation = lFoot.transform.rotation;

        rFootGoal.position = rFoot.transform.position;
        rFootGoal.rotation = rFoot.transform.rotation;

        // Parenting keeps world poses, so rotating the root afterward swings both goals around the
        // node's origin.
        lFootGoal.SetParent(ikRoot);
        rFootGoal.SetParent(ikRoot);

        // Aims the root along the tilted up vector and then turns it so the level plane lines up
        // with the slope.
        ikRoot.LookAt(mNode.transform.position + parentSlope, mNode.transform.forward);
        ikRoot.Rotate(90, 0, 0);
        ikRoot.Rotate(0, 180, 0);

        // The real feet take the tilted goal poses.
        lFoot.transform.position = lFootGoal.transform.position;
        lFoot.transform.rotation = lFootGoal.transform.rotation;
        rFoot.transform.position = rFootGoal.transform.position;
        rFoot.transform.rotation = rFootGoal.transform.rotation;

        // Tilted foot offsets flattened onto the slope plane, compared with the level ones to find
        // the height change.
        Vector3 transformedLeft = Vector3.ProjectOnPlane(lFoot.transform.position - mNode.transform.position, parentSlope);
        Vector3 transformedRight = Vector3.ProjectOnPlane(rFoot.transform.position - mNode.transform.position, parentSlope);
        Vector3 lPoss = lFoot.transform.position;
        Vector3 rPoss = rFoot.transform.position;
        // The slouch follows the left foot's change when that foot dropped, otherwise the right
        // foot's.
        if(transformedLeft.y < orthodoxLeft.y) {
            legSlouch = Vector3.MoveTowards(legSlouch, transformedLeft - orthodoxLeft, Time.deltaTime * 2);
        } else {
            legSlouch = Vector3.MoveTowards(legSlouch, transformedRight - orthodoxRight, Time.deltaTime * 2);
        }
        // The body moves by the slouch and the feet are put back, so only the hips sink and the
        // feet stay on the slope.
        torso.parent.Translate(legSlouch, Space.World);
        lFoot.transform.position = lPoss;
        rFoot.transform.position = rPoss;

        // Goals and root are detached before release.
        rFootGoal.SetParent(null);
        lFootGoal.SetParent(null);
        ikRoot.SetParent(null);
        #endregion


        // Leg joints are reset so the IK starts from rest and does not build on last frame's
        // result.
        rThigh.localRotation = Quaternion.identity;
        lThigh.localRotation = Quaternion.identity;
        rCalf.localRotation = Quaternion.identity;
        lCalf.localRotation = Quaternion.identity;
        // The knee bend plane follows the node's right axis, flipped for non-chicken legs so the
        // knee bends the other way.
        Vector3 nodeYZplane = mNode.transform.right;
        if(!mechDfn.chicken) {
            nodeYZplane = -nodeYZplane;
        }
        // Both legs use the same plane; each solves toward its foot's current position.
        WholeLegIK(rThigh, rCalf, rFootLeaf, rFoot, nodeYZplane, mechDfn.chicken);
        WholeLegIK(lThigh, lCalf, lFootLeaf, lFoot, nodeYZplane, mechDfn.chicken);

        // Released after WholeLegIK returns, which borrows its own temporaries.
        r.Release();
        l.Release();
        upsideDown.Release();

        // Lifted feet ease at 5 per second toward the animated rotation; planted feet keep the
        // rotation recorded at touchdown.
        if(!footR_planted) {
            footR_plantedRot = Quaternion.Slerp(footR_plantedRot, rFoot.transform.rotation, Time.deltaTime * 5f);
        }
        rFoot.transform.rotation = footR_plantedRot;
        if(!footL_planted) {
            footL_plantedRot = Quaternion.Slerp(footL_plantedRot, lFoot.transform.rotation, Time.deltaTime * 5f);
        }
        lFoot.transform.rotation = footL_plantedRot;
        #region Firepoints
        // Weapons update after the torso and hands are posed this frame.
        WeaponUpdate();
        #endregion
        // Only the local player moves the camera; other mechs just keep their cockpit hidden.
        if(controlMode == ControlMode.Player) {
            Camera cam = Camera.main;
            // Eased at 2 per second toward a quarter of the turn speed difference in yaw.
            turningRotationPush = Quaternion.Slerp(turningRotationPush, Quaternion.Euler(0, (mNode.turningSpeed_L - mNode.turningSpeed_R) * 0.25f, 0), Time.deltaTime * 2);
            if(cam != null) {
                switch(cameraMode) {
                    case CameraMode.First:
                        Vector3 attach_Offset = Vector3.zero;


                        // Camera position comes from the definition's attachCamera offset in torso
                        // space.
                        attach_Offset = mechDfn.attachCamera.desired_pos;


                        // Rotation is built from the node heading, the turning push and the
                        // inverse of the twist mirrored about -up.
                        cam.transform.position = torso.TransformPoint(attach_Offset);
                        cam.transform.rotation = mNode.transform.rotation;
                        cam.transform.localRotation *= turningRotationPush;
                        cam.transform.localRotation *= Quaternion.Inverse(Main.MirrorQuaternion(torsoTwistCameraRotation, -Vector3.up));
                        // The two 180-degree turns cancel; the flipped torso rotation exists only
                        // as the blend target for a fallen mech.
                        torso.Rotate(0, 180, 0);
                        cam.transform.rotation = Quaternion.Slerp(cam.transform.rotation, torso.rotation, myAnimator.fallenBlend);
                        torso.Rotate(0, 180, 0);
                        break;
                    // The center node yaws with twist and recoil; the child viewpoint is turned
                    // 180 degrees, pitched by twist and recoil, and tipped 7 degrees down.
                    case CameraMode.ThirdSide:
                        cameraNodes_center.localRotation = Quaternion.identity;
                        cameraNodes_center.Rotate(0, torsoTwist.x, 0);
                        cameraNodes_center.Rotate(0, torsoRecoil.x, 0);
                        cameraNode_2.localRotation = Quaternion.identity;
                        cameraNode_2.Rotate(0, 180, 0);
                        cameraNode_2.Rotate(-torsoTwist.y, 0, 0);
                        cameraNode_2.Rotate(-torsoRecoil.y, 0, 0);
                        cameraNode_2.Rotate(-7, 0, 0);
                        // The camera's offset in viewpoint space is eased toward zero at 4 per
                        // second, so it follows instead of snapping.
                        cam.transform.position = cameraNode_2.TransformPoint(Vector3.Slerp(cameraNode_2.InverseTransformPoint(cam.transform.position), Vector3.zero, Time.deltaTime * 4));
                        cam.transform.rotation = Quaternion.Slerp(cam.transform.rotation, cameraNode_2.transform.rotation, Time.deltaTime * 4);
                        break;
                    // Same as the side view, but from the high node set in SetUp.
                    case CameraMode.ThirdHigh:
                        cameraNodes_center.localRotation = Quaternion.identity;
                        cameraNodes_center.Rotate(0, torsoTwist.x, 0);
                        cameraNodes_center.Rotate(0, torsoRecoil.x, 0);
                        cameraNode_3.localRotation = Quaternion.identity;
                        cameraNode_3.Rotate(0, 180, 0);
                        cameraNode_3.Rotate(-torsoTwist.y, 0, 0);
                        cameraNode_3.Rotate(-torsoRecoil.y, 0, 0);
                        cameraNode_3.Rotate(-7, 0, 0);
                        cam.transform.position = cameraNode_3.TransformPoint(Vector3.Slerp(cameraNode_3.InverseTransformPoint(cam.transform.position), Vector3.zero, Time.deltaTime * 4));
                        cam.transform.rotation = Quaternion.Slerp(cam.transform.rotation, cameraNode_3.transform.rotation, Time.deltaTime * 4);
                        break;
                }
            }
        } else {
            // Cockpit models stay hidden on mechs that are not the local player.
            cockpit.gameObject.SetActive(false);
        }
        // Heat is applied last, after weapons fired this frame.
        HeatUpdate();
    }
    /// <summary>
    /// Counts physics steps between state sends.
    /// </summary>
    int networkTimer;
    private void FixedUpdate() {
        // Counts 0, 1, 2 and sends on the third call, then resets; at Unity's default 0.02 s fixed
        // step that is about 16.7 sends a second.
        if(networkTimer == 2) {
            NetworkUpdate();
            networkTimer = 0;
        } else {
            networkTimer++;
        }
    }

    /// <summary>
    /// Trigger state from the previous WeaponUpdate, used to detect release.
    /// </summary>
    bool fireNeedOld;

    bool _fireNeed;
    /// <summary>
    /// On a networked local player, each change of the trigger sends a FireTriggerOn or
    /// FireTriggerOff packet, so only edges are transmitted.
    /// </summary>
    public bool fireNeed {
        get {
            return _fireNeed;
        }
        set {
            // Unchanged values are stored without sending.
            if(networkedLocalPlayer) {
                if(value != _fireNeed) {
                    if(value) {
                        netBench.SendReliable(Network_TriggerPacket(NetWrapper.DataType.FireTriggerOn), 1);
                    } else {
                        netBench.SendReliable(Network_TriggerPacket(NetWrapper.DataType.FireTriggerOff), 1);
                    }
                }
            }
            _fireNeed = value;
        }
    }
    /// <summary>
    /// An AI fires every weapon that passes all checks in order: powered, a mech target in sight,
    /// heat below warning, functional, not pushing heat to warning, fully recharged, in range and
    /// centered within 5.
    /// </summary>
    void AIWeaponTriggerHandling() {
        if(power) {
            if(targetMech != null) {
                if(CanSeePoint(targetMainBodyCenter)) {
                    foreach(Weapon w in weapons.Values) {
                        if(!heatLevelWarning) {
                            if(w.crit.functional) {
                                // Rejects a shot whose heatIfFired value would reach the warning
                                // line.
                                if(!HeatWarningCheck(w.heatIfFired)) {
                                    if(w.recharge >= 1f) {
                                        // Range is measured from this object to the target's
                                        // center.
                                        if(w.def.range >= Vector3.Distance(transform.position, targetMainBodyCenter)) {
                                            if(w.GunCentered(5f)) {
                                                w.Fire();
                                            }
                                        }
                                    }
                                }


                            }
                        }
                    }
                }
            }
        }
    }
    /// <summary>
    /// Sets the trigger, updates every weapon, then fires for Player and Networked mechs by fire
    /// mode. A player in Chain mode advances to the next weapon when the trigger is released.
    /// </summary>
    void WeaponUpdate() {
        if(power) {
            switch(controlMode) {
                case ControlMode.AI:
                    AIWeaponTriggerHandling();
                    break;
                case ControlMode.Player:
                    // Left mouse button.
                    fireNeed = InputNeedMouseButton(0);
                    break;
            }
        } else {
            // Powering down releases the trigger, which also sends the off packet for a networked
            // local player.
            fireNeed = false;
        }
        {
            // Every weapon updates each frame, powered or not.
            foreach(var w in weapons.Values) {
                w.Update();
            }
        }



        // AI mechs fire in AIWeaponTriggerHandling, so only Player and Networked mechs fire here.
        switch(controlMode) {
            case ControlMode.Player:
            case ControlMode.Networked:
                switch(fireMode) {
                    // Chain fires only the current weapon while the trigger is held.
                    case FireMode.Chain:
                        if(currentWeapon != null) {
                            if(fireNeed) {
                                currentWeapon.Fire();
                            }
                        }
                        break;
                    // Group fires every weapon while the trigger is held.
                    case FireMode.Group:
                        foreach(Weapon w in weapons.Values) {
                            if(fireNeed) {
                                w.Fire();
                            }
                        }
                        break;
                }



                // Release detection: trigger held last frame and not this frame.
                if(power) {
                    if(controlMode == ControlMode.Player) {
                        if(fireNeedOld) {
                            if(!fireNeed) {
                                if(fireMode != FireMode.Group) {
                                    NextWeapon(true);
                                }
                            }
                        }
                    }
                }
                // Stored for every Player or Networked mech so the next frame sees the edge.
                fireNeedOld = fireNeed;
                break;
        }
    }

    /// <summary>
    /// Pushes torso recoil away from (or toward, when inverse is false) a point given in world
    /// space, scaled by strength; e.g. a point 10 units ahead with strength 0.1 adds -1 along torso
    /// z. Update decays it.
    /// </summary>
    public void TorsoTwistRecoil(Vector3 influencePoint, float strength, bool inverse = true, bool normalize = false) {
        // Measured in torso space so the push follows the torso's current facing.
        Vector3 toOurViewSpace = torso.InverseTransformPoint(influencePoint);
        if(inverse)
            toOurViewSpace *= -1;
        if(normalize)
            toOurViewSpace = toOurViewSpace.normalized;
        // Recoil accumulates until Update's decay removes it.
        torsoRecoil += toOurViewSpace * strength;
    }
    /// <summary>
    /// Selects the weapon with the next key, wrapping to key 0; e.g. with keys 0, 1, 2, current 2
    /// goes to 0. It does nothing with one weapon or none.
    /// </summary>
    void NextWeapon(bool forceChange = true) {
        if(weapons.Count > 1) {
            bool allowSwitch = true;
            // Switching away from a beam weapon stops its burst lasers; with forceChange false,
            // any burst task blocks the switch.
            if(currentWeapon.soloBeam != null) {
                foreach(Weapon.BurstFireTask b in currentWeapon.burstFireTasks) {
                    b.laserFiring = false;
                    if(!forceChange) {
                        allowSwitch = false;
                    }
                }
            }
            // The selection goes through the currentWeapon setter, so a networked local player
            // also sends WeapSelect.
            if(allowSwitch && weapons.Count > 1) {
                foreach(var i in weapons) {
                    if(i.Value == currentWeapon) {
                        // Relies on keys 0 to Count - 1 from the weapons dictionary.
                        if(i.Key < weapons.Count - 1) {
                            currentWeapon = weapons[i.Key + 1];
                        } else {
                            currentWeapon = weapons[0];
                        }
                        break;
                    }
                }
            }
        }
    }
    /// <summary>
    /// Draws one column of critical slots for a body part: each critical there takes its needed
    /// slots, counted against the part's default space, and the rest are drawn as "--". Example: 12
    /// default slots, an engine needing 6 and one 1-slot item leave 5 filler rows.
    /// </summary>
    void GUICriticalBox(Critical.MechPart part) {
        GUILayout.BeginVertical(GUI.skin.box, GUILayout.MaxWidth(160), GUILayout.MinWidth(160));
        // Starting count, reduced by each critical on this part.
        int defLocSpace = Critical.DefaultCriticalSpace(part);
        foreach(Critical c in criticals) {
            // mechPart is tested bitwise, so a critical spanning several parts is listed in each
            // of them.
            if((c.mechPart & part) != 0) {
                int blueSpace = c.blueprint.CriticalsNeeded(part, variant);
                // Heat sinks stored in the engine take no slot and are not drawn.
                if(c.engineStoredHeatsink) {
                    blueSpace = 0;
                }
                if(blueSpace >= 1) {
                    GUILayout.BeginVertical(GUI.skin.box);
                    GUILayout.Label(c.blueprint.name);
                    if(c.blueprint.specificType == CriticalBlueprint.SpecificType.Engine) {
                        if(part == Critical.MechPart.TorsoC) {
                            GUILayout.Label("Rate: " + variant.engine.engineRate);
                            int extraHeats = 0;
                            foreach(var cr in this.criticals) {
                                if(cr != c) {
                                    if(cr.engineStoredHeatsink) {
                                        extraHeats++;
                                    }
                                }
                            }
                            if(extraHeats != 0) {
                                // Counts engine-stored heat sinks other than the engine itself and
                                // shows them against the maximum for this engine.
                                GUILayout.Label(extraHeats + "/" + Critical.EngineHeatsinksMax(variant.engine.engineRate, variant.engine.blueprint.engineHeatsinkCount) + " heatsinks");
                            }
                        }
                    }
                    // A critical needing n slots gets 24 × (n - 1) extra pixels, so its box
                    // matches n slot rows.
                    if(blueSpace > 1) {
                        GUILayout.Space(24 * (blueSpace - 1));
                    }
                    GUILayout.EndVertical();
                }

                defLocSpace -= blueSpace;
            }





        }
        // If criticals use more than the default space, the count is negative and no filler rows
        // are drawn.
        for(int i = 0; i < defLocSpace; i++) {
            GUILayout.Label("--", GUI.skin.box);
        }
        GUILayout.EndVertical();
    }
    void OnGUI() {
    }

    #endregion
    #region Animation and Prerequisites
    /// <summary>
    /// Advances the custom animator one frame by its state. Motion blends stand, walk, trot and run
    /// from speed; fallen, get-up and collapse clips play once on customTimer. All non-Motion
    /// states lift both feet.
    /// </summary>
    public void AnimUpdate() {
        Animation a = myAnimator.animComp;
        switch(myAnimator.state) {
            case CustomAnimator.State.Motion:
                // Movement counts only above 0.001 normalized speed, to ignore tiny drift.
                myAnimator.isMoving = mNode.absoluteSpeedNormalized > 0.001f;
                {
                    if(myAnimator.isMoving) {
                        // Remembered so that stopping blends out from a walk pose toward stand.
                        myAnimator.lastStateBeforeFullStop = a[anim_Walk.name];
                        if(!mNode.airborne) {
                            // Up to the run stride, playback is speed divided by walk stride,
                            // clamped to ±1; above it, speed divided by run stride, unclamped.
                            if(mNode.absoluteSpeed <= animation_Translation_Run) {
                                myAnimator.speed = Mathf.Clamp(mNode.speed / animation_Translation_Walk, -1, 1);
							} else {
                                myAnimator.speed = mNode.speed / animation_Translation_Run;
                            }
                        } else {
                            // In the air the playback rate decays at 2 per second instead of
                            // following speed.
                            myAnimator.speed = Mathf.MoveTowards(myAnimator.speed, 0, Time.deltaTime * 2f);
                        }
                        myAnimator.turnInPlace = false;
                        myAnimator.speedMult = speedBlendCurve.Evaluate(mNode.absoluteSpeed);

                        // Starting to move, customTimer rises from 0 to 1 over half a second while
                        // the pose blends from stand into walk.
                        if(myAnimator.customTimer < 1f) {
                            myAnimator.customTimer = Mathf.MoveTowards(myAnimator.customTimer, 1f, Time.deltaTime * 2f);
                            myAnimator.StraightBlend(a[anim_Walk.name], a[anim_Stand.name], 1f - myAnimator.customTimer, myAnimator.normalizedTime);
                        } else {
                            // speedMult comes from the speed curve built in SetUp: up to 1/3 is
                            // walk, 1/3..2/3 blends walk and trot, 2/3..1 blends trot and run.
                            if(myAnimator.speedMult <= (1f / 3f)) {
                                myAnimator.Simple(a[anim_Walk.name], myAnimator.normalizedTime);

                                footL_stepDown = footStepCurve_walk_L.Evaluate(myAnimator.normalizedTime);
                                footR_stepDown = footStepCurve_walk_R.Evaluate(myAnimator.normalizedTime);
                            } else if(myAnimator.speedMult <= (2f / 3f)) {//2. gear

                                // mid is the position of speedMult within 1/3..2/3; e.g. 0.5 sits
                                // halfway and weights walk and trot equally.
                                float mid = Mathf.Clamp01(Main.Remap(myAnimator.speedMult, 1f / 3f, 2f / 3f, 0, 1));
                                myAnimator.StraightBlend(a[anim_Walk.name], a[anim_Trot.name], mid, myAnimator.normalizedTime);//blend point depend on what we blend together

                                footL_stepDown = Mathf.Lerp(footStepCurve_walk_L.Evaluate(myAnimator.normalizedTime), footStepCurve_trot_L.Evaluate(myAnimator.normalizedTime), mid);
                                footR_stepDown = Mathf.Lerp(footStepCurve_walk_R.Evaluate(myAnimator.normalizedTime), footStepCurve_trot_R.Evaluate(myAnimator.normalizedTime), mid);
                            } else if(myAnimator.speedMult <= 1f) {//3. gear

                                // The trot-to-run blend uses the trot step curves only.
                                float mid = Mathf.Clamp01(Main.Remap(myAnimator.speedMult, 2f / 3f, 1f, 0, 1));

                                myAnimator.StraightBlend(a[anim_Trot.name], a[anim_Run.name], mid, myAnimator.normalizedTime);

                                // These values feed the step setters, which plant and lift each
                                // foot.
                                footL_stepDown = footStepCurve_trot_L.Evaluate(myAnimator.normalizedTime);
                                footR_stepDown = footStepCurve_trot_R.Evaluate(myAnimator.normalizedTime);
                            }
                        }


                    } else {
                        // When stopping, the timer falls back to 0 over half a second while the
                        // last moving pose blends into stand.
                        if(myAnimator.customTimer > 0) {
                            myAnimator.customTimer = Mathf.MoveTowards(myAnimator.customTimer, 0, Time.deltaTime * 2f);
                            myAnimator.StraightBlend_DoubleTime(myAnimator.lastStateBeforeFullStop, a[anim_Stand.name], 1f - myAnimator.customTimer, myAnimator.normalizedTime, 0);
                            // When the blend finishes, playback restarts from the beginning for
                            // the next start.
                            if(myAnimator.customTimer == 0) {
                                myAnimator.normalizedTime = 0;
                            }
                            myAnimator.speed = 0;

                        } else {
                            // Standing still, the step clip plays when turning on the spot,
                            // otherwise the stand clip, at half speed.
                            myAnimator.turnInPlace = (mNode.absoluteTurningSpeed != 0);
                            if(myAnimator.turnInPlace) {
                                myAnimator.Simple(a[anim_Step.name], myAnimator.normalizedTime);
                            } else {
                                myAnimator.Simple(a[anim_Stand.name], myAnimator.normalizedTime);
                            }
                            myAnimator.speed = 0.5f;

                        }
                    }
                }
                break;

            // The timer advances at the clip length per second, so a 2-second clip finishes its
            // timer in 0.5 s; the clip is sampled at the timer.
            case CustomAnimator.State.FallenForward:
            case CustomAnimator.State.FallenBackward:
                AnimationState targetFallLength = null;
                if(myAnimator.state == CustomAnimator.State.FallenBackward) {
                    targetFallLength = a[anim_fallb.name];
                } else {
                    targetFallLength = a[anim_fallf.name];
                }
                // Once the timer reaches 1, the state setter and the AI allow getting up.
                myAnimator.customTimer = Mathf.MoveTowards(myAnimator.customTimer, 1f, Time.deltaTime * targetFallLength.length);
                myAnimator.Simple(targetFallLength, myAnimator.customTimer);
                break;
            // Get-up runs four times slower than the fall: a 2-second clip takes 2 s.
            case CustomAnimator.State.GetUpForward:
            case CustomAnimator.State.GetUpBackward:
                AnimationState targetTimeLength = null;
                if(myAnimator.state == CustomAnimator.State.GetUpBackward) {
                    targetTimeLength = a[anim_getupb.name];
                } else {
                    targetTimeLength = a[anim_getupf.name];
                }
                myAnimator.customTimer = Mathf.MoveTowards(myAnimator.customTimer, 1f, Time.deltaTime * targetTimeLength.length / 4f);
                myAnimator.Simple(targetTimeLength, myAnimator.customTimer);
                // At the end, a forward get-up moves the node back by the offset measured from the
                // get-up clip so the body does not jump.
                if(myAnimator.customTimer == 1f) {
                    if(myAnimator.state == CustomAnimator.State.GetUpForward) {
                        mNode.transform.Translate(-getupForwardOffset, Space.Self);
                    }
                    myAnimator.lastStateBeforeFullStop = targetTimeLength;
                    myAnimator.state = CustomAnimator.State.Motion;
                    // Called again so the Motion branch poses the mech in the same frame; the
                    // state is now Motion, so this recursion goes one level.
                    AnimUpdate();
                }
                break;
            // Collapse plays once at the same rate as get-up and then holds its last pose.
            case CustomAnimator.State.Collapsed:
                AnimationState collapseStateLength = a[anim_collapse.name];
                myAnimator.customTimer = Mathf.MoveTowards(myAnimator.customTimer, 1f, Time.deltaTime * collapseStateLength.length / 4f);
                myAnimator.Simple(collapseStateLength, myAnimator.customTimer);
                break;
        }
        switch(myAnimator.state) {
            case CustomAnimator.State.Motion:
                break;
            // Any state other than Motion lifts both feet.
            default:
                footL_planted = false;
                footR_planted = false;
                break;
        }
        myAnimator.Update();
    }

    #region motion
    /// <summary>
    /// Returns a looping clip for this chassis, from the shared cache when possible. On a cache
    /// miss it processes the named motion, builds the clip with Main.GenerateClip and caches it.
    /// Processing edits the Motion object held in the passed dictionary in place.
    /// </summary>
    public AnimationClip GenerateMechAnimation(MechAnimType animType, string motionName, Dictionary<string, Motion<Vector3, Quaternion>> motions, string customName = null) {
        Motion<Vector3, Quaternion> motion = null;
        try {
            // A missing motion logs an error and returns null; SetUp then skips adding the clips
            // when the walk clip is null.
            motion = motions[motionName];
        } catch(KeyNotFoundException) {
            Debug.LogErrorFormat("Motion '{0}' not found", motionName);
            return null;
        }
        string animationName = animType.ToString();
        if(customName != null) {
            animationName = customName;
        }
        // A cache hit needs the same chassis, animation name and type; Vulture and Madcat also
        // share their step, walk, trot and run clips when no custom name is given.
        foreach(var i in cachedMechAnimations) {
            bool ok = i.mechChassis == chassis;
            {
                if(customName == null) {
                    switch(animType) {
                        case MechAnimType.Step:
                        case MechAnimType.Walk:
                        case MechAnimType.Trot:
                        case MechAnimType.Run:
                            switch(chassis) {
                                case Mech.Chassis.Vulture:
                                case Mech.Chassis.Madcat:
                                    switch(i.mechChassis) {
                                        case Mech.Chassis.Vulture:
                                        case Mech.Chassis.Madcat:
                                            ok = true;
                                            break;
                                    }
                                    break;
                            }
                            break;
                    }
                }
            }
            // On a hit, only the values this entry recorded are restored, so calling in the same
            // order as SetUp rebuilds every stride and offset.
            if(ok) {
                if(i.animationName == animationName) {
                    if(i.mechAnimType == animType) {
                        if(i.hipStandPosition != null)
                            hipStandPosition = i.hipStandPosition.position;
                        if(i.getupForwardOffset != null)
                            getupForwardOffset = i.getupForwardOffset.position;
                        if(i.stepOffset != null)
                            animation_Translation_Step = i.stepOffset.distance;
                        if(i.walkOffset != null)
                            animation_Translation_Walk = i.walkOffset.distance;
                        if(i.trotOffset != null)
                            animation_Translation_Trot = i.trotOffset.distance;
                        if(i.runOffset != null)
                            animation_Translation_Run = i.runOffset.distance;
                        return i.finalClip;
                    }
                }
            }
        }
        // The new entry records only the values this animation type produces; the rest stay null.
        CachedMechAnimation.CustomVectorOffset customVOffset = null;
        CachedMechAnimation.CustomVectorOffset customGetup = null;
        CachedMechAnimation.CustomFloat customStep = null;
        CachedMechAnimation.CustomFloat customWalk = null;
        CachedMechAnimation.CustomFloat customTrot = null;
        CachedMechAnimation.CustomFloat customRun = null;
        switch(animType) {
            case MechAnimType.Stand:
            case MechAnimType.Step:
            case MechAnimType.Walk:
            case MechAnimType.Trot:
            case MechAnimType.Run:
            case MechAnimType.Collapser:
                // Locomotion, stand and collapse clips measure and flatten the hip, and the frame
                // reordering below runs on every part.
                foreach(var i in motion.parts) {
                    switch(i.name) {
                        // The hip's forward travel from the first to the next-to-last frame is one
                        // loop's stride, e.g. z 0.0 to 3.2 gives 3.2; with fewer than two frames
                        // the catch leaves it 0.
                        case "hip":
                            float averageStep = 0;
                            try {
                                averageStep = Mathf.Abs(i.frames[i.frames.Count - 2].translation.z - i.frames[0].translation.z);
                            } catch { }
                            switch(animType) {
                                case MechAnimType.Step:
                                    animation_Translation_Step = averageStep;
                                    customStep = new CachedMechAnimation.CustomFloat(animation_Translation_Step);
                                    break;
                                case MechAnimType.Walk:
                                    animation_Translation_Walk = averageStep;
                                    customWalk = new CachedMechAnimation.CustomFloat(animation_Translation_Walk);
                                    break;
                                case MechAnimType.Trot:
                                    animation_Translation_Trot = averageStep;
                                    customTrot = new CachedMechAnimation.CustomFloat(animation_Translation_Trot);
                                    break;
                                case MechAnimType.Run:
                                    // Daishi and Supernova reuse the trot stride for running, so
                                    // Trot must be generated before Run, as SetUp does.
                                    switch(chassis) {
                                        case Mech.Chassis.Daishi:
                                        case Mech.Chassis.Supernova:
                                            animation_Translation_Run = animation_Translation_Trot;
                                            customRun = new CachedMechAnimation.CustomFloat(animation_Translation_Run);
                                            break;
                                        default:
                                            animation_Translation_Run = averageStep;
                                            customRun = new CachedMechAnimation.CustomFloat(animation_Translation_Run);
                                            break;
									}
                                    break;
                            }
                            // The hip's forward translation is zeroed so the clip walks in place
                            // and the movement node does the moving.
                            foreach(var f in i.frames) {
                                f.translation.z = 0;
                            }
                            // Taken after z is zeroed; only the stand clip sets it.
                            if(animType == MechAnimType.Stand) {
                                hipStandPosition = i.frames[0].translation;
                                customVOffset = new CachedMechAnimation.CustomVectorOffset(hipStandPosition);
                            }
                            break;
                    }
                    // Walk frames are rotated to start halfway: the first Count/2 - 1 frames move
                    // to the end and the new first frame is repeated to close the loop. Example
                    // with 10 frames: order 4..9, 0..3, then 4 again, 11 frames.
                    if(animType == MechAnimType.Walk) {
                        List<MotionFrame<Vector3, Quaternion>> l1 = new List<MotionFrame<Vector3, Quaternion>>(i.frames.Count);
                        List<MotionFrame<Vector3, Quaternion>> l2 = new List<MotionFrame<Vector3, Quaternion>>(i.frames.Count + 1);
                        // pont counts down as frames are visited; frames seen while it is above 1
                        // go to l1.
                        int pont = (i.frames.Count / 2);
                        foreach(var w in i.frames) {
                            if(pont > 1) {
                                l1.Add(w);
                            } else {
                                l2.Add(w);
                            }
                            pont--;
                        }
                        // The second half comes first, then the first half, then the opening frame
                        // again.
                        l2.AddRange(l1);
                        l2.Add(l2[0]);

                        i.frames = l2;
                    }
                    // Trot keeps its order and repeats its first frame at the end to close the
                    // loop.
                    if(animType == MechAnimType.Trot) {
                        List<MotionFrame<Vector3, Quaternion>> l1 = new List<MotionFrame<Vector3, Quaternion>>(i.frames.Count + 1);
                        foreach(var w in i.frames) {
                            l1.Add(w);
                        }
                        l1.Add(l1[0]);

                        i.frames = l1;

                    }
                    // Run splits at (Count/4) × 3 + 7. With 40 frames that is 37, so frames 0..35
                    // go to l1 and the result is 36..39, 0..35, 36. With 20 frames the split is
                    // past the end, giving 0..19, 0.
                    if(animType == MechAnimType.Run) {
                        List<MotionFrame<Vector3, Quaternion>> l1 = new List<MotionFrame<Vector3, Quaternion>>(i.frames.Count);
                        List<MotionFrame<Vector3, Quaternion>> l2 = new List<MotionFrame<Vector3, Quaternion>>(i.frames.Count + 1);
                        int pont = ((i.frames.Count / 4) * 3) + 7;
                        foreach(var w in i.frames) {
                            if(pont > 1) {
                                l1.Add(w);
                            } else {
                                l2.Add(w);
                            }
                            pont--;
                        }
                        l2.AddRange(l1);
                        l2.Add(l2[0]);
                        i.frames = l2;
                    }
                }
                break;
            // Fall and get-up motions lose their final frame on every part.
            case MechAnimType.Fallen:
            case MechAnimType.GetUp:
                MotionPart<Vector3, Quaternion> hip = null;
                foreach(var i in motion.parts) {
                    // Done on every part before the hip is identified.
                    i.frames.RemoveAt(i.frames.Count - 1);
                    if(i.name == "hip")
                    {
                        hip = i;
                    }
                }
                if(hip != null) {
                    // The forward get-up offset is the hip's last position minus the stand hip, so
                    // Stand must be generated first; here the hip's z was not zeroed.
                    if(customName == "getupf") {
                        getupForwardOffset = hip.frames[hip.frames.Count - 1].translation - hipStandPosition;
                        customGetup = new CachedMechAnimation.CustomVectorOffset(getupForwardOffset);
                    }
                }
                break;
        }


        //toes reset
        foreach(var i in motion.parts) {
            // These parts take the model's rest local position on every frame, so only their
            // rotations animate.
            switch(i.name) {
                case "rtoe01":
                case "rtoe02":
                case "rtoe03":
                case "rtoe04":
                case "ltoe01":
                case "ltoe02":
                case "ltoe03":
                case "ltoe04":
                case "torso":
                case "larm":
                case "lhand":
                case "lthigh":
                case "rthigh":
                case "lcalf":
                case "rcalf":
                case "rarm":
                case "rhand":
                    // Parts not found under this object keep the motion's translations.
                    Transform pick = Main.FindByName(transform, i.name);
                    if(pick != null) {
                        foreach(var u in i.frames) {
                            u.translation = pick.localPosition;
                        }
                    }
                    break;
            }
        }


        // The clip is bound to the model's root child named after the chassis, e.g. "thor".
        GameObject thisMechToImport = Main.FindByName(this.transform, chassisCodename).gameObject;
        AnimationClip newClip = Main.GenerateClip(motion, thisMechToImport.transform);
        // Every clip starts as Loop; SetUp later sets the fall, get-up and collapse clips to play
        // once.
        newClip.wrapMode = WrapMode.Loop;
        newClip.name = animationName;
        CachedMechAnimation res = new CachedMechAnimation() {
            finalClip = newClip,
            mechChassis = chassis,
            mechAnimType = animType,
            animationName = animationName,
            hipStandPosition = customVOffset,
            getupForwardOffset = customGetup,
            stepOffset = customStep,
            walkOffset = customWalk,
            trotOffset = customTrot,
            runOffset = customRun
        };
        // Cached in the static list shared by all mechs, so later mechs of the same chassis skip
        // processing.
        cachedMechAnimations.AddLast(res);

        return newClip;
    }

    #region CachingMotion
    /// <summary>
    /// One cache entry: the clip plus the values its processing derived. The wrapper classes let
    /// null mean "not produced by this type", which a plain float or Vector3 could not show.
    /// </summary>
    public class CachedMechAnimation {
        public Mech.Chassis mechChassis;
        public MechAnimType mechAnimType;
        public string animationName;
        public AnimationClip finalClip;
        public CustomVectorOffset hipStandPosition;
        public CustomVectorOffset getupForwardOffset;
        public CustomFloat stepOffset;
        public CustomFloat walkOffset;
        public CustomFloat trotOffset;
        public CustomFloat runOffset;

        /// <summary>
        /// Wraps a Vector3 so an absent value can be null.
        /// </summary>
        public class CustomVectorOffset {
            public Vector3 position;
            public CustomVectorOffset(Vector3 pos) {
                position = pos;
            }
        }
        public class CustomFloat {
            public float distance;
            public CustomFloat(float pos) {
                distance = pos;
            }
        }
    }

    /// <summary>
    /// Shared by every mech for the life of the process; nothing in this class removes entries.
    /// </summary>
    static LinkedList<CachedMechAnimation> _cachedMechAnimations;
    public static LinkedList<CachedMechAnimation> cachedMechAnimations {
        get {
            if(_cachedMechAnimations == null) {
                _cachedMechAnimations = new LinkedList<CachedMechAnimation>();
            }
            return _cachedMechAnimations;
        }
    }
    #endregion
    #endregion

    /// <summary>
    /// Returns the text of the first block whose file name matches s in any letter case, or null
    /// when none does or when dataBlock is null.
    /// </summary>
    private string LoadData_MechnameAndPrefix(RawDataBlock[] dataBlock, string s) {
        string res = null;
        if(dataBlock != null) {
            foreach(var i in dataBlock) {
                if(i.onlyFileName.ToLowerInvariant() == s.ToLowerInvariant()) {
                    res = i.dataAsText;
                    break;
                }
            }
        }
        return res;
    }


    /// <summary>
    /// Solves a two-bone leg so foot leaf reaches the foot, then writes the result into thigh and
    /// calf rotations only. Work happens on borrowed copies: the chain is flattened onto its local
    /// YZ plane, the goal is clamped to reach, IK_Matrix bends the knee, and the thigh is swung so
    /// the leaf points at the goal within the bend plane.
    /// </summary>
    public static void WholeLegIK(Transform thigh, Transform calf, Transform footLeaf, Transform foot, Vector3 YZplane, bool chicken = true) {

        TransformOperator upper = TransformOperator.Get();
        Transform upperLimb = upper.tr;

        TransformOperator lower = TransformOperator.Get();
        Transform lowerLimb = lower.tr;

        TransformOperator goal = TransformOperator.Get();
        Transform footLeafTrans = goal.tr;

        TransformOperator temp = TransformOperator.Get();
        Transform foot2 = temp.tr;

        foot2.position = foot.position;
        foot2.rotation = foot.rotation;
        // From here foot refers to the copy, so clamping the goal never moves the real foot.
        foot = foot2;

        upperLimb.position = thigh.position;
        upperLimb.rotation = thigh.rotation;

        lowerLimb.position = calf.position;
        lowerLimb.rotation = calf.rotation;

        footLeafTrans.position = footLeaf.position;
        footLeafTrans.rotation = footLeaf.rotation;

        // The chain is built leaf-first so zeroing local x moves the knee and hip into the leaf's
        // YZ plane.
        lowerLimb.SetParent(footLeafTrans);
        upperLimb.SetParent(lowerLimb);
        upperLimb.localPosition = new Vector3(0, upperLimb.localPosition.y, upperLimb.localPosition.z);
        lowerLimb.localPosition = new Vector3(0, lowerLimb.localPosition.y, lowerLimb.localPosition.z);

        // Detached and rebuilt in the normal order, thigh → calf → leaf, for solving.
        upperLimb.SetParent(null);
        lowerLimb.SetParent(null);
        footLeafTrans.SetParent(lowerLimb);

        lowerLimb.SetParent(upperLimb);


        // Pulls the goal to 99% of the leg's full length; e.g. thigh-to-calf 4 and calf-to-leaf 5
        // cap the reach at 8.91, so a goal 10 away moves to 8.91 along the same line.
        foot2.position = upperLimb.position + Vector3.ClampMagnitude(foot2.position - upperLimb.position, ((Vector3.Distance(upperLimb.position, lowerLimb.position) + (Vector3.Distance(lowerLimb.position, footLeafTrans.position)))) * 0.99f);//In case the foot goes above where the upper limb can reach, this fixes that

        // The distance passed equals the upper-limb-to-goal distance that IK_Matrix measures
        // itself.
        IK_Matrix(Vector3.Distance(upperLimb.position, foot.position), foot, upperLimb, lowerLimb, footLeafTrans, chicken);

        TransformOperator aim = TransformOperator.Get();
        Transform aimAtGoal = aim.tr;

        TransformOperator temp3 = TransformOperator.Get();
        Transform upperLimbUpHint = temp3.tr;

        // aimAtGoal starts at the hip facing the leaf, and the hint copies the thigh's pose
        // beneath it so the two can turn together.
        aimAtGoal.SetParent(upperLimb);
        aimAtGoal.localPosition = Vector3.zero;
        // The first aim points along the current leg, before any swing.
        aimAtGoal.LookAt(footLeafTrans.position, -upperLimb.up);

        upperLimbUpHint.SetParent(upperLimb);
        upperLimbUpHint.localPosition = Vector3.zero;
        upperLimbUpHint.localRotation = Quaternion.identity;
        // Parented after the copy so the hint keeps the thigh's rotation relative to the current
        // leg direction.
        upperLimbUpHint.SetParent(aimAtGoal);

        // The up axis for the swing is perpendicular to both the bend plane axis and the direction
        // to the goal.
        Vector3 f = Vector3.Cross(YZplane, foot.position - upperLimb.position);
        aimAtGoal.LookAt(foot.position, f);
        // Turning aimAtGoal toward the goal carries the hint with it; the thigh takes that
        // rotation, so the leaf now points at the goal.
        upperLimb.rotation = upperLimbUpHint.rotation;

        temp3.Release();
        aim.Release();
        // Only rotations go back to the real bones; positions come from the animated hierarchy.
        thigh.rotation = upperLimb.rotation;
        calf.rotation = lowerLimb.rotation;


        // Every borrowed transform is released before returning.
        temp.Release();
        goal.Release();
        lower.Release();
        upper.Release();
    }


    /// <summary>
    /// Bends the knee with the law of cosines so the chain spans the upper-limb-to-goal distance;
    /// out-of-reach goals straighten the knee. chicken picks the bend direction. A small lift of
    /// the knee first depends on distance relative to ikMaxDist.
    /// </summary>
    public static void IK_Matrix(float ikMaxDist, Transform ikGoal, Transform upperLimb, Transform lowerLimb, Transform endOfChain, bool chicken = true) {

        Vector3 goal = ikGoal.position;

        float upperLimbDist = Vector3.Distance(upperLimb.position, goal);
        // The ratio d / (1.25 × ikMaxDist) is clamped, shifted by 0.75 and divided by 0.25, then
        // eased with CosWave. From WholeLegIK, d equals ikMaxDist, so the ratio is 0.8, giving
        // 0.2, CosWave(36) ≈ 0.095 and a lift of about 0.0048.
        float leafActivationPoint = upperLimbDist / (ikMaxDist * 1.25f);
        leafActivationPoint = Mathf.Clamp01(leafActivationPoint);
        leafActivationPoint -= 0.75f;
        leafActivationPoint = Mathf.Clamp01(leafActivationPoint);
        leafActivationPoint /= 0.25f;
        leafActivationPoint = CosWave(180 * leafActivationPoint);
        // The lift moves the knee along its own up axis before the limb lengths are measured.
        lowerLimb.Translate(0, 0.05f * leafActivationPoint, 0, Space.Self);

        // Limb lengths are measured after the lift, from the current pose.
        float dist1 = Vector3.Distance(upperLimb.position, lowerLimb.position);
        float dist2 = Vector3.Distance(lowerLimb.position, endOfChain.position);

        // +1 bends one way for chicken legs, -1 the other way for ordinary legs.
        float knee = 1;
        if(!chicken) {
            knee = -1;
        }
        // Example: limbs 4 and 5 with the goal 6 away give cos = (16 + 25 - 36) / 40 = 0.125, an
        // inner angle of about 82.8 degrees and a knee angle of about 97.2 degrees.
        if(upperLimbDist <= dist1 + dist2) {
            float a = ((dist1 * dist1) + (dist2 * dist2) - (upperLimbDist * upperLimbDist)) / (2 * dist1 * dist2);
            // NaN comes from a zero limb length; the second check covers Acos of a value outside
            // -1..1.
            if(!float.IsNaN(a)) {
                a = Mathf.Acos(a);
                a *= Mathf.Rad2Deg;
                if(!float.IsNaN(a)) {
                    lowerLimb.localEulerAngles = new Vector3(knee * (180 - a), 0, 0);        //"endOfChain" is the foot with or without foot transform children
                }
            }
        } else {
            // A goal beyond the summed lengths straightens the knee fully.
            lowerLimb.localEulerAngles = Vector3.zero;
        }

    }

    /// <summary>
    /// Eases 0..180 degrees onto 0..1: 0 gives 0, 90 gives 0.5 and 180 gives 1.
    /// </summary>
    public static float CosWave(float value) {
        return (Mathf.Cos((180 - value) * Mathf.Deg2Rad) + 1) / 2;
    }

    #endregion

    #endregion

    /// <summary>
    /// Returns the cached definition for a chassis, or loads it from the reader's raw data file
    /// named "dfn_" plus the lowercase chassis name, e.g. "dfn_thor". The name must match exactly.
    /// The result is cached even when null, so a missing definition is not searched again.
    /// </summary>
    public static ZMechDFN GetMechDFN(Chassis chassis) {
        ZMechDFN rez = null;
        if(!mechDefinitions.TryGetValue(chassis, out rez)) {
            string target = chassis.ToString().ToLowerInvariant();
            foreach(var i in Main.reader.rawMainReaderData) {
                if(i.onlyFileName == "dfn_" + target) {
                    rez = new ZMechDFN();
                    rez.chassis = chassis;
                    rez.data = JSON.Parse(i.dataAsText);
                    break;
                }
            }
            mechDefinitions.Add(chassis, rez);
        }
        return rez;
    }
    /// <summary>
    /// Shared by all mechs; filled only by GetMechDFN.
    /// </summary>
    static Dictionary<Chassis, ZMechDFN> _mechDefinitions;
    public static Dictionary<Chassis, ZMechDFN> mechDefinitions {
        get {
            if(_mechDefinitions == null) {
                _mechDefinitions = new Dictionary<Chassis, ZMechDFN>();
            }
            return _mechDefinitions;
        }
    }

    /// <summary>
    /// SetUp is public as well and guards itself, so calling it before Start does no double work.
    /// </summary>
    private void Start() {
        #region GoToSetup
        SetUp();
        #endregion
    }
    /// <summary>
    /// Builds everything the mech needs in a fixed order: node, model, animations, anatomy, camera
    /// rig, HUD, curves, sounds, collider, rigidbody, weapons, engine values, voice and
    /// registration. _began makes every later call a no-op.
    /// </summary>
    public void SetUp()
    {
        if(!_began)
        {
            FirepointsReset();
            #region SetUp_MainPhysics
            // The node is created first and becomes this object's parent, so moving the node
            // carries the whole model.
            GameObject mNodeG = new GameObject("Mech node");
            mNode = mNodeG.AddComponent<MovementNode>();

            // UpdateEngineSpeed later recomputes these with the same factor, 90/25 = 3.6.
            mNode.acceleration = mechDfn.accel_rate * 3.6f;
            mNode.deceleration = mechDfn.decel_rate * 3.6f;

            // Starting top speed from the chassis table; UpdateEngineSpeed then moves it toward
            // the engine-based value by at most 1 unit per second.
            mNode.topForwardSpeed = TemporaryMaxSpeedValues(chassis);
            // Reverse top speed is 70% of forward, with a negative sign.
            mNode.topBackwardSpeed = -mNode.topForwardSpeed * 0.7f;

            mNode.user = this;
            mNode.turningDampenByForwardSpeedRatio = 0.365f;
            mNodeG.transform.position = transform.position;
            mNodeG.transform.rotation = transform.rotation;
            // Parenting happens after the node copies this pose, so the model keeps its place.
            transform.SetParent(mNodeG.transform);
            #endregion
            #region SetUp_Model

            GameObject modelG;
            // Model data is parsed once per id and then served from JsonZmesh.
            string t = "mech_" + chassisCodename;
            var modelJson = JsonZmesh.FromID(t);
            if(modelJson == null) {
                modelJson = JSONNode.Parse(LoadData_MechnameAndPrefix(Main.reader.rawMechModelData, t));
                JsonZmesh.Register(modelJson, t);//Initiate caching method for the model json
            }
            modelG = Main.LoadIndObject3D(modelJson, Main.reader.mechMaterials);
            // The whole model goes on layer 2, the layer that CanSeePoint and
            // EngageTowardsTaskMech leave out of their raycasts.
            Main.SetLayerRecursively(modelG, 2);
            // Only the model's root child is kept; the loader's wrapper object is destroyed.
            modelG.transform.GetChild(0).SetParent(transform);
            Destroy(modelG);
            #endregion
            #region Animation control
            modelG = gameObject;
            modelG.transform.GetChild(0).localPosition = Vector3.zero;
            modelG.transform.GetChild(0).localRotation = Quaternion.identity;
            modelG.transform.GetChild(0).localScale = Vector3.one;
            // The model is turned 180 degrees, which is why several poses and camera views turn
            // 180 back.
            modelG.transform.Rotate(0, 180, 0, Space.Self);

            // Clips are added to an Animation component on the model root, driven by
            // CustomAnimator.
            myAnimator = new CustomAnimator();
            myAnimator.owner = this;
            myAnimator.animComp = transform.GetChild(0).gameObject.AddComponent<Animation>();

            // Order matters: Stand sets the hip used by the forward get-up offset, and Trot must
            // precede Run for chassis that reuse the trot stride.
            anim_Stand = GenerateMechAnimation(MechAnimType.Stand, mechDfn.anim_stand, Main.reader.motions);
            anim_Step = GenerateMechAnimation(MechAnimType.Step, mechDfn.anim_step, Main.reader.motions);
            anim_Walk = GenerateMechAnimation(MechAnimType.Walk, mechDfn.anim_walk, Main.reader.motions);
            anim_Trot = GenerateMechAnimation(MechAnimType.Trot, mechDfn.anim_trot, Main.reader.motions);
            anim_Run = GenerateMechAnimation(MechAnimType.Run, mechDfn.anim_run, Main.reader.motions);
            // Custom names keep the two fall and get-up clips apart in the cache.
            anim_fallf = GenerateMechAnimation(MechAnimType.Fallen, mechDfn.anim_fallf, Main.reader.motions, "fallf");
            anim_fallb = GenerateMechAnimation(MechAnimType.Fallen, mechDfn.anim_fallb, Main.reader.motions, "fallb");
            anim_getupf = GenerateMechAnimation(MechAnimType.GetUp, mechDfn.anim_getupf, Main.reader.motions, "getupf");
            anim_getupb = GenerateMechAnimation(MechAnimType.GetUp, mechDfn.anim_getupb, Main.reader.motions, "getupb");
            anim_collapse = GenerateMechAnimation(MechAnimType.Collapser, mechDfn.anim_collapser, Main.reader.motions, "collapser");


            // Only the walk clip is checked before every clip is used below.
            if(anim_Walk != null) {
                anim_Stand.wrapMode = WrapMode.Loop;
                anim_Step.wrapMode = WrapMode.Loop;
                anim_Walk.wrapMode = WrapMode.Loop;
                anim_Trot.wrapMode = WrapMode.Loop;
                anim_Run.wrapMode = WrapMode.Loop;
                // Fall, get-up and collapse play once and hold their end pose.
                anim_fallf.wrapMode = WrapMode.Once;
                anim_fallb.wrapMode = WrapMode.Once;
                anim_getupf.wrapMode = WrapMode.Once;
                anim_getupb.wrapMode = WrapMode.Once;
                anim_collapse.wrapMode = WrapMode.Once;

                myAnimator.animComp.AddClip(anim_Stand, anim_Stand.name);
                myAnimator.animComp.AddClip(anim_Step, anim_Step.name);
                myAnimator.animComp.AddClip(anim_Walk, anim_Walk.name);
                myAnimator.animComp.AddClip(anim_Trot, anim_Trot.name);
                myAnimator.animComp.AddClip(anim_Run, anim_Run.name);
                myAnimator.animComp.AddClip(anim_fallf, anim_fallf.name);
                myAnimator.animComp.AddClip(anim_fallb, anim_fallb.name);
                myAnimator.animComp.AddClip(anim_getupf, anim_getupf.name);
                myAnimator.animComp.AddClip(anim_getupb, anim_getupb.name);
                myAnimator.animComp.AddClip(anim_collapse, anim_collapse.name);

                // Every state starts disabled; CustomAnimator turns states on and sets their
                // weights.
                foreach(AnimationState i in myAnimator.animComp) {
                    i.enabled = false;
                }
            }
            #endregion
            #region Mech anatomy points
            // Bones are found by name anywhere under this object.
            head = Main.FindByName(transform, "head");
            torso = Main.FindByName(transform, "torso");

            _torsoPolygons = Main.FindByName(transform, "torso_polys");

            rThigh = Main.FindByName(transform, "rthigh");
            rCalf = Main.FindByName(transform, "rcalf");
            rFoot = Main.FindByName(transform, "rfoot");
            // A helper at the foot's position under the calf marks the IK chain's end, so the
            // chain stays fixed when the foot is re-posed.
            rFootLeaf = new GameObject("rfootleaf").transform;
            rFootLeaf.SetParent(rCalf);


            lThigh = Main.FindByName(transform, "lthigh");
            lCalf = Main.FindByName(transform, "lcalf");
            lFoot = Main.FindByName(transform, "lfoot");
            lFootLeaf = new GameObject("lfootleaf").transform;
            lFootLeaf.SetParent(lCalf);

            rarm = Main.FindByName(transform, "rarm");
            rhand = Main.FindByName(rarm, "rhand");
            // A missing hand becomes an empty transform at the arm's origin so hand aiming still
            // works.
            if(rhand == null) {
                rhand = new GameObject("rhand").transform;
                rhand.SetParent(rarm);
                rhand.localPosition = Vector3.zero;
                rhand.localRotation = Quaternion.identity;
            }
            // The smoothed hand rotations start from the model's rest pose.
            rhandRotation = rhand.localRotation;

            larm = Main.FindByName(transform, "larm");
            lhand = Main.FindByName(larm, "lhand");
            if(lhand == null) {
                lhand = new GameObject("lhand").transform;
                lhand.SetParent(larm);
                lhand.localPosition = Vector3.zero;
                lhand.localRotation = Quaternion.identity;
            }
            lhandRotation = lhand.localRotation;
            #endregion

            // The stand pose is applied before the foot leaves are positioned.
            myAnimator.PlaySimple(myAnimator.animComp[anim_Stand.name], 0f);

            {
                // Leaves sit exactly at the feet in the stand pose.
                rFootLeaf.position = rFoot.position;
                lFootLeaf.position = lFoot.position;
            }

            // The center node sits at this mech's origin, and the viewpoints are its children.
            cameraNodes_center = new GameObject().transform;

            cameraNode_2 = new GameObject().transform;
            cameraNode_2.SetParent(cameraNodes_center);
            cameraNodes_center.SetParent(transform);

            cameraNodes_center.transform.localPosition = Vector3.zero;
            cameraNodes_center.localRotation = Quaternion.identity;
            // Side view: 4 units to one side, 2 up, 10 along local z.
            cameraNode_2.localPosition = new Vector3(-4, 2, 10);
            cameraNode_2.localRotation = Quaternion.identity;

            cameraNode_3 = new GameObject().transform;
            cameraNode_3.SetParent(cameraNodes_center);
            cameraNode_3.localRotation = Quaternion.identity;
            // High view: 14 up and 15 along local z.
            cameraNode_3.localPosition = new Vector3(0, 14, 15);

            // The aim point is not parented to the mech; OnDestroy removes it.
            aimPoint = new GameObject("Aim point").transform;


            {
                // The HUD model is loaded and cached like the body model and attached to the torso
                // as the cockpit.
                string hudName = "mech_" + chassisCodename + "_hud";
                var hudJson = JsonZmesh.FromID(hudName);
                if(hudJson == null) {
                    hudJson = JSONNode.Parse(LoadData_MechnameAndPrefix(Main.reader.rawMechModelData, hudName));
                    JsonZmesh.Register(hudJson, hudName);
                }
                GameObject hudG = Main.LoadIndObject3D(hudJson, Main.reader.mechMaterials);
                // Taken before reparenting, which is why the wrapper can be destroyed afterward.
                cockpit = hudG.transform.GetChild(0);
                hudG.transform.GetChild(0).SetParent(torso);
                cockpit.localPosition = Vector3.zero;
                Destroy(hudG);
                cockpit.localRotation = Quaternion.identity;
            }
            #region Animation speed curve

            // Maps absolute speed to a gear value: 0 at rest, 1/3 at the walk stride, 2/3 at trot
            // and 1 at run, with Main.SetCurveLinear setting the tangents. Example: at exactly the
            // trot stride the curve gives 2/3.
            Keyframe[] keys = new Keyframe[4];
            keys[0] = new Keyframe(0, 0);
            keys[1] = new Keyframe(animation_Translation_Walk, 1f / 3f);
            keys[2] = new Keyframe(animation_Translation_Trot, 2f / 3f);
            keys[3] = new Keyframe(animation_Translation_Run, 1);
            // Built after GenerateMechAnimation has set the three strides.
            speedBlendCurve = new AnimationCurve(keys);
            Main.SetCurveLinear(speedBlendCurve);
            {
                // Step curves are read over one loop's normalized time; a value below 0 means the
                // foot is planted, per the step setters.
                Keyframe[] left = new Keyframe[6];
                Keyframe[] right = new Keyframe[6];

                // Left walk: down after about 1/30 of the loop, lowest at 1/4, up again from 1/2.
                left[0] = new Keyframe(0, 1);
                left[1] = new Keyframe(1f / 3f / 10, 0);
                left[2] = new Keyframe(1f / 4, -1);
                left[3] = new Keyframe(1f / 2, 0);
                left[4] = new Keyframe(3f / 4, 1);
                left[5] = new Keyframe(1, 1);

                // Right walk: planted from 8/15 of the loop until the end.
                right[0] = new Keyframe(0, 0);
                right[1] = new Keyframe(1f / 4, 1);
                right[2] = new Keyframe(1f / 2, 1);
                right[3] = new Keyframe(8f / 15, 0);
                right[4] = new Keyframe(3f / 4, -1);
                right[5] = new Keyframe(1, 0);

                footStepCurve_walk_L = new AnimationCurve(left);
                footStepCurve_walk_R = new AnimationCurve(right);

                Main.SetCurveLinear(footStepCurve_walk_L);
                Main.SetCurveLinear(footStepCurve_walk_R);
            }
            {
                // Trot curves plant each foot for a shorter part of the loop than walking.
                Keyframe[] left = new Keyframe[6];
                Keyframe[] right = new Keyframe[6];

                left[0] = new Keyframe(0, 1);
                left[1] = new Keyframe(1f / 3f / 10, 0);
                left[2] = new Keyframe(7f / 60f, -1);
                left[3] = new Keyframe(1f / 4, 0);
                left[4] = new Keyframe(3f / 4, 1);
                left[5] = new Keyframe(1, 1);

                right[0] = new Keyframe(0, 1);
                right[1] = new Keyframe(1f / 2, 0);
                right[2] = new Keyframe(8f / 15, -1);
                right[3] = new Keyframe(3f / 4, 0);
                right[4] = new Keyframe(5f / 4, 1);
                right[5] = new Keyframe(1, 1);

                footStepCurve_trot_L = new AnimationCurve(left);
                footStepCurve_trot_R = new AnimationCurve(right);

                Main.SetCurveLinear(footStepCurve_trot_L);
                Main.SetCurveLinear(footStepCurve_trot_R);
            }
            #endregion

            // Each sound can be null when its key is missing; every use checks before playing.
            footTestSound = QuickSoundLoad("soilDefault");
            sound_destroyed = QuickSoundLoad("mech_crushed");
            sound_powerup = QuickSoundLoad("mech_engine_up");
            sound_shutDown = QuickSoundLoad("mech_engine_down");

            // The torso collider takes the unk140 box of the torso polygons when a ZNodeInstance
            // is present, otherwise Unity's default box.
            torsoCollider = torso.gameObject.AddComponent<BoxCollider>();
            var torsoNodeInstance = torsoPolygons.gameObject.GetComponent<ZNodeInstance>();
            if(torsoNodeInstance != null) {
                torsoCollider.size = torsoPolygons.gameObject.GetComponent<ZNodeInstance>().zNode.object3D.bboxes.unk140.size;
                torsoCollider.center = torsoPolygons.gameObject.GetComponent<ZNodeInstance>().zNode.object3D.bboxes.unk140.center;
            }

            // Kinematic off, but all constraints frozen and infinite drag, so the body does not
            // move under physics.
            rBody = mNode.gameObject.AddComponent<Rigidbody>();
            rBody.isKinematic = false;
            rBody.constraints = RigidbodyConstraints.FreezeAll;
            rBody.useGravity = false;
            rBody.angularDrag = Mathf.Infinity;
            rBody.drag = Mathf.Infinity;
            // Manages the unit's colliders with this mech as owner.
            unitColliderManager = torso.gameObject.AddComponent<UnitColliderManager>();
            unitColliderManager.owner = this;
            // Weapons are rebuilt from the criticals, with no current weapon until one is chosen.
            weapons.Clear();
            variant.currentWeapon = null;
            foreach(var i in criticals) {
                i.MountIfWeapon();
            }
            // Run after _began is still false, so nothing changes yet; Update applies it once
            // setup is done.
            UpdateEngineSpeed();
            betty = new Betty(this);

            // The engine loop is 3D and its volume follows speed in Update.
            engineSound = torso.gameObject.AddComponent<AudioSource>();
            engineSound.clip = QuickSoundLoad("mech_engine").clip;
            engineSound.spatialBlend = 1;
            engineSound.loop = true;
            engineSound.Play();

            // Registered once, so world.mechs has no duplicates.
            if(!world.mechs.Contains(this)) {
                world.mechs.AddLast(this);
            }
            // Set after the collider exists so targeting and raycasts see it on the "Mech" layer.
            torsoCollider.gameObject.layer = LayerMask.NameToLayer("Mech");
            // Set last, so a throw partway through would let the next call retry.
            _began = true;
        }
    }
    /// <summary>
    /// Reads false without a MASC; the setter does nothing then, and plays the engage line only for
    /// the Player when turned on.
    /// </summary>
    public bool mascEngaged {
        get {
            if(variant.masc != null) {
                return variant.masc.mascEngaged;
            }
            return false;
        }
        set {
            if(variant.masc != null) {
                if(variant.masc.mascEngaged != value) {
                    if(value && betty != null) {
                        if(controlMode == ControlMode.Player) {
                            betty.Play(betty.snd_mascEngaged);
                        }
                    }
                }

                variant.masc.mascEngaged = value;
            }
        }
    }

    /// <summary>
    /// Run every Update: computes a target top speed from engine rate and tonnage and moves the
    /// node's speeds toward it by at most 1 unit per second, then sets acceleration and turning
    /// from the definition, doubled under MASC. Before SetUp finishes, nothing is written.
    /// </summary>
    public void UpdateEngineSpeed() {
        float calculation = 0;
        bool masced = mascEngaged;
        // MASC speed is rate / tonnage × 10.8 × 2; e.g. rate 300 at 60 tons gives 5 × 10.8 × 2 =
        // 108.
        if(mascEngaged) {
            // tonnage is a float, so a tonnage of 0 gives an infinite or NaN speed instead of an
            // exception.
            float reg = variant.engine.engineRate / tonnage * 10.8f;
            calculation = reg * 2;//TopSpeed(light - 2、medium - 1.5、heavy - 1、superheavy - 0.75).
        } else {
            // Normal speed rounds rate / tonnage × 1.5 up before scaling: rate 300 at 60 tons
            // gives ceil(7.5) = 8, then 86.4.
            calculation = Mathf.Ceil(variant.engine.engineRate / tonnage * 1.5f) * 10.8f;
        }


        if(_began) {
            // 0.277778 is 1/3.6: 86.4 becomes about 24.0 and 108 about 30.0.
            calculation *= 0.277778f;
            // Gradual change means engaging MASC or losing engine output ramps speed over several
            // seconds.
            mNode.topForwardSpeed = Mathf.MoveTowards(mNode.topForwardSpeed, calculation, Time.deltaTime);
            mNode.topBackwardSpeed = Mathf.MoveTowards(mNode.topBackwardSpeed, -calculation * 0.7f, Time.deltaTime);

            float masced_acceleration = 1;
            if(masced) {
                masced_acceleration = 2;
            }

            // The same 3.6 factor used in SetUp.
            float mul = 90f / 25f;
            mNode.acceleration = mechDfn.accel_rate * mul;
            mNode.deceleration = mechDfn.decel_rate * mul;
            mNode.user = this;

            float heavy = 3.39f;//32.9/10.8 (chassis max turningspeed, DFNS) used for calculation here 
            float light = 1.8f;//19.5/10.8
            float dfnMaxTurning = mechDfn.max_turn_rate;
            // Maps the definition's max turn rate from 3.39 (heavy) to 1.8 (light) onto 45 down to
            // 33.75 degrees per second.
            float deg = Main.Remap(dfnMaxTurning, heavy, light, 45, 45 * 0.75f);
            mNode.maxTurningSpeed = deg;
            mNode.turningAcceleration = deg * 2;
            mNode.turningDeceleration = deg;
            // MASC doubles acceleration and all three turning values.
            mNode.acceleration *= masced_acceleration;
            mNode.deceleration *= masced_acceleration;
            mNode.maxTurningSpeed *= masced_acceleration;
            mNode.turningAcceleration *= masced_acceleration;
            mNode.turningDeceleration *= masced_acceleration;
        }
    }
    /// <summary>
    /// Finds the entry whose first field equals key in the given subfolder of the first sound
    /// definition set, loads its file by name without extension, and returns null when no entry
    /// matches.
    /// </summary>
    public static ZSound QuickSoundLoad(string key, string subfolder = "SETS/mech") {
        string with = null;
        // Only the first sound definition set is searched.
        var knowFiles = ZMechDFN.ZRDnode(Main.reader.mainReaderSoundDefs[0], subfolder);
        foreach(JSONNode i in knowFiles) {
            // The first match wins.
            if(i[0] == key) {
                with = Path.GetFileNameWithoutExtension(i[1]);
                break;
            }
        }
        // Callers check for null before playing.
        if(with != null) {
            return ZSound.FromFile(with);
        }
        return null;
    }
    /// <summary>
    /// Removes references held elsewhere: the world's player slot, the mech list, the aim point,
    /// and each shared UI panel whose owner is this mech.
    /// </summary>
    private void OnDestroy() {
        //Clean-up operations
        if(world.playerMech == this) {
            // Cleared only when this mech is the current player mech.
            world.playerMech = null;
        }
        if(world.mechs.Contains(this)) {
            world.mechs.Remove(this);
        }
        if(aimPoint != null) {
            Destroy(aimPoint.gameObject);
        }
        // Each panel is destroyed only when it belongs to this mech, so panels of other mechs
        // survive.
        if(mainUI != null) {
            if(mainUI.weapons != null)
                if(mainUI.weapons.owner == this) {
                    mainUI.weapons.Destroy();
                }
        }
        if(mainUI != null) {
            if(mainUI.radarUI != null)
                if(mainUI.radarUI.owner == this) {
                    mainUI.radarUI.Destroy();
                }
        }
        if(mainUI != null) {
            if(mainUI.targeting != null)
                if(mainUI.targeting.mechOwner == this) {
                    mainUI.targeting.Destroy();
                }
        }
        if(mainUI != null) {
            if(mainUI.speedMeter != null)
                if(mainUI.speedMeter.owner == this) {
                    mainUI.speedMeter.Destroy();
                }
        }
    }
    /// <summary>
    /// A shortcut to the static UI instance.
    /// </summary>
    public MainUI mainUI {
        get {
            return MainUI.mainUI;
        }
    }
    /// <summary>
    /// Destroying the node also destroys this object, since SetUp made it the node's child.
    /// </summary>
    public void Del() {
        if(mNode != null) {
            Destroy(mNode.gameObject);
        }
    }
    /// <summary>
    /// Per-frame order: destruction checks, engine speed and sound, heat sink and jump-jet totals,
    /// fuel, forced-shutdown timer, animation, AI, player input, motion decay, power and ability
    /// keys, camera cycle, gyro, twist clamps, recoil decay, ground snap, and aiming with
    /// targeting.
    /// </summary>
    private void Update() {
        // A missing or non-functional engine or life support destroys the mech.
        if(state != State.Destroyed) {
            if(variant.engine != null) {
                if(!variant.engine.functional) {
                    state = State.Destroyed;
                }
            } else {
                state = State.Destroyed;
            }
            if(variant.lifeSupport != null) {
                if(!variant.lifeSupport.functional) {
                    state = State.Destroyed;
                }
            } else {
                state = State.Destroyed;
            }

        } else {
            // A destroyed mech drops its target every frame.
            target = null;
        }
        // Runs every frame, so speed follows engine damage and MASC.
        UpdateEngineSpeed();
        // Louder with speed, silent at rest.
        engineSound.volume = mNode.absoluteSpeedNormalized;
        // Rebuilt from scratch each frame, so destroyed heat sinks stop cooling at once.
        _heatsinkPower = 0;
        int jumpJetPower = 0;
        // Only functional criticals count.
        foreach(Critical c in criticals) {
            if(c.functional) {
                switch(c.blueprint.specificType) {
                    case CriticalBlueprint.SpecificType.HeatSink:
                        _heatsinkPower += c.blueprint.coolingValue;
                        break;
                    case CriticalBlueprint.SpecificType.JumpJet:
                        jumpJetPower++;
                        break;
                }
            }
        }

        // Example: 4 working jets and empty fuel refill at 0.5 per second, so 8 seconds standing
        // still on the ground; moving only lowers fuel when jets were lost.
        if(!mNode.airborne) {//The jumpjets won't charge until the Mech lands
            // The exact zero test means any speed at all blocks refilling.
            if(mNode.absoluteSpeed == 0) {//You don't get the JJ Fuel start up if you move
                jumpjetFuel = Mathf.MoveTowards(jumpjetFuel, jumpJetPower, Time.deltaTime * 0.5f);
            } else if(jumpJetPower < jumpjetFuel) {//Updates fuel when damaged
                jumpjetFuel = Mathf.MoveTowards(jumpjetFuel, jumpJetPower, Time.deltaTime * 4f);
            }
        }

        #region DISABLE_FUNCTION_KEYS

        // A pending forced shutdown gives 3 seconds before power cuts, during which HeatOverride
        // can cancel it.
        if(forcedShutdown && !shutdownOverride) {
            // Counts seconds up to 3.
            forcedShutdownTimer = Mathf.MoveTowards(forcedShutdownTimer, 3, Time.deltaTime);
            if(forcedShutdownTimer >= 3) {
                power = false;
            } else {
                // The override button only reads input for the Player.
                if(InputNeedButtonDown("HeatOverride")) {
                    // The override goes on first, so the forcedShutdown write afterward skips its
                    // side effects and clears the flag.
                    shutdownOverride = true;
                    forcedShutdownTimer = 0;
                    forcedShutdown = false;
                }
            }

        }
        #endregion
        // Animation runs before AI and input, so this frame's state changes take effect in the
        // next animation step.
        AnimUpdate();



        // Returns at once for non-AI mechs.
        AI();
        #region Player input
        // Player driving applies only in Motion and when not following a path.
        if(controlMode == ControlMode.Player) {

            if(state == State.Motion) {
                if(path == null) {
                    // Holding throttle up or down overrides the set throttle; releasing with no
                    // set throttle returns the speed target to 0.
                    bool speedChange = false;
                    float spS = 0;
                    // Holding up aims for full forward speed and cancels the set throttle.
                    if(InputNeedButton("CMD_THROTTLE_UP") && state == State.Motion && power) {
                        mNode.speedTarget = 0;
                        spS = mNode.topForwardSpeed;
                        mNode.constantThrottle = false;
                        speedChange = true;
                    } else if(mNode.constantThrottle == false) {
                        mNode.speedTarget = 0;
                    }
                    float spD = 0;
                    if(InputNeedButton("CMD_THROTTLE_DN") && state == State.Motion && power) {
                        mNode.speedTarget = 0;
                        spD = mNode.topBackwardSpeed;
                        mNode.constantThrottle = false;
                        speedChange = true;
                    } else if(mNode.constantThrottle == false) {
                        mNode.speedTarget = 0;
                    }
                    // Number keys set a fixed throttle only when neither throttle button is held.
                    if(!speedChange) {
                        if(state == State.Motion && power) {
                            // Each number key sets a tenth of top forward speed: with top speed
                            // 24, step is 2.4 and THROTTLE5 gives 9.6.
                            float step = mNode.topForwardSpeed / 10.0f;
                            // THROTTLE1 means stop.
                            if(InputNeedButtonDown("CMD_THROTTLE1")) {
                                spS = 0;
                                spD = 0;
                                speedChange = true;

                            } else if(InputNeedButtonDown("CMD_THROTTLE2")) {
                                spS = step;
                                spD = 0;
                                speedChange = true;
                            } else if(InputNeedButtonDown("CMD_THROTTLE3")) {
                                spS = step * 2;
                                spD = 0;
                                speedChange = true;
                            } else if(InputNeedButtonDown("CMD_THROTTLE4")) {
                                spS = step * 3;
                                spD = 0;
                                speedChange = true;
                            } else if(InputNeedButtonDown("CMD_THROTTLE5")) {
                                spS = step * 4;
                                spD = 0;
                                speedChange = true;
                            } else if(InputNeedButtonDown("CMD_THROTTLE6")) {
                                spS = step * 5;
                                spD = 0;
                                speedChange = true;
                            } else if(InputNeedButtonDown("CMD_THROTTLE7")) {
                                spS = step * 6;
                                spD = 0;
                                speedChange = true;
                            } else if(InputNeedButtonDown("CMD_THROTTLE8")) {
                                spS = step * 7;
                                spD = 0;
                                speedChange = true;
                            } else if(InputNeedButtonDown("CMD_THROTTLE9")) {
                                spS = step * 8;
                                spD = 0;
                                speedChange = true;
                            } else if(InputNeedButtonDown("CMD_THROTTLE0")) {
                                // THROTTLE0 means full forward.
                                spS = mNode.topForwardSpeed;
                                spD = 0;
                                speedChange = true;
                            } else if(InputNeedButtonDown("CMD_THROTTLE_REV")) {
                                // Reverse keeps the same fraction on the other side: a target of
                                // 12 of 24 forward becomes 0.5 of top reverse speed, e.g. -8.4 if
                                // reverse is -16.8.
                                var speedProportional = Mathf.Clamp(mNode.speedTarget, 0, Mathf.Infinity) / mNode.topForwardSpeed;
                                var reverseSpeedProportional = Mathf.Abs(Mathf.Clamp(mNode.speedTarget, Mathf.NegativeInfinity, 0)) / Mathf.Abs(mNode.topBackwardSpeed);
                                spS = reverseSpeedProportional * mNode.topForwardSpeed;
                                spD = speedProportional * mNode.topBackwardSpeed;
                                speedChange = true;
                            }
                            // A number or reverse key becomes a constant throttle that holds after
                            // the key is released.
                            if(speedChange) {
                                mNode.constantThrottle = true;
                                mNode.speedTarget = spS + spD;
                            }




                        } else {
                            spS = 0;
                            spD = 0;
                        }
                    } else {
                        // Held buttons set the sum directly, so holding both gives full forward
                        // plus full reverse, e.g. 24 + -16.8 = 7.2.
                        mNode.speedTarget = spS + spD;
                    }

                    // Turning needs the button held, Motion state and power.
                    mNode.leftNeed = InputNeedButton("CMD_TURN_LEFT") && state == State.Motion && power;
                    mNode.rightNeed = InputNeedButton("CMD_TURN_RIGHT") && state == State.Motion && power;
                } else {
                    // While a path exists, the player mech follows it instead of reading driving
                    // input.
                    FollowPath();
                }

            } else {
                // Outside Motion, the player mech's movement intent is cleared.
                mNode.allMovementNeed = false;
            }


        }
        #endregion
        // Outside Motion every mech coasts to a stop: speeds fall 4 units per second and turning 1
        // per second.
        if(state != State.Motion) {
            mNode.speedTarget = 0;
            mNode.speedBackward = Mathf.MoveTowards(mNode.speedBackward, 0, Time.deltaTime * 4);
            mNode.speedForward = Mathf.MoveTowards(mNode.speedForward, 0, Time.deltaTime * 4);
            mNode.turningSpeed_L = Mathf.MoveTowards(mNode.turningSpeed_L, 0, Time.deltaTime);
            mNode.turningSpeed_R = Mathf.MoveTowards(mNode.turningSpeed_R, 0, Time.deltaTime);
        }
        // The power key works even while unpowered; the power setter may refuse it.
        if(InputNeedButtonDown("StartShut")) {
            power = !power;
        }
        // The keys below only work while powered.
        if(power) {
            if(InputNeedButtonDown("MASC")) {
                if(variant.masc != null) {
                    mascEngaged = !mascEngaged;
                }
            }


            // Holding Jump in Motion uses 1 fuel per second and adds 20 units per second to
            // vertical speed while fuel remains.
            if(InputNeedButton("Jump")) {
                if(state == State.Motion) {
                    jumpjetFuel = Mathf.MoveTowards(jumpjetFuel, 0, Time.deltaTime);
                    if(jumpjetFuel > 0) {
                        mNode.speedVertical += Time.deltaTime * 20.0f;
                        // The first frame of a jump lifts the node 0.25 units so it leaves the
                        // ground before becoming airborne.
                        if(!mNode.airborne) {
                            mNode.airborne = true;
                            mNode.transform.Translate(0, 0.25f, 0, Space.World);
                        }
                    }
                }
            }

            // The GetUp key works only once the fall has finished.
            if(InputNeedButtonDown("GetUp"))
            {
                if(controlMode == ControlMode.Player) {
                    if(state == State.Fallen) {
                        if(myAnimator.customTimer >= 1f) {
                            state = State.GetUp;
                        }
                    }
                }
            }


            #region Weapons
            // Toggles between Chain and Group; from any other mode it goes to Chain.
            if(InputNeedButtonDown("FireMode")) {
                switch(fireMode) {
                    case FireMode.Chain:
                        fireMode = FireMode.Group;
                        break;
                    default:
                        fireMode = FireMode.Chain;
                        break;
                }
            }

            // Forces a switch even from a beam weapon.
            if(InputNeedButtonDown("NextWeap")) {
                NextWeapon(true);
            }
            #endregion
            // A tap toggles the lock; holding longer than half a second locks while held and
            // unlocks on release. Example: a 0.2 s press toggles, a 0.8 s hold locks only during
            // the hold.
            if(InputNeedButton("CMD_FREELOOK")) {
                // While held past 0.5 s the lock is forced on.
                if(torsoTwistLockToggleTimer > 0.5f) {
                    torsoTwistLock = true;
                } else if(torsoTwistLockToggleTimer == 0) {
                    torsoTwistLock = !torsoTwistLock;
                }
                // The timer stops at 1 second.
                torsoTwistLockToggleTimer = Mathf.MoveTowards(torsoTwistLockToggleTimer, 1f, Time.deltaTime);
            } else {
                // Only a long hold unlocks on release; a tap leaves the toggled state.
                if(torsoTwistLockToggleTimer > 0.5f) {
                    torsoTwistLock = false;
                }
                torsoTwistLockToggleTimer = 0;
            }
            // While locked, the mouse twists the torso and is recentred each frame.
            if(torsoTwistLock) {

                float sens = Main.torsoTwistMouseSens;
                // Recentring keeps the mouse from hitting the screen edge.
                MouseWrapper.SetMouse(Camera.main.pixelWidth / 2, Camera.main.pixelHeight / 2);
                if(controlMode == ControlMode.Player) {
                    torsoTwist.x += Input.GetAxis("Mouse X") * sens;
                    if(!Main.invertY) {
                        torsoTwist.y += Input.GetAxis("Mouse Y") * sens;
                    } else {
                        torsoTwist.y -= Input.GetAxis("Mouse Y") * sens;
                    }
                }

                // Twist z is set to 20 whenever the lock is on.
                torsoTwist.z = 20;
            }
        }
        // Cycles first person → side → high → first.
        if(InputNeedButtonDown("XCam")) {
            switch(cameraMode) {
                case CameraMode.First:
                    cameraMode = CameraMode.ThirdSide;
                    break;
                case CameraMode.ThirdSide:
                    cameraMode = CameraMode.ThirdHigh;
                    break;
                case CameraMode.ThirdHigh:
                    cameraMode = CameraMode.First;
                    break;
            }
        }

        #region Gyro
        // Instability over 3 on the ground resets it, plays the gyro warning, and makes an
        // animator in Motion fall forward or backward with equal chance.
        if(instability > 3f && !mNode.airborne) {
            instability = 0;
            betty.Play(betty.snd_gyro_overload);
            // Random.Range with ints excludes the upper bound, so this returns 0 or 1.
            if(UnityEngine.Random.Range(0, 2) == 0) {
                if(myAnimator.state == CustomAnimator.State.Motion) {
                    myAnimator.state = CustomAnimator.State.FallenBackward;
                }
            } else if(myAnimator.state == CustomAnimator.State.Motion) {
                myAnimator.state = CustomAnimator.State.FallenForward;
            }
        }
        // Decays at 0.5 per second, but the setter only applies it in Motion.
        instability = Mathf.MoveTowards(instability, 0, Time.deltaTime * 0.5f);
        #endregion

        // Yaw is symmetric around 0; pitch runs from the definition's y limit to its z limit.
        torsoTwist.x = Mathf.Clamp(torsoTwist.x, -mechDfn.torso_limits.x, mechDfn.torso_limits.x);
        // Pitch bounds are two separate values, so up and down limits can differ.
        torsoTwist.y = Mathf.Clamp(torsoTwist.y, mechDfn.torso_limits.y, mechDfn.torso_limits.z);
        // Recovery speed grows with recoil size: magnitude 1 or less recovers at 1 per second, 10
        // or more at 14, e.g. 5.5 gives 7.5.
        float recoilRecovery = Mathf.Clamp01(Main.Remap(torsoRecoil.magnitude, 1, 10, 0, 1));
        recoilRecovery = Mathf.Lerp(1, 14, recoilRecovery);
        // Destroyed mechs settle ten times faster.
        if(state == State.Destroyed) {
            recoilRecovery *= 10;
        }
        torsoRecoil = Vector3.MoveTowards(torsoRecoil, Vector3.zero, Time.deltaTime * recoilRecovery);

        // The ray starts hip height above the node and runs down 0.9 of that height.
        RaycastHit groundHit;
        // Example with hip height 10: the ray covers from 10 down to 1 unit above the node, and a
        // hit there moves the node up onto that surface.
        bool grounded = Physics.Raycast(mNode.transform.position + Vector3.up * hipStandPosition.magnitude, Vector3.down, out groundHit, hipStandPosition.magnitude * 0.9f, Main.layer_noWalknoDamage);
        if(grounded) {
            mNode.transform.position = groundHit.point;
        }

        #region Aiming and targeting
        // Only a powered player mech aims with the mouse.
        if(controlMode == ControlMode.Player && power) {
            Camera cam = Camera.main;
            if(cam != null) {
                // The mouse point is projected 800 units into the scene.
                Vector3 screenPoint = new Vector3(Input.mousePosition.x, Input.mousePosition.y, 800);
                // With the twist lock on, aiming uses the screen center instead of the mouse.
                if(torsoTwistLock) {
                    screenPoint.x = Screen.width / 2;
                    screenPoint.y = Screen.height / 2;
                }
                // The aim point first lands at the projected point and is pulled in to the first
                // hit below.
                aimPoint.position = cam.ScreenToWorldPoint(screenPoint);
                // The torso collider is moved to layer 2 for the linecast and restored afterward.
                int oldLayer = torsoCollider.gameObject.layer;
                torsoCollider.gameObject.layer = 2;
                RaycastHit aimHit;
                // Hits with the layers in Main.layer_WeaponCollidees give the aim point and the
                // aimed object.
                bool aimHitSomething = Physics.Linecast(cam.transform.position, aimPoint.position, out aimHit, Main.layer_WeaponCollidees);
                if(aimHitSomething) {
                    aimPoint.position = aimHit.point;
                    aimedObject = aimHit.collider.gameObject;
                    // Clicking on a target selects it: a unit collider on layer 10 selects its
                    // mech, otherwise a structure with health left that reacts to weapon hits.
                    if(InputNeedButtonDown("CMD_TARGET_CURSOR")) {
                        object newTarget = null;
                        // Layer 10 colliders carry a UnitColliderPart that names the owning mech.
                        if(aimedObject.layer == 10) {
                            UnitColliderPart hitPart = aimedObject.GetComponent<UnitColliderPart>();
                            if(hitPart != null) {
                                newTarget = hitPart.mechOwner;
                            }
                        }
                        // Structures are targets only while alive and only with a weapon-hit
                        // activation.
                        if(newTarget == null && aimedZAnimRef != null && aimedZAnimRef.parentAnimDef != null && aimedZAnimRef.parentAnimDef.health > 0) {
                            switch(aimedZAnimRef.parentAnimDef.activation) {
                                case AnimDef.AnimActivation.WeaponHit:
                                case AnimDef.AnimActivation.WeaponOrCollideHit:
                                    newTarget = aimedZAnimRef;
                                    break;
                            }
                        }
                        // A click on something that is neither gives null, which clears the
                        // target.
                        target = newTarget;
                    }
                } else if(InputNeedButtonDown("CMD_TARGET_CURSOR")) {
                    target = null;
                }
                // The cycle key uses the same search as the AI.
                if(InputNeedButtonDown("CMD_TARGET_NEXT_E")) {
                    EnemyMechTargetCycle();
                }
                // Restored after both checks so the collider's layer is unchanged outside this
                // block.
                torsoCollider.gameObject.layer = oldLayer;
            }
        }
        // A destroyed structure target is dropped; a structure not activated by weapons is
        // replaced by whatever is under the cursor, which may be null.
        if(targetStructure != null && targetStructure.parentAnimDef != null) {
            if(targetStructure.parentAnimDef.health <= 0) {
                target = null;
            } else {
                switch(targetStructure.parentAnimDef.activation) {
                    case AnimDef.AnimActivation.WeaponHit:
                    case AnimDef.AnimActivation.WeaponOrCollideHit:
                        break;
                    default:
                        target = aimedZAnimRef;
                        break;
                }
            }
        }
        #endregion
    }

    /// <summary>
    /// Fixed top speeds for a few chassis, used in SetUp until UpdateEngineSpeed ramps toward the
    /// engine value.
    /// </summary>
    public static float TemporaryMaxSpeedValues(Chassis chassis) {
        switch(chassis) {
            case Chassis.Bushwacker:
                return 32.81713f;
            case Chassis.Shadowcat:
                return 28.17623f;
            case Chassis.Avatar:
                return 33.14891f;
            case Chassis.Madcat:
            case Chassis.Vulture:
                return 36.4637f;
            default:
                return 28.33336f;
        }
    }

    /// <summary>
    /// Default internal points by tonnage and body part: the head is always 3, the listed tonnages
    /// 10 to 100 in steps of 5 have side torso, arm and leg values, and any other part gets the
    /// last value. Example at 50 tons: side torsos 12, arms 8, legs 12, others 16. A tonnage off
    /// that list, e.g. 52, gives 0.
    /// </summary>
    public static int Internals_Defaults(int tonnage, Critical.MechPart part) {
        // The head check comes before the tonnage switch, so it holds for any tonnage.
        if(part == Critical.MechPart.Head) {
            return 3;
        }
        // Only exact multiples of 5 from 10 to 100 match.
        switch(tonnage) {
            case 10:
                switch(part) {
                    case Critical.MechPart.TorsoL:
                    case Critical.MechPart.TorsoR:
                        return 3;
                    case Critical.MechPart.ArmL:
                    case Critical.MechPart.ArmR:
                        return 1;
                    case Critical.MechPart.LegL:
                    case Critical.MechPart.LegR:
                        return 2;
                    default:
                        return 4;
                }
            case 15:
                switch(part) {
                    case Critical.MechPart.TorsoL:
                    case Critical.MechPart.TorsoR:
                        return 4;
                    case Critical.MechPart.ArmL:
                    case Critical.MechPart.ArmR:
                        return 2;
                    case Critical.MechPart.LegL:
                    case Critical.MechPart.LegR:
                        return 3;
                    default:
                        return 5;
                }
            case 20:
                switch(part) {
                    case Critical.MechPart.TorsoL:
                    case Critical.MechPart.TorsoR:
                        return 5;
                    case Critical.MechPart.ArmL:
                    case Critical.MechPart.ArmR:
                        return 3;
                    case Critical.MechPart.LegL:
                    case Critical.MechPart.LegR:
                        return 4;
                    default:
                        return 6;
                }
            case 25:
                switch(part) {
                    case Critical.MechPart.TorsoL:
                    case Critical.MechPart.TorsoR:
                        return 6;
                    case Critical.MechPart.ArmL:
                    case Critical.MechPart.ArmR:
                        return 4;
                    case Critical.MechPart.LegL:
                    case Critical.MechPart.LegR:
                        return 6;
                    default:
                        return 8;
                }
            case 30:
                switch(part) {
                    case Critical.MechPart.TorsoL:
                    case Critical.MechPart.TorsoR:
                        return 7;
                    case Critical.MechPart.ArmL:
                    case Critical.MechPart.ArmR:
                        return 5;
                    case Critical.MechPart.LegL:
                    case Critical.MechPart.LegR:
                        return 7;
                    default:
                        return 10;
                }
            case 35:
                switch(part) {
                    case Critical.MechPart.TorsoL:
                    case Critical.MechPart.TorsoR:
                        return 8;
                    case Critical.MechPart.ArmL:
                    case Critical.MechPart.ArmR:
                        return 6;
                    case Critical.MechPart.LegL:
                    case Critical.MechPart.LegR:
                        return 8;
                    default:
                        return 11;
                }
            case 40:
                switch(part) {
                    case Critical.MechPart.TorsoL:
                    case Critical.MechPart.TorsoR:
                        return 10;
                    case Critical.MechPart.ArmL:
                    case Critical.MechPart.ArmR:
                        return 6;
                    case Critical.MechPart.LegL:
                    case Critical.MechPart.LegR:
                        return 10;
                    default:
                        return 12;
                }
            case 45:
                switch(part) {
                    case Critical.MechPart.TorsoL:
                    case Critical.MechPart.TorsoR:
                        return 11;
                    case Critical.MechPart.ArmL:
                    case Critical.MechPart.ArmR:
                        return 7;
                    case Critical.MechPart.LegL:
                    case Critical.MechPart.LegR:
                        return 11;
                    default:
                        return 14;
                }
            case 50:
                switch(part) {
                    case Critical.MechPart.TorsoL:
                    case Critical.MechPart.TorsoR:
                        return 12;
                    case Critical.MechPart.ArmL:
                    case Critical.MechPart.ArmR:
                        return 8;
                    case Critical.MechPart.LegL:
                    case Critical.MechPart.LegR:
                        return 12;
                    default:
                        return 16;
                }
            case 55:
                switch(part) {
                    case Critical.MechPart.TorsoL:
                    case Critical.MechPart.TorsoR:
                        return 13;
                    case Critical.MechPart.ArmL:
                    case Critical.MechPart.ArmR:
                        return 9;
                    case Critical.MechPart.LegL:
                    case Critical.MechPart.LegR:
                        return 13;
                    default:
                        return 18;
                }
            case 60:
                switch(part) {
                    case Critical.MechPart.TorsoL:
                    case Critical.MechPart.TorsoR:
                        return 14;
                    case Critical.MechPart.ArmL:
                    case Critical.MechPart.ArmR:
                        return 10;
                    case Critical.MechPart.LegL:
                    case Critical.MechPart.LegR:
                        return 14;
                    default:
                        return 20;
                }
            case 65:
                switch(part) {
                    case Critical.MechPart.TorsoL:
                    case Critical.MechPart.TorsoR:
                        return 15;
                    case Critical.MechPart.ArmL:
                    case Critical.MechPart.ArmR:
                        return 10;
                    case Critical.MechPart.LegL:
                    case Critical.MechPart.LegR:
                        return 15;
                    default:
                        return 21;
                }
            case 70:
                switch(part) {
                    case Critical.MechPart.TorsoL:
                    case Critical.MechPart.TorsoR:
                        return 15;
                    case Critical.MechPart.ArmL:
                    case Critical.MechPart.ArmR:
                        return 11;
                    case Critical.MechPart.LegL:
                    case Critical.MechPart.LegR:
                        return 15;
                    default:
                        return 22;
                }
            case 75:
                switch(part) {
                    case Critical.MechPart.TorsoL:
                    case Critical.MechPart.TorsoR:
                        return 16;
                    case Critical.MechPart.ArmL:
                    case Critical.MechPart.ArmR:
                        return 12;
                    case Critical.MechPart.LegL:
                    case Critical.MechPart.LegR:
                        return 16;
                    default:
                        return 23;
                }
            case 80:
                switch(part) {
                    case Critical.MechPart.TorsoL:
                    case Critical.MechPart.TorsoR:
                        return 17;
                    case Critical.MechPart.ArmL:
                    case Critical.MechPart.ArmR:
                        return 13;
                    case Critical.MechPart.LegL:
                    case Critical.MechPart.LegR:
                        return 17;
                    default:
                        return 25;
                }
            case 85:
                switch(part) {
                    case Critical.MechPart.TorsoL:
                    case Critical.MechPart.TorsoR:
                        return 18;
                    case Critical.MechPart.ArmL:
                    case Critical.MechPart.ArmR:
                        return 14;
                    case Critical.MechPart.LegL:
                    case Critical.MechPart.LegR:
                        return 18;
                    default:
                        return 27;
                }
            case 90:
                switch(part) {
                    case Critical.MechPart.TorsoL:
                    case Critical.MechPart.TorsoR:
                        return 19;
                    case Critical.MechPart.ArmL:
                    case Critical.MechPart.ArmR:
                        return 15;
                    case Critical.MechPart.LegL:
                    case Critical.MechPart.LegR:
                        return 19;
                    default:
                        return 29;
                }
            case 95:
                switch(part) {
                    case Critical.MechPart.TorsoL:
                    case Critical.MechPart.TorsoR:
                        return 20;
                    case Critical.MechPart.ArmL:
                    case Critical.MechPart.ArmR:
                        return 16;
                    case Critical.MechPart.LegL:
                    case Critical.MechPart.LegR:
                        return 20;
                    default:
                        return 30;
                }
            case 100:
                switch(part) {
                    case Critical.MechPart.TorsoL:
                    case Critical.MechPart.TorsoR:
                        return 21;
                    case Critical.MechPart.ArmL:
                    case Critical.MechPart.ArmR:
                        return 17;
                    case Critical.MechPart.LegL:
                    case Critical.MechPart.LegR:
                        return 21;
                    default:
                        return 31;
                }
            // Unlisted tonnages return 0 for every part except the head.
            default:
                return 0;
        }
    }

    /// <summary>
    /// Voice announcer for one mech: loads its lines once and plays them on a non-spatial audio
    /// source on the torso, for the Player-controlled mech only.
    /// </summary>
    public class Betty {
        public ZSound snd_firstPowerup;
        public ZSound snd_heatLevelCritical;
        public ZSound snd_coreMeltdown;
        public ZSound snd_shutdownSeq;
        public ZSound snd_shuttingDown;
        public ZSound snd_shutdownOverride;
        public ZSound snd_mascEngaged;
        public ZSound snd_criticalHit;
        public ZSound snd_gyro_overload;

        /// <summary>
        /// A 2D source: spatial blend 0, no doppler and no effects, so lines play at full level
        /// wherever the camera is.
        /// </summary>
        public AudioSource source;
        public Mech owner;
        /// <summary>
        /// The torso must already exist, which is why SetUp creates the announcer after locating
        /// the anatomy.
        /// </summary>
        public Betty(Mech newOwner) {
            owner = newOwner;
            // Added to the torso alongside the engine sound, which uses its own source.
            source = owner.torso.gameObject.AddComponent<AudioSource>();
            source.bypassEffects = true;
            source.dopplerLevel = 0;
            source.spatialBlend = 0;

            snd_firstPowerup = QuickSoundLoad("mech_powerup");
            snd_heatLevelCritical = QuickSoundLoad("mech_heat_critical");
            snd_coreMeltdown = QuickSoundLoad("mech_shutdown_warning");
            snd_shutdownSeq = QuickSoundLoad("mech_shutdown_init");
            snd_shuttingDown = QuickSoundLoad("mech_shutdown");
            snd_shutdownOverride = QuickSoundLoad("mech_shutdown_off");
            snd_mascEngaged = QuickSoundLoad("masc_engaged");
            snd_criticalHit = QuickSoundLoad("mech_chit_main");
            snd_gyro_overload = QuickSoundLoad("snd_gyro_overload");


        }

        /// <summary>
        /// A new line interrupts whatever is playing; non-player mechs stay silent.
        /// </summary>
        public void Play(ZSound z, ulong delay = 0) {
            if (owner != null && owner.controlMode == ControlMode.Player) {
                source.clip = z.clip;
                // Stopped before starting so the new clip begins from its start.
                if (source.isPlaying) {
                    source.Stop();
                }
                source.Play(delay);
            }
        }

        /// <summary>
        /// A thin wrapper over QuickSoundLoad with the default subfolder.
        /// </summary>
        private ZSound Load(string n) {
            return QuickSoundLoad(n);
        }
    }
    /// <summary>
    /// Chooses how GenerateMechAnimation processes a motion and is part of the cache key.
    /// </summary>
    public enum MechAnimType {
        Generic,
        Stand,
        Step,
        Walk,
        Trot,
        Run,
        Fallen,
        GetUp,
        Collapser,
    }
    /// <summary>
    /// The lowercase enum name forms the model, HUD and definition file names, so renaming a value
    /// changes which files are loaded.
    /// </summary>
    public enum Chassis {
        Annihilator,
        Avatar,
        Blackhawk,
        Bushwacker,
        Cauldron,
        Champion,
        Daishi,
        Elemental,
        Firefly,
        Madcat,
        Orion,
        Owens,
        Puma,
        Shadowcat,
        Strider,
        Sunder,
        Supernova,
        Thor,
        Vulture,
        Last
    }
    /// <summary>
    /// Only Motion allows driving and instability changes; Destroyed forces power off and clears
    /// the target each frame.
    /// </summary>
    public enum State {
        Motion,
        Fallen,
        GetUp,
        Destroyed
    }
    /// <summary>
    /// The order here is the order the XCam key cycles through.
    /// </summary>
    public enum CameraMode {
        First,
        ThirdSide,
        ThirdHigh,
    }
}
