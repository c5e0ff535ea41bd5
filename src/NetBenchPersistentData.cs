/*
 * Serializable data for a saved network session: the server's name, admin password and port, plus
 * per-id records carrying three byte buffers each.
 */
using System;

[Serializable]
public class NetBenchPersistentData
{
    public int id;
    public int destinedId;
    public byte[] data0;
    public byte[] data1;
    public byte[] data2;
}

[Serializable]
public class NetBenchServerInfo
{
    public string sessionName;
    public string adminPassword;
    public int port;
}

[Serializable]
public class SessionInfo
{
    public NetBenchServerInfo serverInfo;
    public NetBenchPersistentData[] pduInfo;
}
