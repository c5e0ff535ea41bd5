/*
 * Packs a message between network peers into bytes and back. Compress writes the type, sender,
 * receiver and optional payload, and Inflate reads them from a byte array in the same order.
 * MakeCopy is shallow, so a copy shares data1 with its original.
 */
using System.IO;

public class NetBenchPacket
{
    public enum MessageType
    {
        Data,
        ConnTerminated,
        IDget,
        GiveServerVersion,
        GiveGameVersion,
        FullAuth,
        NewClient,
        ClientQuit,
        SetShard,
        SetShardUnidirectional,
        AllocationRequest,
        AllocationConfirm,
        CompletePersistentData,
        PersistentDataPatch,
        PersistentDataRemove,
        PersistentDataNuke,
        RQusConvArray,
        GRarrayConvert
    }

    public MessageType msgType = MessageType.Data;
    public int from;
    public int to;
    public byte[] data1;

    //Wire form: [byte msgType][int from][int to][int data1 length, -1 for none][data1]
    public byte[] Compress()
    {
        MemoryStream s = new MemoryStream();
        using (BinaryWriter w = new BinaryWriter(s))
        {
            w.Write((byte)msgType);
            w.Write(from);
            w.Write(to);
            // -1 marks a null payload, so Inflate can tell null apart from an empty array, which
            // is written as length 0.
            w.Write(data1 != null ? data1.Length : -1);
            if (data1 != null)
            {
                w.Write(data1);
            }
        }
        return s.ToArray();
    }

    public static NetBenchPacket Inflate(byte[] data)
    {
        using (BinaryReader r = new BinaryReader(new MemoryStream(data)))
        {
            NetBenchPacket p = new NetBenchPacket();
            p.msgType = (MessageType)r.ReadByte();
            p.from = r.ReadInt32();
            p.to = r.ReadInt32();
            int length = r.ReadInt32();
            if (length >= 0)
            {
                // The header is 13 bytes (1 + 4 + 4 + 4). A stated length larger than what remains
                // is cut to the bytes left: length 100 with 40 bytes after the header reads 40.
                p.data1 = r.ReadBytes((int)System.Math.Min(length, r.BaseStream.Length - r.BaseStream.Position));
            }
            return p;
        }
    }

    public NetBenchPacket MakeCopy()
    {
        return (NetBenchPacket)MemberwiseClone();
    }
}
